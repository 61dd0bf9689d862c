/*
 * Holds one row's nullable lifecycle status, table id and table name.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Restaurant;

internal sealed record WaiterPresenceCheckRow(string? lifecycle_status, string? table_id, string? table_name);
