namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>Çağrı ekranı sözleşmesinin type değerleri.</summary>
public static class CallerDisplayOrderTypes
{
    /// <summary>
    /// These strings are the values sent to the screen. FromCheckType never yields Counter, and any
    /// unmatched check type, null included, becomes Table.
    /// </summary>
    public const string Counter = "counter";
    public const string Table = "table";
    public const string Delivery = "delivery";
    public const string Takeaway = "takeaway";

    /// <summary>CheckType (Patron.Shared) → sözleşme type değeri. Bilinmeyende masa varsayılır.</summary>
    public static string FromCheckType(string checkType) => checkType switch
    {
        "Table" => Table,
        "Delivery" => Delivery,
        "Takeaway" => Takeaway,
        _ => Table
    };
}
