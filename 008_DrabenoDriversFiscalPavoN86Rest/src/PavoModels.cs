/*
 * Records for the Pavo connection settings and the JSON shapes exchanged with the device: a
 * generic envelope that pairs any payload type with error fields and a transaction handle, and a
 * device-info request body.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoConnectionOptions(
    string Host,
    int Port,
    string SerialNumber,
    string Fingerprint,
    string? CertificateFingerprint,
    int TimeoutSeconds,
    bool CustomerCopyEnabled)
{
    public const string DefaultFingerprint = "MAYDAYPOS";
    public const int DefaultSecurePort = 4567;
}

public sealed record PavoTransactionHandle(
    string? SerialNumber,
    string? Fingerprint,
    long TransactionSequence,
    string? TransactionDate);

/// <summary>
/// During System.Text.Json serialization, ErrorCode is read and written through
/// PavoFlexibleIntConverter instead of the default int handling.
/// </summary>
public sealed record PavoEnvelope<T>(
    bool HasError,
    [property: JsonConverter(typeof(PavoFlexibleIntConverter))] int? ErrorCode,
    string? Message,
    PavoTransactionHandle? TransactionHandle,
    T? Data,
    IReadOnlyList<string>? Errors);

public sealed record PavoDeviceInfoRequest(PavoDeviceInfoFlags AdditionalInfo);
