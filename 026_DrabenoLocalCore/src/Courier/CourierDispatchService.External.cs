/*
 * Applies a courier company's status event to its external job and to the linked courier dispatch,
 * inside one serializable transaction that TransactionRetry may rerun on serialization conflicts.
 * ApplyExternalStatusAsync finds the job, drops stale or unrecognised events and writes the job
 * fields. It then hands the dispatch to ApplyExternalToDispatchAsync, which turns the company
 * status into zero or more forward transitions through the shared ApplyTransitionCoreAsync. On
 * delivery, PostExternalCollectionAsync books the reported collection into the courier ledger,
 * capped at what is still due. Any exception rolls the whole transaction back, so the job,
 * dispatch, events and ledger change together or not at all.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Courier;

public sealed partial class CourierDispatchService
{
    /// <summary>
    /// kurye firması durum olayının uygulanması. Olay revizyonu işin son revizyonundan
    /// büyük değilse eskimiş sayılır; bilinen durumlar işe ve zimmete aynı transaction'da yansıtılır.
    /// </summary>
    public async Task<ExternalApplyOutcome> ApplyExternalStatusAsync(AuthenticatedScope scope, ExternalStatusEvent ev, CancellationToken ct)
    {
        // The timestamp is taken once, outside the retry delegate, so every attempt writes the
        // same instant into the job, the events and the ledger.
        var now = _clock.GetUtcNow();
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // An unknown hub job is committed without any write and reported as UnknownJob, so
                // the caller can tell it apart from an applied or a stale event.
                var job = await CourierExternal.FindByHubJobAsync(conn, tx, scope.TenantId, ev.HubJobId, ct);
                if (job is null)
                {
                    tx.Commit();
                    return ExternalApplyOutcome.UnknownJob;
                }

                // Worked case: when the job's last revision is 7, an event with revision 7 or 5
                // returns Stale, while revision 8 goes on.
                if (ev.Revision <= job.LastRevision)
                {
                    tx.Commit();
                    return ExternalApplyOutcome.Stale;
                }

                // Maps the company's upper-case codes to the spelling stored in external_status;
                // any other code yields null.
                var external = ev.Status switch
                {
                    "REQUESTED" => "Requested",
                    "ACCEPTED" => "Accepted",
                    "ASSIGNED" => "Assigned",
                    "PICKED_UP" => "PickedUp",
                    "DELIVERED" => "Delivered",
                    "FAILED" => "Failed",
                    "CANCELLED" => "Cancelled",
                    "REJECTED" => "Rejected",
                    _ => null
                };
                // An unrecognised code gets the same Stale outcome and leaves the job, its
                // revision and the dispatch untouched, so a later event with that revision can
                // still apply.
                if (external is null)
                {
                    tx.Commit();
                    return ExternalApplyOutcome.Stale;
                }

                // COALESCE keeps the stored courier, ETA and collection fields when the event
                // leaves them null, so a partial event never blanks earlier data; last_error is
                // cleared on every applied event.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE courier_external_jobs
   SET external_status=@Status, last_revision=@Revision,
       courier_name=COALESCE(@CourierName, courier_name), courier_phone=COALESCE(@CourierPhone, courier_phone),
       courier_external_id=COALESCE(@CourierExternalId, courier_external_id),
       estimated_delivery_at=COALESCE(@Eta, estimated_delivery_at),
       collected_method=COALESCE(@CollectedMethod, collected_method), collected_amount=COALESCE(@CollectedAmount, collected_amount),
       last_error=NULL, last_event_at=@Now, updated_at=@Now
 WHERE id=@Id",
                    new { job.Id, Status = external, Revision = ev.Revision, ev.CourierName, ev.CourierPhone, ev.CourierExternalId, Eta = ev.EstimatedDeliveryAt,
                          ev.CollectedMethod, ev.CollectedAmount, Now = now }, transaction: tx, cancellationToken: ct));

                // Durum, işin şubesindeki zimmete de aynı transaction'da yansıtılır.
                var jobScope = scope with { BranchId = job.BranchId };
                // LoadDispatchRowAsync filters by branch, which is why it gets the job's branch;
                // if no dispatch is found, the job update still commits as Applied.
                var current = await LoadDispatchRowAsync(conn, tx, jobScope, job.DispatchId, ct);
                if (current is not null)
                {
                    await ApplyExternalToDispatchAsync(conn, tx, jobScope, current, job, ev, now, ct);
                }

                tx.Commit();
                return ExternalApplyOutcome.Applied;
            }
            catch
            {
                // The rollback is followed by a rethrow so the retry wrapper can decide whether
                // the error is a serialization conflict worth another attempt.
                SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    private async Task ApplyExternalToDispatchAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, DispatchRow dispatch,
        ExternalJobRow job, ExternalStatusEvent ev, DateTimeOffset now, CancellationToken ct)
    {
        // Firma olayı zimmette ileri geçişlere çevrilir; geçilemeyen adımlar atlanır.
        var current = dispatch;
        // This metadata goes on every transition event written for this company event; the courier
        // name falls back to the one already stored on the job when the event omits it.
        var meta = new { firmaKurye = true, kod = job.CompanyCode, isAdi = job.HubJobId,
            durum = ev.Status, revizyon = ev.Revision, kurye = ev.CourierName ?? job.CourierName, tahsilat = ev.CollectedMethod, tutar = ev.CollectedAmount };

        // Move advances one step only when the state machine allows it from the status reached so
        // far, and it updates the local copy so a second Move for the same event starts from the
        // first one's result.
        async Task Move(string target, string? reason)
        {
            if (!DeliveryStatuses.CanTransition(current.DeliveryStatus, target))
            {
                return;
            }

            await ApplyTransitionCoreAsync(conn, tx, scope, current, target, reason, now, ct, meta);
            current = current with { DeliveryStatus = target };
        }

        // Statuses without a case here (REQUESTED, ACCEPTED, ASSIGNED) update only the job row and
        // leave the dispatch as it is.
        switch (ev.Status)
        {
            case "PICKED_UP":
                await Move("Out", null);
                break;
            case "DELIVERED":
                // For DELIVERED from Assigned, the dispatch passes through Out and then Delivered
                // and writes two events; the collection is booked against the row as it stands
                // after both moves.
                await Move("Out", null);
                await Move("Delivered", null);
                await PostExternalCollectionAsync(conn, tx, scope, current, ev, now, ct);
                break;
            case "FAILED":
                await Move("Out", null);
                await Move("Failed", FailureReason(ev));
                break;
            case "CANCELLED":
                await Move("Cancelled", "Kurye firması işi iptal etti");
                break;
            case "REJECTED":
                // A blank reason code leaves the plain rejection text; otherwise the code is
                // appended in parentheses.
                await Move("Cancelled", "Kurye firması işi reddetti" + (string.IsNullOrWhiteSpace(ev.ReasonCode) ? "" : $" ({ev.ReasonCode})"));
                break;
        }
    }

    private async Task PostExternalCollectionAsync(IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        DispatchRow current, ExternalStatusEvent ev, DateTimeOffset now, CancellationToken ct)
    {
        // Only dispatches with financial tracking get a ledger entry; the 'is not > 0' pattern is
        // true for a null amount as well as for zero or a negative one, so such events book
        // nothing.
        if (current.FinancialTracking != 1 || ev.CollectedAmount is not > 0)
        {
            return;
        }

        var reported = ev.CollectedAmount.Value;
        var isCash = string.Equals(ev.CollectedMethod, "CASH", StringComparison.OrdinalIgnoreCase);
        var isCard = string.Equals(ev.CollectedMethod, "CARD", StringComparison.OrdinalIgnoreCase);
        // Methods other than CASH or CARD (compared ignoring case) book nothing and log no
        // adjustment.
        if (!isCash && !isCard)
        {
            return;
        }

        // Zimmet tutarının üstü defterlenmez: daha önce nakit ve kartla tahsil edilen düşülür, bildirilen
        // ile defterlenen arasındaki fark ayrı bir düzeltme olayı olarak kaydedilir.
        var alreadyCollected = await CourierLedger.SumForDispatchAsync(conn, tx, _dialect, current.Id, "CASH_COLLECTED", "DEBIT", ct)
            + await CourierAccountService.SumCardCollectedAsync(conn, tx, current.Id, false, ct);
        // For example, with 1000 due, 400 already collected and 800 reported, 600 is booked and an
        // adjustment is logged. Card and cash are capped the same way.
        var applied = Math.Max(0, Math.Min(reported, current.AmountDue - alreadyCollected));

        if (applied > 0)
        {
            var collect = await CourierAccountService.CollectCoreAsync(conn, tx, _dialect, this, scope, current,
                isCash ? applied : 0, isCard ? applied : 0, string.IsNullOrWhiteSpace(ev.EventId) ? Ulid.NewUlid(now) : ev.EventId!, now, ct, false);
            if (collect is not null)
            {
                // A non-null result from CollectCoreAsync means the booking failed; throwing here
                // makes the outer catch roll back the job update and the transitions as well.
                throw new InvalidOperationException($"Kurye firması tahsilatı deftere yazılamadı: {collect.Body}");
            }
        }

        // The adjustment is also written when nothing could be booked, for example when the
        // dispatch was already fully collected.
        if (applied != reported)
        {
            await InsertEventAsync(conn, tx, scope, current.Id, "ADJUSTMENT", current.CourierId, null,
                "Kurye firması zimmet tutarından fazla tahsilat bildirdi; defter tutarla sınırlandı",
                new { external = true, ev.Status, reported, applied, method = ev.CollectedMethod }, null, now, ct);
        }
    }

    private static string FailureReason(ExternalStatusEvent ev)
    {
        // The failure code is used when present and a fixed fallback text otherwise; a note, when
        // given, is trimmed and appended after a dash.
        var reason = $"Kurye firması: {ev.FailureCode ?? "teslim edilemedi"}";
        if (!string.IsNullOrWhiteSpace(ev.FailureNote))
        {
            reason += " — " + ev.FailureNote.Trim();
        }

        // Reasons are cut to 500 characters, so a 620-character reason keeps its first 500.
        return reason.Length <= 500 ? reason : reason[..500];
    }
}
