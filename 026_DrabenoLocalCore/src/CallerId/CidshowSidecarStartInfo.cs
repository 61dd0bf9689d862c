namespace Drabeno.LocalCore.CallerId;

/// <summary>Sidecar başlatma bilgisi — exe + süreç ortamına eklenecek DRABENO_CID_* değişkenleri.</summary>
public sealed record CidshowSidecarStartInfo(string ExePath, IReadOnlyDictionary<string, string> Environment);
