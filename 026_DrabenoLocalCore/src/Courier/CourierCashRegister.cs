/*
 * Records one courier cash movement against the terminal's CASH ledger account. It resolves the
 * account, finds the newest open shift on the terminal, works out the branch business day and
 * inserts the movement. For incoming movements it then binds that shift to the account. Every step
 * runs on the caller's connection and optional transaction.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Treasury;

namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye kasa hareketlerini (mutabakat, avans, avans iadesi, eksik ödeme) terminalin nakit
/// kasa hesabına, açık vardiya ve iş günü ile birlikte yazar.
/// </summary>
public static class CourierCashRegister
{
    public const string RefSettlement = "CourierSettlement";
    public const string RefAdvance = "CourierAdvance";
    public const string RefAdvanceReturn = "CourierAdvanceReturn";
    public const string RefShortagePayment = "CourierShortagePayment";

    public static readonly string[] ReferenceTypes =
        [RefSettlement, RefAdvance, RefAdvanceReturn, RefShortagePayment];

    /// <summary>
    /// Skipped true means nothing was written and all ids are null; when false, ShiftId can still
    /// be null if no shift was open.
    /// </summary>
    public sealed record Result(bool Skipped, string? KasaHesapId, string? ShiftId, string? HareketId);

    public static async Task<Result> WriteAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string purpose, string clientRequestId,
        string yon, string hareketTipi, long amountMinor,
        string referenceType, string? referenceId,
        string? aciklama, DateTimeOffset now, CancellationToken ct)
    {
        // Zero or negative amounts write nothing and return a skip, not an error.
        if (amountMinor <= 0) return new Result(true, null, null, null);

        var kasaHesapId = await TreasuryLedger.ResolveKasaHesapIdAsync(
            conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, "CASH", ct);
        // A missing CASH account for this tenant, terminal and branch is also a skip.
        if (kasaHesapId is null) return new Result(true, null, null, null);

        // With several open shifts, the ORDER BY and LIMIT pick the most recently opened one; if
        // none is open, the movement is stored with a null shift.
        var openShiftId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM shifts WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='Open' ORDER BY opened_at DESC LIMIT 1",
            new { scope.TenantId, scope.TerminalId }, tx, cancellationToken: ct));

        // The id is seeded from the purpose, prefixed with CourierKasa:, and the client request
        // id.
        var hareketId = Ulid.Derive("CourierKasa:" + purpose, clientRequestId);
        var businessDay = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        await TreasuryLedger.TryInsertHareketAsync(
            conn, tx, dialect, scope, hareketId, kasaHesapId, yon, amountMinor, hareketTipi,
            hareketRolu: purpose, referenceType, referenceId, shiftId: openShiftId,
            aciklama: aciklama, businessDate: businessDay, now: now, ct: ct);

        // Only incoming (GIRIS) movements with an open shift bind that shift to the cash account.
        if (yon == "GIRIS" && openShiftId is not null)
            await TreasuryLedger.LazyBindShiftKasaHesapAsync(conn, tx, openShiftId, kasaHesapId, ct);

        return new Result(false, kasaHesapId, openShiftId, hareketId);
    }
}
