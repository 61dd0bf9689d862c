/*
 * Declares the PlusPay API as async calls that each return a PlusPayCall wrapper, plus a static
 * helper that reads loosely typed PlusPay JSON. Find is the base lookup, matching keys
 * case-insensitively. FindString, FindBool and FindInt coerce whatever value Find returns, and
 * Items locates arrays. ParseAmountMinor turns a number or a numeric string into whole minor
 * units. ToPaymentResult and ToOrderState build records from these readers, so absent or oddly
 * typed fields come back as null.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PlusPay;

public interface IPlusPayApi
{
    Task<PlusPayCall<PlusPayOrderCreated>> CreateOrderAsync(PlusPayOrderRequest request, CancellationToken ct);
    Task<PlusPayCall<PlusPayOrderState>> GetOrderStateAsync(string orderCode, CancellationToken ct);
    Task<PlusPayCall<bool>> CancelOrderAsync(string orderCode, CancellationToken ct);
    Task<PlusPayCall<PlusPayPaymentResult>> StartPaymentAsync(string orderCode, PlusPayStartRequest request, CancellationToken ct);
    Task<PlusPayCall<PlusPayPaymentResult>> GetPaymentResultAsync(string orderCode, string transactionId, CancellationToken ct);
    Task<PlusPayCall<PlusPayPaymentResult>> CancelPaymentAsync(string orderCode, PlusPayCancelRequest request, CancellationToken ct);
    Task<PlusPayCall<IReadOnlyList<PlusPayPos>>> ListPosAsync(CancellationToken ct);
    Task<PlusPayCall<PlusPayPosStatus>> GetPosStatusAsync(string serialNo, CancellationToken ct);
    Task<PlusPayCall<bool>> EndOfDayAsync(string serialNo, CancellationToken ct);
}

internal static class PlusPayJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Never writes null
    /// properties out rather than dropping them. The relaxed encoder leaves non-ASCII text
    /// unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The API sends amounts in minor units; the rest of this driver works in whole lira.</summary>
    public static decimal ToLira(long minor) => minor / 100m;

    /// <summary>
    /// PlusPay sends component fields (the VAT base/amount, per-line amounts) as either a
    /// number or a numeric string depending on the endpoint, so read it tolerantly. A
    /// fractional value is returned as absent: sale fields are whole minor units.
    /// </summary>
    public static long? ParseAmountMinor(JsonElement? element)
    {
        // A missing element yields null, so callers can pass Find's result straight in.
        if (element is not { } e) return null;
        switch (e.ValueKind)
        {
            case JsonValueKind.Number:
                // TryGetDecimal fails for values outside the decimal range, which then count as
                // absent.
                return e.TryGetDecimal(out var number) ? DecimalToMinor(number) : null;
            case JsonValueKind.String:
                // A comma decimal separator is turned into a dot, so "12,50" parses as 12.50 and
                // becomes 1250. "1,234.50" turns into "1.234.50", fails to parse and yields null.
                var text = (e.GetString() ?? string.Empty).Replace(',', '.');
                // Only a sign and a decimal point are allowed. Whitespace, exponents and thousands
                // separators make the parse fail.
                return decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var parsed) ? DecimalToMinor(parsed) : null;
            // Null, boolean, object and array values all count as absent.
            default:
                return null;
        }
    }

    /// <summary>
    /// Scales by 100 and rejects any fractional remainder. For example, 12.34 gives 1234, while
    /// 12.345 gives 1234.5 and so returns null.
    /// </summary>
    private static long? DecimalToMinor(decimal d)
    {
        var minor = d * 100m;
        if (minor != decimal.Truncate(minor)) return null;
        // The range is checked before the cast, because an explicit decimal-to-long cast of an
        // out-of-range value throws OverflowException.
        if (minor > long.MaxValue || minor < long.MinValue) return null;
        return (long)minor;
    }

    /// <summary>PlusPay object keys arrive in snake_case; accept the common variants of a name.</summary>
    public static JsonElement? Find(JsonElement obj, params string[] names)
    {
        // Non-objects, including a default element with kind Undefined, return null instead of
        // throwing from EnumerateObject.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        // Properties form the outer loop, so the first property in document order that matches any
        // of the names wins, not the first name in the list.
        foreach (var prop in obj.EnumerateObject())
            foreach (var wanted in names)
                if (string.Equals(prop.Name, wanted, StringComparison.OrdinalIgnoreCase))
                    return prop.Value;
        return null;
    }

    public static string? FindString(JsonElement obj, params string[] names)
    {
        var element = Find(obj, names);
        // A number is returned as its raw JSON text, so an id of 42 becomes "42". Null, object,
        // array and missing values give null.
        return element?.ValueKind switch
        {
            JsonValueKind.String => element.Value.GetString(),
            JsonValueKind.Number => element.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    public static bool? FindBool(JsonElement obj, params string[] names)
    {
        var element = Find(obj, names);
        // A string is accepted only if bool.TryParse understands it, as with "true" or "False".
        // Any other text gives null.
        return element?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(element.Value.GetString(), out var v) => v,
            _ => null,
        };
    }

    public static int? FindInt(JsonElement obj, params string[] names)
    {
        var element = Find(obj, names);
        // A fractional or out-of-int-range number fails TryGetInt32 and falls through to null,
        // because the string branch only applies to strings.
        if (element is { ValueKind: JsonValueKind.Number } n && n.TryGetInt32(out var v)) return v;
        if (element is { ValueKind: JsonValueKind.String } s &&
            int.TryParse(s.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)) return p;
        return null;
    }

    public static IEnumerable<JsonElement> Items(JsonElement root, params string[] arrayNames)
    {
        // A top-level array is used as is. Otherwise the first named property that holds an array
        // is used. The result is copied to a list, and it is empty when nothing matches.
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().ToList();
        foreach (var name in arrayNames)
        {
            if (Find(root, name) is { ValueKind: JsonValueKind.Array } array)
                return array.EnumerateArray().ToList();
        }
        return Array.Empty<JsonElement>();
    }

    public static PlusPayPaymentResult ToPaymentResult(JsonElement e)
    {
        var invoiceElement = Find(e, "invoice");
        // Falls back to a default element, whose kind is Undefined, so the Object checks below
        // leave every invoice field null.
        var invoice = invoiceElement is { ValueKind: JsonValueKind.Object } ? invoiceElement.Value : default;
        var paymentElement = Find(e, "payment");
        var payment = paymentElement is { ValueKind: JsonValueKind.Object } ? paymentElement.Value : default;

        return new PlusPayPaymentResult(
            TransactionId:   FindString(e, "id"),
            Status:          StatusText(Find(e, "status")),
            ActionStatus:    FindBool(e, "action_status"),
            TotalPaidMinor:  ParseAmountMinor(Find(e, "total_paid")),
            AmountDueMinor:  ParseAmountMinor(Find(e, "amount_due")),
            InvoiceNumber:   invoice.ValueKind == JsonValueKind.Object ? FindString(invoice, "number") : null,
            InvoiceEttn:     invoice.ValueKind == JsonValueKind.Object ? FindString(invoice, "ettn") : null,
            InvoiceType:     invoice.ValueKind == JsonValueKind.Object ? FindString(invoice, "type") : null,
            InvoiceUrl:      invoice.ValueKind == JsonValueKind.Object ? FindString(invoice, "url") : null,
            Rrn:             payment.ValueKind == JsonValueKind.Object ? FindString(payment, "rrn") : null,
            CardMasked:      payment.ValueKind == JsonValueKind.Object ? FindString(payment, "card_number_masked") : null);
    }

    public static PlusPayOrderState ToOrderState(JsonElement e)
    {
        // The second key is tried only when the first is missing or unparseable. For example,
        // grand_total "abc" with total_amount 500 gives 500.
        long? Minor(string a, string? b = null) =>
            ParseAmountMinor(Find(e, a)) ?? (b is null ? null : ParseAmountMinor(Find(e, b)));

        var transactions = Items(e, "transactions").Select(t => new PlusPayTransaction(
            Id: FindString(t, "id"),
            Status: StatusText(Find(t, "status")),
            AmountMinor: ParseAmountMinor(Find(t, "total_amount")) ?? ParseAmountMinor(Find(t, "total_paid")),
            SerialNo: FindString(t, "serial_no"))).ToList();

        return new PlusPayOrderState(
            OrderStatus: StatusText(Find(e, "status")),
            TotalMinor:  Minor("grand_total", "total_amount"),
            TotalPaidMinor: Minor("total_paid"),
            AmountDueMinor: Minor("amount_due"),
            IsClosed:    FindBool(e, "is_closed"),
            Transactions: transactions);
    }

    /// <summary>
    /// The status may be a plain string or an object carrying a code, so {"code":"paid"} gives
    /// "paid". Any other kind gives null.
    /// </summary>
    private static string? StatusText(JsonElement? e) => e is null ? null : e.Value.ValueKind switch
    {
        JsonValueKind.Object => FindString(e.Value, "code"),
        JsonValueKind.String => e.Value.GetString(),
        _ => null,
    };
}
