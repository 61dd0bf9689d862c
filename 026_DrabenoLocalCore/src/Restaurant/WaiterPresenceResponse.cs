/*
 * Reports which other users are viewing, each with a user name and start time.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Restaurant;

public sealed record WaiterPresenceViewer(string UserName, DateTimeOffset Since);

/// <summary>
/// Check status, table id and table name default to null when omitted.
/// </summary>
public sealed record WaiterPresenceResponse(
    IReadOnlyList<WaiterPresenceViewer> Others,
    string? CheckStatus = null,
    string? TableId = null,
    string? TableName = null);
