namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// Hareket→Kasa Eslesmesi istegi.
/// </summary>
public sealed record CreateKasaEslesmeRequest(
    string TerminalId,
    string BranchId,
    string OdemeYontemi,
    string KasaHesapId);
