/*
 * Reads one restaurant check from the database into a CheckSnapshot for the reopen report.
 * ReadAsync loads the check header joined with its table and sale, and returns null if the check
 * is not found. It then reads line counts and payments, and reads the line rows only when the
 * caller asks for them. The queries that vary by database get their syntax from the SqlDialect
 * given to the constructor. All queries run one after another on a single connection, each with a
 * 5-second timeout.
 */
namespace Drabeno.LocalCore.Restaurant;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;

/// <summary>
/// Hesabın anlık görüntüsü — yeniden açma raporuna basılacak ham hâli.
/// </summary>
public sealed class CheckSnapshotReader
{
    private IDbConnectionFactory factory;
    private SqlDialect dialect;

    /// <summary>Anlık görüntüdeki kalem sınırı; bir fazlası okunur.</summary>
    public const int MaxLines = 100;

    public CheckSnapshotReader(IDbConnectionFactory factory, SqlDialect dialect)
    {
        this.factory = factory;
        this.dialect = dialect;
    }

    /// <summary>Hesabın anlık görüntüsü; yoksa <c>null</c>.</summary>
    public async Task<CheckSnapshot?> ReadAsync(string checkId, bool includeLines, CancellationToken ct)
    {
        using var conn = factory.Create();
        // Opened once here so the header, stats, payment and line queries all share this
        // connection in sequence.
        conn.Open();

        var header = await conn.QuerySingleOrDefaultAsync<CheckHeader>(new CommandDefinition(
            $"""
            SELECT c.id AS Id, c.check_no AS CheckNo, c.check_type AS CheckType, c.order_source AS OrderSource, t.name AS TableName,
                   c.guest_count AS GuestCount, c.lifecycle_status AS Lifecycle, c.settlement_status AS Settlement,
                   c.grand_total AS GrandTotal, c.paid_total AS PaidTotal, c.remaining_amount AS Remaining, c.discount_total AS DiscountTotal,
                   {dialect.TimestampAsText("c.opened_at")} AS OpenedAt, {dialect.TimestampAsText("c.closed_at")} AS ClosedAt,
                   c.opened_by_user_id AS OpenedBy, c.sale_id AS SaleId, s.fiscal_status AS FiscalStatus, s.status AS SaleStatus
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id=c.table_id
              LEFT JOIN sales s ON s.id=c.sale_id
             WHERE c.id={dialect.UlidParam("@Id")}
            """, new { Id = checkId }, commandTimeout: 5, cancellationToken: ct));
        // An unknown check stops here, before any of the other queries run.
        if (header is null) return null;

        // Counts every line of the check, whether or not includeLines is set and regardless of
        // MaxLines. Coalesce turns the NULL that SUM gives for a check with no lines into 0. For
        // example, with 150 lines and 3 voided, Total is 150 and Voided is 3, while the line list
        // holds at most 101 rows.
        var lineStats = await conn.QuerySingleAsync<LineStats>(new CommandDefinition(
            $"""
            SELECT {dialect.AsLong("COUNT(*)")} AS Total, {dialect.AsLong($"{dialect.Coalesce}(SUM(CASE WHEN is_voided=1 THEN 1 ELSE 0 END),0)")} AS Voided
              FROM restaurant_check_lines WHERE check_id={dialect.UlidParam("@Id")}
            """, new { Id = checkId }, commandTimeout: 5, cancellationToken: ct));

        // All payment rows are read, whatever their status, with no limit.
        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            "SELECT method AS Method, payment_kind AS Kind, status AS Status, applied_amount AS Amount FROM restaurant_check_payments WHERE check_id=" + dialect.UlidParam("@Id"),
            new { Id = checkId }, commandTimeout: 5, cancellationToken: ct))).ToList();

        // Stays empty when includeLines is false, so the snapshot gets an empty list rather than
        // null.
        var lines = new List<CheckLineRow>();
        if (includeLines)
        {
            // The query asks for up to MaxLines + 1 rows, which is 101, ordered by line_no. A
            // 101st row tells the reader that the check has more lines than the snapshot keeps.
            lines = (await conn.QueryAsync<CheckLineRow>(new CommandDefinition(
                $"""
                SELECT line_no AS LineNo, product_id AS ProductId, product_name AS ProductName, quantity AS Quantity, unit AS Unit,
                       unit_price AS UnitPrice, line_total AS LineTotal, kitchen_status AS KitchenStatus, {dialect.BoolAsInt("is_voided")} AS IsVoided,
                       added_by_user_id AS AddedBy, line_source AS Source, {dialect.TimestampAsText("added_at")} AS AddedAt
                  FROM restaurant_check_lines WHERE check_id={dialect.UlidParam("@Id")} ORDER BY line_no LIMIT {MaxLines + 1}
                """, new { Id = checkId }, commandTimeout: 5, cancellationToken: ct))).ToList();
        }

        return new CheckSnapshot(header, lineStats, payments, lines);
    }
}
