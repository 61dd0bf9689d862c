/*
 * Reads and writes the quick-product settings and pin rows for one terminal, using Dapper. Each
 * query is keyed by the tenant, branch and terminal ids taken from the authenticated scope. Every
 * method takes an optional transaction, so a caller can run several of them as one unit of work.
 * Settings are loaded with a fallback to a default-constructed row and saved as a single upserted
 * row. Pins are loaded together with the name of the active product and are inserted one command
 * per pin.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;
using System.Data;

namespace Drabeno.LocalCore.Pos;

internal static class PosQuickProductStore
{
    public static async Task<PosQuickProductSettingsRow> LoadSettingsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        // QuerySingleOrDefaultAsync returns null when the terminal has no row and throws when more
        // than one row matches.
        var row = await conn.QuerySingleOrDefaultAsync<PosQuickProductSettingsRow>(new(
            """
            SELECT enabled AS "Enabled", lookback_days AS "LookbackDays", item_limit AS "ItemLimit"
              FROM pos_quick_product_settings
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId
            },
            tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct));
        // A terminal that has never saved settings gets a new row built from the record's own
        // defaults.
        return row ?? new();
    }

    /// <summary>
    /// ON CONFLICT on the tenant/branch/terminal triple keeps one settings row per terminal.
    /// EXCLUDED refers to the values in the attempted insert, so a repeated save overwrites the
    /// earlier one.
    /// </summary>
    public static Task UpsertSettingsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        PosQuickProductSettingsRow settings,
        DateTimeOffset now,
        CancellationToken ct)
        => conn.ExecuteAsync(new(
            """
            INSERT INTO pos_quick_product_settings
             (tenant_id, branch_id, terminal_id, enabled, lookback_days, item_limit, updated_at)
            VALUES (@TenantId, @BranchId, @TerminalId, @Enabled, @LookbackDays, @ItemLimit, @Now)
            ON CONFLICT (tenant_id, branch_id, terminal_id)
            DO UPDATE SET enabled=EXCLUDED.enabled, lookback_days=EXCLUDED.lookback_days,
                          item_limit=EXCLUDED.item_limit, updated_at=EXCLUDED.updated_at
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                Enabled = settings.Enabled ? 1 : 0,
                settings.LookbackDays,
                settings.ItemLimit,
                Now = now
            },
            tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

    /// <summary>
    /// The Name subquery yields null when the product is missing, inactive or soft-deleted, but the
    /// pin row is still returned.
    /// </summary>
    public static async Task<IReadOnlyList<PosQuickProductPinRow>> LoadPinsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        CancellationToken ct)
        => (await conn.QueryAsync<PosQuickProductPinRow>(new(
            """
            SELECT q.product_id AS "ProductId", q.state AS "State", q.sort_order AS "SortOrder",
                   (SELECT p.name FROM products p
                     WHERE p.id=q.product_id AND p.tenant_id=q.tenant_id AND p.is_active=1 AND p.deleted_at IS NULL) AS "Name"
              FROM pos_quick_product_pins q
             WHERE q.tenant_id=@TenantId AND q.branch_id=@BranchId AND q.terminal_id=@TerminalId
             ORDER BY q.sort_order, q.product_id
            """,
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId
            },
            tx,
            flags: CommandFlags.Buffered,
            cancellationToken: ct))).AsList();

    /// <summary>
    /// Rows are only added here; nothing removes existing pins for the terminal. An empty list
    /// sends no commands.
    /// </summary>
    public static async Task InsertPinsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        IReadOnlyList<PosQuickProductPinRow> pins,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Each insert is awaited before the next one starts. If an insert fails, the rows already
        // written stay unless the caller rolls back the transaction.
        foreach (var pin in pins)
            await conn.ExecuteAsync(new(
                """
                INSERT INTO pos_quick_product_pins
                 (id, tenant_id, branch_id, terminal_id, product_id, state, sort_order, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @TerminalId, @ProductId, @State, @SortOrder, @Now, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(now),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    pin.ProductId,
                    pin.State,
                    pin.SortOrder,
                    Now = now
                },
                tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
    }
}
