using System;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış etiketinin gövde metni: <c>MS</c> ön eki + satış kimliği (ULID).
/// Ayrıştırıcı, ön ekten sonra tek bir <c>*</c> veya <c>-</c> ayracını da kabul eder.</summary>
public static class SaleLabelCode
{
    public const string Prefix = "MS";

    /// <summary>Satış kimliği → kod gövdesi.</summary>
    public static string Format(string saleId) => Prefix + saleId.ToUpperInvariant();

    /// <summary><c>MS</c> ön eki + geçerli bir ULID beklenir.
    /// Geçersiz ön ek veya geçersiz ULID false döndürür.</summary>
    public static bool TryParse(string? value, out string saleId)
    {
        saleId = string.Empty;
        // Input is uppercased before the prefix check, so "ms…" and lowercase ULIDs are accepted
        // and come back in the same uppercase form Format produces.
        var normalized = value?.Trim().ToUpperInvariant();
        if (normalized is null || !normalized.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var body = normalized[Prefix.Length..];
        // A 27-character body is one separator plus a 26-character ULID; the separator is dropped
        // only at that length.
        if (body.Length == 27 && body[0] is '*' or '-') body = body[1..];
        if (!Ulid.IsValid(body)) return false;
        saleId = body;
        return true;
    }
}
