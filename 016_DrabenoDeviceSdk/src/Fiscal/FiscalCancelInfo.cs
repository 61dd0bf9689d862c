namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Optional progress details of a fiscal cancel (iptal) document. An absent
/// field simply carries no data; they never leak the SDK's internal sentinels.
/// </summary>
public sealed record FiscalCancelInfo(string? DocumentStatus, string? CancelDocumentNo);
