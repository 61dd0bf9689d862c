using System.Threading.Channels;

namespace Drabeno.LocalCore.Online;

public sealed class OnlineQueueSignal
{
    /// <summary>
    /// Unbounded, so WakeOutbox's TryWrite only fails once the writer is completed. Repeated wakes
    /// queue one token each rather than merging.
    /// </summary>
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();
    private readonly Channel<string> _inbox = Channel.CreateUnbounded<string>();

    /// <summary>A wake token for the outbox channel. It carries no payload.</summary>
    public const string OutboxWakeToken = "*pending*";

    public ChannelWriter<string> OutboxWriter => _outbox.Writer;
    public ChannelReader<string> OutboxReader => _outbox.Reader;
    public ChannelWriter<string> InboxWriter => _inbox.Writer;
    public ChannelReader<string> InboxReader => _inbox.Reader;

    /// <summary>Signals that outbox rows are pending and should be drained.</summary>
    public void WakeOutbox() => _outbox.Writer.TryWrite(OutboxWakeToken);
}
