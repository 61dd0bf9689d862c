using System.Threading.Channels;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Uygulama içi basit bir kuyruk sinyali (canlı kuyruk tasarımı): yeni oluşturulan bir baskı
/// işinin ID'si <see cref="Writer"/> üzerinden yazılır ve arka plan işçisi
/// <see cref="PrintJobProcessor"/> bunu okuyup hemen işler.
///
/// <para>Sinyal yalnızca bellekte tutulur; uygulama yeniden başlayınca kaybolur.</para>
/// </summary>
public sealed class PrintJobQueueSignal
{
    /// <summary>
    /// Unbounded, so writes never wait or fail for capacity. Unread IDs stay in memory and are lost
    /// on restart, which is why the sweep exists.
    /// </summary>
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();

    public ChannelWriter<string> Writer => _channel.Writer;
    public ChannelReader<string> Reader => _channel.Reader;
}
