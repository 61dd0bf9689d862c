/*
 * Records a shift's opening and closing cash counts through two POST routes that need the
 * "kasa.manage" policy, each running inside one database transaction. Both handlers load the shift
 * limited to the caller's tenant and terminal and compare the client's row version. The UPDATE
 * repeats the old version in its WHERE clause, so a concurrent writer makes it touch zero rows. On
 * success each handler emits a shift-upserted event with the same transaction before committing.
 * Amounts are whole minor units.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// RowVersion is the version the client last read, and it must equal the stored value.
/// </summary>
public sealed record ShiftOpeningCountRequest(long AmountMinor, long RowVersion);
public sealed record ShiftClosingCountRequest(long CountedAmountMinor, long RowVersion);
/// <summary>
/// Returned by both routes. RowVersion here is the new value that the client must send with its
/// next change.
/// </summary>
public sealed record ShiftCashState(string ShiftId, string Status, long OpeningCashMinor, long? ExpectedCashMinor, long? CountedCashMinor, long? DifferenceMinor, long RowVersion);

public static class ShiftCashEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapShiftCashEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/reports/shifts/{id}/opening-count", SetOpeningCountAsync).RequireAuthorization("kasa.manage");
        app.MapPost("/reports/shifts/{id}/closing-count", SetClosingCountAsync).RequireAuthorization("kasa.manage");
        return app;
    }

    /// <summary>
    /// Negative amounts are rejected before any database work, and zero is allowed. Every early
    /// exit after the transaction opens rolls back explicitly.
    /// </summary>
    private static async Task<IResult> SetOpeningCountAsync(string id, ShiftOpeningCountRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (request.AmountMinor < 0) return Results.BadRequest(new { message = "Açılış kasası negatif olamaz.", code = "NEGATIVE_AMOUNT" });
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var shift = await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(
            "SELECT id, status, opening_cash, expected_cash, counted_cash, difference, row_version\r\n  FROM shifts WHERE id=@Id AND tenant_id=@TenantId AND terminal_id=@TerminalId",
            new { Id = id, scope.TenantId, scope.TerminalId }, tx, cancellationToken: ct));
        if (shift is null) { tx.Rollback(); return Results.NotFound(new { message = "Vardiya bulunamadı.", code = "SHIFT_NOT_FOUND" }); }
        // Only an Open shift's opening cash may change. This answers 409 through Results.Json so
        // it carries its own SHIFT_NOT_OPEN code.
        if (shift.status != "Open") { tx.Rollback(); return Results.Json(new { message = "Kapalı bir vardiyanın açılış kasası değiştirilemez.", code = "SHIFT_NOT_OPEN" }, statusCode: 409); }
        // Example: if the stored version is 4, a request carrying 3 gets a 409, and a request
        // carrying 4 goes on and writes 5.
        if (shift.row_version != request.RowVersion) { tx.Rollback(); return Results.Conflict(new { message = "Vardiya başka bir yerden güncellendi. Sayfayı yenileyin.", code = "ROW_VERSION_MISMATCH" }); }
        var newRowVersion = shift.row_version + 1;
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE shifts SET opening_cash=@Amount, row_version=@NewRowVersion WHERE id=@Id AND row_version=@RowVersion",
            new { Id = id, Amount = request.AmountMinor, NewRowVersion = newRowVersion, RowVersion = shift.row_version }, tx, cancellationToken: ct));
        // Zero rows means another writer bumped the version between the SELECT and this UPDATE.
        if (updated == 0) { tx.Rollback(); return Results.Conflict(new { message = "Vardiya başka bir yerden güncellendi. Sayfayı yenileyin.", code = "ROW_VERSION_MISMATCH" }); }
        await ShiftService.EmitShiftUpsertedAsync(conn, tx, dialect, scope.TenantId, id, clock.GetUtcNow(), ct);
        tx.Commit();
        // Expected, counted and difference are echoed from the row as read. They are not
        // recomputed for the new opening cash.
        return Results.Ok(new ShiftCashState(id, shift.status, request.AmountMinor, shift.expected_cash, shift.counted_cash, shift.difference, newRowVersion));
    }

    /// <summary>
    /// Unlike the opening count, this also accepts a shift that is no longer Open. A recount then
    /// rewrites the figures without touching status or closed_at.
    /// </summary>
    private static async Task<IResult> SetClosingCountAsync(string id, ShiftClosingCountRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (request.CountedAmountMinor < 0) return Results.BadRequest(new { message = "Sayılan tutar negatif olamaz.", code = "NEGATIVE_AMOUNT" });
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var shift = await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(
            "SELECT id, status, opening_cash, expected_cash, counted_cash, difference, row_version\r\n  FROM shifts WHERE id=@Id AND tenant_id=@TenantId AND terminal_id=@TerminalId",
            new { Id = id, scope.TenantId, scope.TerminalId }, tx, cancellationToken: ct));
        if (shift is null) { tx.Rollback(); return Results.NotFound(new { message = "Vardiya bulunamadı.", code = "SHIFT_NOT_FOUND" }); }
        if (shift.row_version != request.RowVersion) { tx.Rollback(); return Results.Conflict(new { message = "Vardiya başka bir yerden güncellendi. Sayfayı yenileyin.", code = "ROW_VERSION_MISMATCH" }); }

        // Expected cash is computed from the shift id and its stored opening cash, and only the
        // Expected part of the result is used.
        var expected = (await ShiftCashMath.ComputeAsync(conn, tx, dialect, id, shift.opening_cash, ct)).Expected;
        // A positive value is a surplus and a negative one is a shortage. Example: expected 15000
        // and counted 14250 give -750.
        var difference = request.CountedAmountMinor - expected;
        var now = clock.GetUtcNow();
        var newRowVersion = shift.row_version + 1;
        var closeNow = shift.status == "Open";
        // The status and closed_at assignments are appended only when the shift is still Open, so
        // a later recount keeps the first close time. The appended text is a fixed literal, and
        // all values go in as parameters.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE shifts\r\n   SET counted_cash=@Counted, expected_cash=@Expected, difference=@Difference,\r\n       row_version=@NewRowVersion\r\n       " + (closeNow ? ", status='Closed', closed_at=@Now" : "") + "\r\n WHERE id=@Id AND row_version=@RowVersion",
            new { Id = id, Counted = request.CountedAmountMinor, Expected = expected, Difference = difference, NewRowVersion = newRowVersion, Now = now, RowVersion = shift.row_version }, tx, cancellationToken: ct));
        if (updated == 0) { tx.Rollback(); return Results.Conflict(new { message = "Vardiya başka bir yerden güncellendi. Sayfayı yenileyin.", code = "ROW_VERSION_MISMATCH" }); }
        await ShiftService.EmitShiftUpsertedAsync(conn, tx, dialect, scope.TenantId, id, now, ct);
        tx.Commit();
        // Reports Closed when this call closed the shift, and otherwise the status that was read.
        return Results.Ok(new ShiftCashState(id, closeNow ? "Closed" : shift.status, shift.opening_cash, expected, request.CountedAmountMinor, difference, newRowVersion));
    }

    /// <summary>
    /// The property names match the SELECT's snake_case columns, so Dapper maps them by name.
    /// </summary>
    private sealed record ShiftRow(string id, string status, long opening_cash, long? expected_cash, long? counted_cash, long? difference, long row_version);
}
