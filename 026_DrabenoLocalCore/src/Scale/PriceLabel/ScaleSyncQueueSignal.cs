/*
 * Wakes the worker by passing scale ids through an unbounded channel, so writes never wait and
 * repeated ids are queued as they come.
 */
using System.Threading.Channels;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Worker 唤醒信号：通过 Unbounded Channel 传递 ScaleId。
/// </summary>
public sealed class ScaleSyncQueueSignal
{
    private readonly System.Threading.Channels.Channel<string> _channel = System.Threading.Channels.Channel.CreateUnbounded<string>();

    public ChannelWriter<string> Writer => _channel.Writer;
    public ChannelReader<string> Reader => _channel.Reader;
}
