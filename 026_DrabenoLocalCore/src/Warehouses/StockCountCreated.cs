/*
 * Carries the id, document number, status, duplicate flag and version of a created stock count.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record StockCountCreated(string Id, string DocumentNo, string Status, bool Duplicate, long Version);
