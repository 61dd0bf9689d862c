namespace Drabeno.LocalCore.Online;

using System.Text.Json;

/// <summary>
/// Result of a cloud channel fetch; Channels keeps raw JSON, so its shape is not fixed here.
/// </summary>
public sealed record OnlineChannelsSnapshot(
    bool Configured, bool Stale,
    DateTimeOffset? FetchedAt, string? Error,
    JsonElement? Channels);

/// <summary>
/// Bulut hub'ına gönderilen bir komutun sonucu: başarı, durum kodu,
/// varsa hata metni ve yanıt gövdesi.
/// </summary>
public sealed record OnlineHubCommandResult(bool Ok, int StatusCode, string? Error, JsonElement? Body);
