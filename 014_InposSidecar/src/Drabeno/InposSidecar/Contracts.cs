/*
 * Immutable positional records carry a connect request, the results of connect, state and
 * device-info calls, and one sale line; each result pairs a numeric code with its name.
 */
namespace Drabeno.InposSidecar;

public sealed record ConnectRequest(
    string EcrSerialNo,
    uint ApplicationNo,
    string? ListenIp,
    int Port,
    uint TimeoutMs);

public sealed record ConnectResult(
    int Error,
    string ErrorName,
    int Detail,
    bool AlreadyConnected);

public sealed record StateResult(
    int Error,
    string ErrorName,
    int EcrState,
    string EcrStateName,
    int SaleState,
    string SaleStateName);

public sealed record DeviceInfoResult(
    int Error,
    string ErrorName,
    string SerialNo,
    int EcrDateTimeUnix,
    uint CurrentZ,
    string InposextVersion);

/// <summary>
/// Money and quantity are whole integers, marked by the Minor and Scaled suffixes, so callers must
/// apply the scale themselves.
/// </summary>
public sealed record SaleItemDto(
    string Name,
    int VatBasisPoints,
    int Section,
    long UnitPriceMinor,
    long QuantityScaled,
    int Unit,
    int DiscountRate,
    long DiscountAmountMinor);
