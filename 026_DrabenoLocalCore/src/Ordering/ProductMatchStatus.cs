namespace Drabeno.LocalCore.Ordering;

/// <summary>Ürün eşleştirme sonucu: tek eşleşme, birden çok aday ya da hiç aday yok.</summary>
public enum ProductMatchStatus
{
    Matched,
    Ambiguous,
    NotFound,
}
