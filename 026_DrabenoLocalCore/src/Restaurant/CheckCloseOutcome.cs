namespace Drabeno.LocalCore.Restaurant;

using System.Linq;
using Microsoft.AspNetCore.Http;

/// <summary>Hesap kapama olayının özeti — <c>HttpContext.Items</c> üzerinde taşınır.</summary>
/// <remarks>
/// Sebep formatı sabit: <c>{hata-kodu}/{kosul}</c>.
/// </remarks>
/// <param name="Reopened">Hesap yeniden açıldıysa <c>true</c>.</param>
/// <param name="FiscalStatus">Kapamaya girişilen andaki fiş durumu.</param>
/// <param name="Reason"><c>{hata-kodu}/{kosul}</c> biçiminde kapama sebebi.</param>
public sealed record CheckCloseOutcome(bool Reopened, string FiscalStatus, string Reason)
{
    /// <summary>
    /// MarkReopened stores the outcome under this key in HttpContext.Items, so readers must use the
    /// same key.
    /// </summary>
    public const string ItemKey = "drabeno.check.closeOutcome";

    /// <summary>Hesap yeniden açıldıysa çağırır; sebebi <c>{hata-kodu}/{kosul}</c> biçimine sokar.</summary>
    public static void MarkReopened(HttpContext http, string fiscalStatus, string errorCode, string condition)
        => http.Items[ItemKey] = new CheckCloseOutcome(true, fiscalStatus, Token(errorCode) + "/" + Token(condition));

    /// <summary>Boşlukları <c>_</c> yapılmış, 64 karakterle sınırlı tek token; boşsa <c>-</c>.</summary>
    private static string Token(string? value)
    {
        // Null, empty or whitespace-only input becomes "-", so neither side of the slash is ever
        // empty.
        if (string.IsNullOrWhiteSpace(value)) return "-";
        var trimmed = value.Trim();
        string cleaned =
            new string(trimmed.Select(c => char.IsWhiteSpace(c) ? '_' : c).Take(64).ToArray());
        return cleaned;
    }
}
