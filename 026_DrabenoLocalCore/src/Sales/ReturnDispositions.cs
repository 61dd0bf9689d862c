namespace Drabeno.LocalCore.Sales;

/// <summary>
/// İade edilen malın stok akıbeti.
/// </summary>
public static class ReturnDispositions
{
    /// <summary>Mal stoka geri döner.</summary>
    public const string Restock = "restock";

    /// <summary>Mal zayi olarak yazılır.</summary>
    public const string Waste = "waste";

    /// <summary>
    /// The comparison is exact and case-sensitive, so null and "Restock" are invalid.
    /// </summary>
    public static bool IsValid(string? value) => value == Restock || value == Waste;
}
