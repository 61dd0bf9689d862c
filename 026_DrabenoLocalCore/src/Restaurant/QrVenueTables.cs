/*
 * Lists and checks the restaurant tables that a QR guest may pick within one branch. A table
 * counts only if the table and its hall are both active and not deleted, optionally narrowed to
 * one hall. LoadAsync returns them in natural order, and IsSelectableAsync applies the same SQL
 * conditions to a single table id. NaturalComparer splits each name into digit and non-digit runs
 * and compares them run by run.
 */
using System.Data;
using System.Globalization;
using Dapper;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR secim listesi icin subedeki aktif masalar (aktif salonlara bagli).
/// Salon verilirse liste o salonla sinirlanir, verilmezse subedeki tum
/// masalar doner. Siralama: salon adi, masa adi (dogal sira), sonra id.
/// </summary>
internal static class QrVenueTables
{
    public static async Task<IReadOnlyList<Item>> LoadAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        string? hallId, CancellationToken ct)
    {
        // The hall filter is appended only when hallId is non-null. Otherwise HallId is still
        // bound as "", but the SQL never references it.
        var rows = await conn.QueryAsync<Row>(
            new CommandDefinition(
                @"SELECT t.id, t.name, h.name AS hall_name
  FROM restaurant_tables t
  JOIN restaurant_halls h ON h.id = t.hall_id AND h.deleted_at IS NULL AND h.is_active = 1
 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.is_active = 1 AND t.deleted_at IS NULL"
                    + (hallId == null ? "" : " AND t.hall_id=@HallId"),
                new { TenantId = tenantId, BranchId = branchId, HallId = hallId ?? "" }, tx, cancellationToken: ct));

        // Ordering runs in memory through NaturalComparer. The ordinal id is the last tie-break,
        // so names that compare equal still come out in a repeatable order.
        return rows
            .OrderBy(r => r.hall_name, QrVenueTables.NaturalComparer.Instance)
            .ThenBy(r => r.name, QrVenueTables.NaturalComparer.Instance)
            .ThenBy(r => r.id, StringComparer.Ordinal)
            .Select(r => new Item(r.id, r.name, r.hall_name))
            .ToList();
    }

    public static async Task<bool> IsSelectableAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        string? hallId, string tableId, CancellationToken ct)
    {
        // The join and filters mirror LoadAsync, so a table passes here when LoadAsync with the
        // same hallId would list it.
        var count = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                @"SELECT COUNT(*)
  FROM restaurant_tables t
  JOIN restaurant_halls h ON h.id = t.hall_id AND h.deleted_at IS NULL AND h.is_active = 1
 WHERE t.id=@TableId AND t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.is_active = 1 AND t.deleted_at IS NULL"
                    + (hallId == null ? "" : " AND t.hall_id=@HallId"),
                new { TableId = tableId, TenantId = tenantId, BranchId = branchId, HallId = hallId ?? "" }, tx, cancellationToken: ct));
        return count > 0;
    }

    public sealed record Item(string Id, string Name, string HallName);

    /// <summary>
    /// The property names match the selected columns, including the hall_name alias, so Dapper can
    /// map each row.
    /// </summary>
    private sealed record Row(string id, string name, string hall_name);

    // Masa/salon adlari "Masa 1", "Masa 2", ... "Masa 10" gibi sayi + metin
    // karisimi. Salt ordinal karsilastirmada "10" < "2" olur.
    // Dogal sirada sayisal parcalar sayi olarak (10 > 2), bastaki sifirlar
    // atilarak karsilastirilir; metin parcalari tr-TR kulturunde buyuk/kucuk
    // harf ayrimi olmadan karsilastirilir.
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();
        private static readonly CompareInfo Tr = new CultureInfo("tr-TR").CompareInfo;

        public int Compare(string? x, string? y)
        {
            // A null string sorts before any non-null one.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // If only one side is at a digit, the else branch compares an empty run against
                // text. For "1a" vs "a", that is "" vs "a", so digits sort before letters.
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    var si = i;
                    while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                    var sj = j;
                    while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                    var nx = x[si..i].TrimStart('0');
                    var ny = y[sj..j].TrimStart('0');
                    // A longer stripped number is larger: "10" vs "2" gives 2 vs 1, so the result
                    // is positive. "007" and "7" both become "7" and count as equal.
                    if (nx.Length != ny.Length) return nx.Length.CompareTo(ny.Length);
                    var cmp = string.CompareOrdinal(nx, ny);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    var si = i;
                    while (i < x.Length && !char.IsAsciiDigit(x[i])) i++;
                    var sj = j;
                    while (j < y.Length && !char.IsAsciiDigit(y[j])) j++;
                    var cmp = Tr.Compare(x[si..i], y[sj..j], CompareOptions.IgnoreCase);
                    if (cmp != 0) return cmp;
                }
            }
            // Once one string runs out, the shorter remainder sorts first. For "A1" vs "A1b" the
            // remainders are 0 vs 1, so the result is negative. "A1" vs "A01" gives 0.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
