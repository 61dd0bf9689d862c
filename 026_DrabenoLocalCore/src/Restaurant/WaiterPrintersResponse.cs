/*
 * Wraps a list of printer choices, each carrying an id, name and role.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Restaurant;

public sealed record WaiterPrinterOption(string Id, string Name, string Role);
public sealed record WaiterPrintersResponse(IReadOnlyList<WaiterPrinterOption> Items);
