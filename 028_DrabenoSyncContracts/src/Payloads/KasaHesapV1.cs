/*
 * Holds one account catalog record as a flat set of nullable properties, so omitted JSON fields
 * read as null and RowVersion is left for the reader to interpret.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

// Kasa/banka hesabı katalog payload'u (v1).

public sealed class KasaHesapV1
{
    public string? Id { get; set; }
    public string? Kod { get; set; }
    public string? Ad { get; set; }
    public string? Tip { get; set; }
    public string? BranchId { get; set; }
    public string? ParaBirimi { get; set; }
    public bool? IsActive { get; set; }
    public long? RowVersion { get; set; }
}
