/*
 * Turns a sale's final fiscal status into an outbox event, and keeps a card-payment failure streak
 * in step with fiscal attempts, using the coordinator's shared clock, dialect and streak tracker.
 * FinalizeSaleFiscalEventAsync works on the caller's connection and transaction, so the event
 * commits or rolls back together with the caller's writes. TrackCardStreakAsync only annotates the
 * outcome it is given and never changes the fiscal result. The enums classify attempt claims,
 * card-attempt verdicts and device resolution.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Npgsql;
using Drabeno.DeviceSdk;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Branches;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    public async Task FinalizeSaleFiscalEventAsync(IDbConnection conn, IDbTransaction tx, string status, string saleId, FiscalError? error, string? notRequiredReason, CancellationToken ct)
    {
        // Only four statuses produce an event. FiscalCompleted and NotRequired map to
        // SaleFiscalized, and FiscalFailed and FiscalRecoveryRequired map to SaleFiscalFailed. Any
        // other status returns without writing.
        var fiscalized = status is "FiscalCompleted" or "NotRequired";
        var failed = status is "FiscalFailed" or "FiscalRecoveryRequired";
        var evType = fiscalized ? "SaleFiscalized" : failed ? "SaleFiscalFailed" : null;
        if (evType is null) return;

        var saleRow = await conn.QuerySingleOrDefaultAsync<FiscalEventSaleRow>(new CommandDefinition(
            "SELECT tenant_id AS \"TenantId\", branch_id AS \"BranchId\", terminal_id AS \"TerminalId\" FROM sales WHERE id=@Id",
            new { Id = saleId }, tx, cancellationToken: ct));
        // An unknown sale writes nothing, because the envelope needs its tenant, branch and
        // terminal.
        if (saleRow is null) return;

        if (status == "NotRequired")
        {
            // It first tries to hand the not-required event to the finalize step. The event is
            // written here only when that deferral did not happen.
            bool deferred = await TryDeferNotRequiredEventToFinalizeAsync(conn, tx, saleId, notRequiredReason, ct);
            if (!deferred)
            {
                await WriteSaleFiscalNotRequiredEventAsync(conn, tx, _dialect, saleRow.TenantId, saleRow.BranchId, saleRow.TerminalId, saleId, notRequiredReason, _clock.GetUtcNow(), ct);
            }
            return;
        }

        if (status == "FiscalCompleted")
        {
            // The completed event is skipped when HasPendingSaleCompletedAsync already reports one
            // pending for this sale.
            if (!await HasPendingSaleCompletedAsync(conn, tx, saleId, ct))
            {
                await WriteSaleFiscalCompletedEventAsync(conn, tx, _dialect, saleId, saleRow.TenantId, saleRow.BranchId, saleRow.TerminalId, _clock.GetUtcNow(), ct);
            }
            return;
        }

        // Only the failure statuses reach this point. The receipt row is loaded without the
        // completed-only filter, so it can supply the payload fields that a null error leaves
        // empty.
        var evRow = await LoadFiscalEventTxRowAsync(conn, tx, _dialect, saleId, completedOnly: false, ct);
        var evNow = _clock.GetUtcNow();
        // The payload prefers the passed error. Without one, isRetryable is true only when the
        // row's IsRetryable is 1, and it is false when no row exists.
        await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
            EventId: Ulid.Derive("FISCAL:" + status, saleId),
            TenantId: saleRow.TenantId,
            BranchId: saleRow.BranchId,
            TerminalId: saleRow.TerminalId,
            AggregateType: "Sale",
            AggregateId: saleId,
            EventType: evType,
            SchemaVersion: 1,
            AggregateVersion: null,
            PayloadJson: OutboxWriter.Serialize<object>(new
            {
                saleId,
                fiscalStatus = status,
                receiptId = evRow?.Id,
                isRetryable = error?.IsRetryable ?? (evRow?.IsRetryable == 1),
                errorCode = error?.Code ?? evRow?.DeviceResponseCode,
                errorMessage = error?.TechnicalDetailMasked ?? evRow?.ErrorMessageMasked,
                deviceModel = evRow?.DeviceModel,
                deviceProfileId = evRow?.DeviceProfileId,
                terminalId = saleRow.TerminalId,
                occurredAt = evNow
            }),
            OccurredAt: evNow
        ), ct);
    }

    /// <summary>
    /// Records the attempt in the per-profile card failure streak and returns the outcome.
    /// CardFailureStreak is set when a streak is active or was just recorded, and any exception is
    /// logged and the untouched outcome is returned.
    /// </summary>
    private async Task<FiscalOutcome> TrackCardStreakAsync(IDbConnection conn, string requestId, string saleId, IFiscalDevice device, List<PaymentRow> payments, FiscalOutcome outcome, FiscalError? trigger)
    {
        try
        {
            // Streaks count only on devices where they apply and only for payments that include an
            // on-device card.
            if (!CardStreakApplies(device) || !HasOnDeviceCard(payments)) return outcome;

            var verdict = ClassifyCardAttempt(outcome, trigger?.Code, ConditionOf(device, trigger));
            if (verdict == CardAttemptVerdict.Ignore) return outcome;

            var profileKey = await CardStreakProfileKeyAsync(conn, requestId, device);
            var now = _clock.GetUtcNow();

            if (verdict == CardAttemptVerdict.Success)
            {
                _cardStreak.RecordSuccess(profileKey, device.DriverKey, now, now);
                return outcome;
            }

            // An uncertain attempt records neither success nor failure; it only surfaces a streak
            // that is already active.
            if (verdict == CardAttemptVerdict.Uncertain)
            {
                var active = _cardStreak.ActiveStreak(profileKey, now);
                return active.HasValue ? outcome with { CardFailureStreak = active } : outcome;
            }

            // The failure code comes from the trigger error, falling back to the outcome's
            // ErrorCode.
            var streak = _cardStreak.RecordFailure(profileKey, device.DriverKey, trigger?.Code ?? outcome.ErrorCode, now);
            return streak.HasValue ? outcome with { CardFailureStreak = streak } : outcome;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Kartlı ödeme seri sayacı güncellenemedi (yalnız bilgi; mali sonuç etkilenmedi). saleId={SaleId}", saleId);
            return outcome;
        }
    }

    private enum AttemptClaimKind
    {
        Claimed = 0,
        OwnedElsewhere = 1,
        DuplicateAttempt = 2
    }

    internal enum CardAttemptVerdict
    {
        Ignore = 0,
        Success = 1,
        CardFailure = 2,
        Uncertain = 3
    }

    private enum DeviceResolveKind
    {
        Resolved = 0,
        LegacyMock = 1,
        NoDeviceForTerminal = 2,
        RequestedProfileNotFound = 3,
        NoFiscalDevice = 4,
        SelectedTerminalNotFound = 5,
        Ambiguous = 6
    }
}
