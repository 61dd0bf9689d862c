using System.Threading.Channels;

namespace Drabeno.CidshowSidecar;

/// <summary>The place calls come from. Both implementations write plain data to the channels.</summary>
public interface ICidSource : IDisposable
{
    string DllVersion { get; }
    /// <summary>
    /// Start hands over the channels the source writes into; writing may begin immediately.
    /// </summary>
    void Start(CidChannels channels);
    void Stop();
}
