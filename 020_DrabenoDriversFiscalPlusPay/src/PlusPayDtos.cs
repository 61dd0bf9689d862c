namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>The live state of an order as PlusPay sees it.</summary>
public sealed record PlusPayOrderState(
    string?                             OrderStatus,
    long?                               TotalMinor,
    long?                               TotalPaidMinor,
    long?                               AmountDueMinor,
    bool?                               IsClosed,
    IReadOnlyList<PlusPayTransaction>   Transactions)
{
    /// <summary>
    /// Amounts are printed in minor units with the invariant culture and absent ones as "-", so
    /// 1250 shows as 1250, not 12.50.
    /// </summary>
    public string Describe() =>
        $"order={OrderStatus ?? "-"} total={TotalMinor?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} " +
        $"paid={TotalPaidMinor?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} " +
        $"due={AmountDueMinor?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} " +
        $"tx=[{string.Join(",", Transactions.Select(t => $"{t.Id}:{t.Status}:{t.AmountMinor}"))}]";
}

/// <summary>A POS known to the merchant account.</summary>
public sealed record PlusPayPos(string? Id, string? Title, string? TerminalId, string? SerialNo, string? Status);

/// <summary>Whether a POS is reachable, with its app version and battery level.</summary>
public sealed record PlusPayPosStatus(bool? Online, string? AppVersion, int? Battery);
