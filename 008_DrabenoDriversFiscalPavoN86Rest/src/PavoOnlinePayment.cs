namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Response PosTransaction online payment details
/// </summary>
public sealed record PavoOnlinePayment(
    string? AcquirerId,
    string? AcquirerName,
    string? AuthorizationCode,
    string? TransactionNo,
    string? BatchNo,
    string? ResponseCode,
    string? Online,
    string? AcquirerTransaction,
    string? CardNo,
    string? ResponseDescription = null);
