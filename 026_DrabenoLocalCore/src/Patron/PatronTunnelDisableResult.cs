namespace Drabeno.LocalCore.Patron;

/// <summary>「ToC 停用（回收公网）」的结果快照。</summary>
public sealed record PatronTunnelDisableResult(
    bool Changed,
    string PreviousHostname,
    bool? CentralRevoked,
    bool QrBaseUrlMovedToCloud,
    bool RevokeFailed = false);
