/*
 * Wraps one unbounded in-memory channel of job ids, so writers never wait and readers receive ids
 * in order.
 */
using System.Threading.Channels;

namespace Drabeno.LocalCore.Labels;

public sealed class LabelPrintJobQueueSignal
{
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();

    public ChannelWriter<string> Writer => _channel.Writer;

    public ChannelReader<string> Reader => _channel.Reader;
}
