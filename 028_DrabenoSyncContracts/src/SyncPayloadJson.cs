using System.Text.Json;

namespace Drabeno.Sync.Contracts;

/// <summary>
/// Wire kayıtlarının birebir JSON biçimi: alan adları yalnız <c>JsonPropertyName</c> özniteliklerinden
/// gelir, null alanlar da yazılır.
/// </summary>
public static class SyncPayloadJson
{
    public static readonly JsonSerializerOptions WriteExact = new();

    public static string SerializeExact<T>(T payload) => JsonSerializer.Serialize(payload, WriteExact);
}
