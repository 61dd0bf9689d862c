using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.HuginS1PcLink;

/// <summary>
/// Every PC-Link reply: <c>{ "result": "SUCCESS|FAIL|ERROR", "data": {...}, "error": {code,title,description} }</c>.
/// Only SUCCESS carries data; ERROR carries the device's error code.
/// </summary>
internal sealed record HuginEnvelope<T>(
    [property: JsonPropertyName("result")] string? Result,
    [property: JsonPropertyName("data")] T? Data,
    [property: JsonPropertyName("error")] HuginEnvelopeError? Error);

internal sealed record HuginEnvelopeError(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("description")] string? Description);

/// <summary>Device identity returned by <c>pair</c> and <c>getinfo</c>.</summary>
internal sealed record HuginDeviceInfoData(
    [property: JsonPropertyName("serialNumber")] string? SerialNumber,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("firmwareVersion")] string? FirmwareVersion);

/// <summary>The document <c>setDocumentOpen</c> opened; its id is known before the sale completes.</summary>
internal sealed record HuginDocumentOpenData(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("documentTime")] string? DocumentTime);
