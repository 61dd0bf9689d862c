namespace Drabeno.LocalCore.Sales;

/// <summary>
/// PRO CARI override request contract.
/// </summary>
/// <param name="Kind">Identifier jenis override.</param>
/// <param name="Amount">Nominal uang terkait override (nullable).</param>
/// <param name="Reason">Catatan operator.</param>
public sealed record ProCariOverrideRequest(string Kind, long? Amount, string Reason);
