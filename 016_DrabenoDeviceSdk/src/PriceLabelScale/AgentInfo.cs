namespace Drabeno.DeviceSdk.PriceLabelScale;

/// <summary>
/// Agent'tan gelen hello cevabi: surum, protokol surumu ve Rongta surecinin calisip calismadigi.
/// </summary>
public sealed record AgentInfo(string Version, int ProtocolVersion, bool RongtaProcessRunning);
