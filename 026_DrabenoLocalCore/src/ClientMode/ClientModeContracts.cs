/*
 * Records define the data exchanged in client mode: a pairing request and its device credentials,
 * a print job with its connection settings, the printed result, and a hello reply. Only the
 * pairing request is validated: each of its two fields is required and at most 80 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Drabeno.LocalCore.ClientMode;

public sealed record ClientPairSecretRequest(
    [property: Required, StringLength(80)] string PairingSecret,
    [property: Required, StringLength(80)] string TerminalName);

public sealed record ClientPairResponse(
    string DeviceId,
    string DeviceSecret,
    string TerminalId,
    string TerminalName,
    string BranchName,
    string TenantName,
    string ServerVersion);

/// <summary>
/// The print payload is carried as Base64 text, and all USB identifiers except UsbInterface are
/// nullable.
/// </summary>
public sealed record ClientPrintJobResponse(
    string JobId,
    string ConnectionType,
    string? WindowsPrinterName,
    int? UsbVendorId,
    int? UsbProductId,
    int UsbInterface,
    int? UsbEndpoint,
    int ConnectTimeoutMs,
    int PrintTimeoutMs,
    string DataBase64);

public sealed record ClientPrintResultRequest(
    bool Ok,
    bool PhysicallyConfirmed,
    string? ErrorKind,
    string? ErrorCode,
    string? UserMessage,
    string? TechnicalDetail,
    bool Retryable);

public sealed record ClientHelloResponse(
    string Product,
    string ServerVersion,
    bool PairingAvailable);
