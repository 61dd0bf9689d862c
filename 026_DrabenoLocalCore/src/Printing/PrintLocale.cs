using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// İstek başlığından gelen UI dilini (TR/EN) baskıda kullanılacak dil koduna çevirir.
/// Okunamayan ya da bilinmeyen başlıkta null döner.
/// </summary>
public static class PrintLocale
{
    public const string HeaderName = "X-Drabeno-Locale";

    /// <summary>
    /// " EN " becomes "en". Invariant lowercasing keeps the result independent of the current
    /// culture. Any other value, or null, gives null.
    /// </summary>
    public static string? Normalize(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "tr" => "tr",
            "en" => "en",
            _ => null
        };

    /// <summary>İstek bağlamındaki UI dili (yoksa/bilinmiyorsa null).</summary>
    public static string? FromRequest(HttpContext? context)
        => Normalize(context?.Request.Headers[HeaderName].ToString());

    /// <summary>
    /// Geçerli HTTP bağlamından UI dilini okur
    /// (handler'a HttpContext parametresi eklemeden).
    /// </summary>
    public static string? Current()
        => FromRequest(new Microsoft.AspNetCore.Http.HttpContextAccessor().HttpContext);
}
