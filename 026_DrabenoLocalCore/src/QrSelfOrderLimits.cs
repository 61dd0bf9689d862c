namespace Drabeno.LocalCore;

/// <summary>
/// Müşterinin kendi girdiği sipariş metinleri için uzunluk sınırları ve miktar kuralı
/// (miktar binde-üçlü: 1000 = 1 adet / 1 kg).
/// </summary>
public static class QrSelfOrderLimits
{
    public const int CustomerNameMaxLength = 80;
    public const int CustomerPhoneMaxLength = 32;
    public const int NoteMaxLength = 500;
    public const int LineNoteMaxLength = 200;

    private static readonly HashSet<string> MeasuredUnits =
        new(StringComparer.OrdinalIgnoreCase) { "kg", "kilo", "kilogram", "gr", "g", "gram", "lt", "l", "litre", "ml", "cl", "mt", "m" };

    /// <summary>Sınırı aşan ilk alanın adı; hepsi sığıyorsa null.</summary>
    public static string? FirstTooLongField(
        string? customerName, string? customerPhone, string? note, IEnumerable<string?> lineNotes)
    {
        if (customerName?.Length > CustomerNameMaxLength) return "customerName";
        if (customerPhone?.Length > CustomerPhoneMaxLength) return "customerPhone";
        if (note?.Length > NoteMaxLength) return "note";
        return lineNotes.Any(n => n?.Length > LineNoteMaxLength) ? "lineNote" : null;
    }

    public static int MaxLengthOf(string field) => field switch
    {
        "customerName" => CustomerNameMaxLength,
        "customerPhone" => CustomerPhoneMaxLength,
        "note" => NoteMaxLength,
        _ => LineNoteMaxLength,
    };

    /// <summary>Tartılı/ölçülü birim (kg, gr, lt, …); boş birim adettir.</summary>
    public static bool IsMeasuredUnit(string? unit)
        => !string.IsNullOrWhiteSpace(unit) && MeasuredUnits.Contains(unit.Trim());

    /// <summary>Ölçülü birimde her pozitif miktar; adet biriminde yalnız tam adet.</summary>
    public static bool IsValidQuantity(string? unit, long quantity)
        => quantity > 0 && (IsMeasuredUnit(unit) || quantity % 1000 == 0);
}
