/*
 * Defines the JSON shapes for sending one terminal's compliance events and declarations, and for
 * reading the server's reply. The outgoing records fix each JSON name with an attribute, so
 * renaming a C# property leaves the payload unchanged.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Fiscal.Compliance;

public sealed record ComplianceRecordOut(
    [property: JsonPropertyName("id")]            string Id,
    [property: JsonPropertyName("seq")]           long Seq,
    [property: JsonPropertyName("eventType")]     string EventType,
    [property: JsonPropertyName("prevHash")]      string PrevHash,
    [property: JsonPropertyName("integrityHash")] string IntegrityHash,
    [property: JsonPropertyName("body")]          string Body);

public sealed record ComplianceDeclarationOut(
    [property: JsonPropertyName("id")]          string Id,
    [property: JsonPropertyName("eventId")]     string EventId,
    [property: JsonPropertyName("body")]        string Body,
    [property: JsonPropertyName("contentHash")] string ContentHash);

/// <summary>
/// Sends the events and declarations together under one terminal id in a single request body.
/// </summary>
public sealed record ComplianceRecordsRequestOut(
    [property: JsonPropertyName("terminalId")]    string TerminalId,
    [property: JsonPropertyName("events")]        IReadOnlyList<ComplianceRecordOut> Events,
    [property: JsonPropertyName("declarations")]  IReadOnlyList<ComplianceDeclarationOut> Declarations);

/// <summary>
/// Has no JsonPropertyName attributes, so how JSON fields match these properties depends on the
/// serializer options used to read it. The nullable sequence bounds and timestamp let a reply leave
/// them out.
/// </summary>
public sealed record ComplianceRecordsResponseIn(
    Guid ReceiptId,
    string TerminalId,
    int Epoch,
    long? AcceptedFromSeq,
    long? AcceptedToSeq,
    long ChainHeadSeq,
    string ChainHeadHash,
    int AcceptedEvents,
    int DuplicateEvents,
    int AcceptedDeclarations,
    int DuplicateDeclarations,
    DateTimeOffset? ServerReceivedAtUtc,
    string Receipt,
    string ReceiptKeyId);
