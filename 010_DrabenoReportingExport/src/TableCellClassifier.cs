/*
 * Guesses a typed kind and value for one table cell's display text, so renderers can format or
 * align cells by type. Patterns are tried in a fixed order (money, percent, quantity, integer,
 * date-time, date), and the first that both matches and parses wins; anything else stays text.
 * Each result keeps the original text alongside the parsed number or date.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Drabeno.Reporting.Export;

public static partial class TableCellClassifier
{
    public static ClassifiedCell Classify(string text)
    {
        string value = text ?? string.Empty;
        // Empty or over-40-character text skips all pattern checks and stays text.
        if (value.Length == 0 || value.Length > 40)
            return new ClassifiedCell(TableCellKind.Text, value, 0m, default, null);
        Match money = MoneyPattern().Match(value);
        // Dots are thousands separators and the comma is the decimal mark, so "-1.234,56 TL"
        // becomes -1234.56 after its groups are joined as "-1234" + "." + "56".
        if (money.Success && decimal.TryParse(money.Groups[1].Value.Replace(".", string.Empty, StringComparison.Ordinal) + "." + money.Groups[2].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var moneyValue))
            return new ClassifiedCell(TableCellKind.Money, value, moneyValue, default, null);
        Match percent = PercentPattern().Match(value);
        // A comma or a dot may be the decimal mark, so "%12,5" parses as 12.5.
        if (percent.Success && decimal.TryParse(percent.Groups[1].Value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var percentValue))
            return new ClassifiedCell(TableCellKind.Percent, value, percentValue, default, null);
        Match quantity = QuantityPattern().Match(value);
        // Quantities use a dot decimal and a unit of one to eight letters, so "3.5 kg" gives 3.5
        // with the unit "kg" in the last field.
        if (quantity.Success && decimal.TryParse(quantity.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var quantityValue))
            return new ClassifiedCell(TableCellKind.Quantity, value, quantityValue, default, quantity.Groups[2].Value);
        // Leading zeros are rejected, so "012" is not an integer and falls through to text.
        if (IntegerPattern().IsMatch(value) && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integerValue))
            return new ClassifiedCell(TableCellKind.Integer, value, integerValue, default, null);
        Match dateTime = DateTimePattern().Match(value);
        // The exact parse also rejects impossible dates such as 31.02.2024 10:00, which the
        // pattern alone would accept.
        if (dateTime.Success && DateTime.TryParseExact(value, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTimeValue))
            return new ClassifiedCell(TableCellKind.DateTime, value, 0m, dateTimeValue, null);
        if (DatePattern().IsMatch(value) && DateTime.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateValue))
            return new ClassifiedCell(TableCellKind.Date, value, 0m, dateValue, null);
        return new ClassifiedCell(TableCellKind.Text, value, 0m, default, null);
    }

    /// <summary>
    /// Classify never produces the Status or Empty kinds.
    /// </summary>
    [GeneratedRegex("^(-?\\d{1,3}(?:\\.\\d{3})*),(\\d{2}) TL$")] private static partial Regex MoneyPattern();
    [GeneratedRegex("^%(-?\\d+(?:[.,]\\d+)?)$")] private static partial Regex PercentPattern();
    [GeneratedRegex("^(-?\\d+(?:\\.\\d+)?) ([A-Za-zÇĞİÖŞÜçğıöşü]{1,8})$")] private static partial Regex QuantityPattern();
    [GeneratedRegex("^-?(?:0|[1-9]\\d{0,9})$")] private static partial Regex IntegerPattern();
    [GeneratedRegex("^\\d{2}\\.\\d{2}\\.\\d{4} \\d{2}:\\d{2}$")] private static partial Regex DateTimePattern();
    [GeneratedRegex("^\\d{2}\\.\\d{2}\\.\\d{4}$")] private static partial Regex DatePattern();
}
