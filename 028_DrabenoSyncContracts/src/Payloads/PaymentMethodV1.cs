/*
 * Holds one payment method record as nullable properties; each visibility flag and the Sira value
 * are independent, and nothing here checks combinations of them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

// Ödeme yöntemi katalog payload'u (v1).

public sealed class PaymentMethodV1
{
    public string? Id { get; set; }
    public string? Kod { get; set; }
    public string? Ad { get; set; }
    public bool? SistemTanimli { get; set; }
    public string? DavranisSinifi { get; set; }
    public bool? IsActive { get; set; }
    public long? Sira { get; set; }
    public bool? PosVisible { get; set; }
    public bool? IadeVisible { get; set; }
    public bool? GiderVisible { get; set; }
    public bool? CariVisible { get; set; }
    public long? RowVersion { get; set; }
}
