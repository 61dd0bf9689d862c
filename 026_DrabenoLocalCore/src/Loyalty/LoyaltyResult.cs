using System;
using System.Text.Json;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// <see cref="ILoyaltyClient"/> yanıtlarının tek zarfı: başarı, ret, yapılandırılmamış
/// ve ulaşılamıyor durumları aynı tipte taşınır.
/// </summary>
/// <param name="Status">Yanıtın sonucu.</param>
/// <param name="Body">
/// Çözümlenmemiş yanıt gövdesi (<see cref="LoyaltyStatus.Ok"/> ve
/// <see cref="LoyaltyStatus.Rejected"/> üzerinde dolu olabilir).
/// </param>
public sealed record LoyaltyResult(
    LoyaltyStatus Status,
    JsonElement? Body,
    int HttpStatus,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// Rejected, NotConfigured and Unavailable all report false.
    /// </summary>
    public bool IsOk => Status == LoyaltyStatus.Ok;

    /// <summary>JSON sözleşme adlarına ("eligibilityStatus" vb.) karşı büyük/küçük harf duyarsız okur.</summary>
    private static readonly JsonSerializerOptions ReadJson = new(JsonSerializerDefaults.Web);

    public static LoyaltyResult Ok(JsonElement body, int httpStatus = 200) =>
        new(LoyaltyStatus.Ok, body, httpStatus, null, null);

    /// <summary>
    /// No HTTP exchange is involved here, so HttpStatus is 0 and Body is null.
    /// </summary>
    public static LoyaltyResult NotConfigured() => new(
        LoyaltyStatus.NotConfigured, null, 0, "NOT_CONFIGURED", "Sadakat platformu yapılandırılmamış.");

    public static LoyaltyResult Unavailable(string? message = null, int httpStatus = 0) => new(
        LoyaltyStatus.Unavailable, null, httpStatus, "UNAVAILABLE",
        message ?? "Sadakat platformuna ulaşılamıyor.");

    /// <summary>
    /// Null code or message is replaced by defaults, so ErrorCode and ErrorMessage are never null
    /// on a rejection.
    /// </summary>
    public static LoyaltyResult Rejected(int httpStatus, string? code, string? message, JsonElement? body = null)
        => new(
            LoyaltyStatus.Rejected, body, httpStatus,
            code ?? "REJECTED", message ?? "Sadakat platformu isteği reddetti.");

    /// <summary>
    /// <c>Body</c>'yi <typeparamref name="T"/> tipine çözer. Gövde yoksa, JSON <c>null</c>
    /// ise ya da çözülemiyorsa <c>null</c> döner.
    /// </summary>
    public T? Read<T>() where T : class
    {
        // A missing body, a default JsonElement and a JSON null all return null before
        // deserializing.
        if (Body is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } b)
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(b, ReadJson);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // Types the serializer cannot construct also return null rather than throwing.
            return null;
        }
    }

    /// <summary>
    /// Nesne gövdesinden tek bir alanı metin olarak okur: metin, sayı (ham hâliyle) ve
    /// mantıksal değerler döner; alan yoksa ya da başka bir tipteyse <c>null</c> olur.
    /// </summary>
    public string? GetString(string name)
    {
        if (Body is not { ValueKind: JsonValueKind.Object } b
            || !b.TryGetProperty(name, out JsonElement v))
            return null;
        // Numbers keep their raw text, so 12.50 stays "12.50". Null, arrays and nested objects
        // return null.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }
}
