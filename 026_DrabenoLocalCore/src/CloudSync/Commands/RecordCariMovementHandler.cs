/*
 * Two command handlers turn office cari documents into ledger movements and reversals, each keyed
 * by a ULID document id. RecordCariMovement validates the payload in a fixed order and stops at
 * the first problem with a non-retryable INVALID_PAYLOAD. It then checks whether the document is
 * already voided, works out the direction, instrument type and movement time, calls
 * ManualHareketCoreAsync, and records the document as APPLIED only after that call succeeds.
 * ReverseCariMovement builds its text with the shared Describe helper, calls StornoCoreAsync and
 * maps the result code to an outcome. Both handlers pass ctx.Tx to every call, so the core call
 * and the document insert share one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>RecordCariMovement</c> — Ofisten gelen cari tahsilat, ödeme, fatura ya da borç/alacak kaydı
/// (aggregate id: belge id'si). Çekirdek <c>ManualHareketCoreAsync</c>; belge no varsa hareketin
/// açıklamasının başına yazılır.
/// <para>Tarih: iş gününden önceki bir belge tarihi, hareketi belge tarihinin 09:00'una işler;
/// aksi halde hareket şimdiki zamanla işlenir.</para>
/// </summary>
public sealed class RecordCariMovementHandler : ICommandHandler
{
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    /// <summary>
    /// Inclusive upper bound for amountMinor. An amount equal to it is accepted and one unit more
    /// is rejected.
    /// </summary>
    private const long MaxAmountMinor = 1_000_000_000_000L;

    private readonly SqlDialect _dialect;

    public RecordCariMovementHandler(SqlDialect dialect)
    {
        _dialect = dialect;
    }

    public string CommandType => "RecordCariMovement";

    public bool RequiresExpectedVersion => false;

    /// <summary>Fatura türlerinde kasa hesabı ve ödeme türü olmaz.</summary>
    internal const string KindFatura = "fatura";

    internal const string KindIadeFaturasi = "iade_faturasi";
    internal const string KindGiderFaturasi = "gider_faturasi";
    internal const string KindBorcKaydi = "borc_kaydi";
    internal const string KindAlacakKaydi = "alacak_kaydi";

    /// <summary>Tahsilatta nakit dışı kaynak sayılan ödeme türleri (<c>nonCashOrigin</c>).</summary>
    internal const string PaymentHavale = "HAVALE";

    internal const string PaymentCek = "CEK";

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var payload = ctx.Payload;

        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        var kind = CommandPayload.Str(payload, "kind");
        // All five non-payment kinds, including borc_kaydi and alacak_kaydi, count as invoices
        // here. They therefore share the invoice rules further down: no kasa account, no payment
        // type, and instrument type "manuel".
        var isInvoice = kind is KindFatura or KindIadeFaturasi or KindGiderFaturasi or KindBorcKaydi or KindAlacakKaydi;
        // A missing kind is null, which matches none of the patterns and so fails here.
        if (kind is not ("tahsilat" or "odeme" or KindFatura or KindIadeFaturasi or KindGiderFaturasi or KindBorcKaydi or KindAlacakKaydi))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "kind tahsilat, odeme, fatura, iade_faturasi, gider_faturasi, borc_kaydi ya da alacak_kaydi olmalı.", retryable: false);
        }

        var cariId = CommandPayload.Str(payload, "cariId");
        if (cariId is null || !Ulid.IsValid(cariId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Cari kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        // A missing amountMinor becomes 0, which the next check rejects, so the accepted range is
        // 1 to MaxAmountMinor.
        var amount = CommandPayload.Long(payload, "amountMinor") ?? 0;
        if (amount <= 0 || amount > MaxAmountMinor)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Tutar geçersiz.", retryable: false);
        }

        // The format is exact, so a missing docDate or a month or day written without a leading
        // zero fails the parse.
        if (!DateOnly.TryParseExact(
                CommandPayload.Str(payload, "docDate"),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var docDate))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "docDate yyyy-MM-dd olmalı.", retryable: false);
        }

        // Trimming and uppercasing mean " kart " becomes "KART". The NAKIT default also applies to
        // invoices and is still handed to the core call, because the invoice check below reads the
        // raw payload field instead.
        var paymentType = CommandPayload.Str(payload, "paymentType")?.Trim().ToUpperInvariant() ?? "NAKIT";

        // Havale/çek tahsilatı nakit dışı kaynak olarak kabul edilir; diğer tahsilatlar
        // NAKIT ya da KART olmalı.
        var nonCashOrigin = kind == "tahsilat" && paymentType is PaymentHavale or PaymentCek;
        // Only tahsilat has its payment type restricted here; for odeme any non-empty value passes
        // through to the core unchecked.
        if (kind == "tahsilat" && !nonCashOrigin && paymentType is not ("NAKIT" or "KART"))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Ödeme türü NAKIT, KART, HAVALE ya da CEK olmalı.", retryable: false);
        }

        var docNo = CommandPayload.Str(payload, "docNo");
        var description = CommandPayload.Str(payload, "description");
        var aciklama = Describe(docNo, description);

        // A blank or whitespace-only kasaHesapId is treated as absent; any other value is trimmed.
        var kasaHesapId = string.IsNullOrWhiteSpace(CommandPayload.Str(payload, "kasaHesapId"))
            ? null
            : CommandPayload.Str(payload, "kasaHesapId")!.Trim();
        if (isInvoice && kasaHesapId is not null)
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Faturada kasa hesabı olmaz.", retryable: false);
        }

        // This reads the raw field because paymentType above is never null after the NAKIT
        // default.
        if (isInvoice && !string.IsNullOrWhiteSpace(CommandPayload.Str(payload, "paymentType")))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Faturada ödeme türü olmaz.", retryable: false);
        }

        // İptal edilmiş bir belgeye yeni hareket açılmaz.
        var documentState = await OfficeDocuments.StateAsync(ctx.Connection, ctx.Tx, ctx.Scope.TenantId, documentId, ct);
        // A voided document returns Applied with Cached true and makes no core call. A record
        // command for a document that has already been reversed therefore creates no movement.
        if (documentState == "VOIDED")
        {
            return CommandOutcome.Applied(new { Id = documentId, Cached = true, Status = "VOIDED" });
        }

        var nowBusinessDay = await BusinessDay.ForBranchAsync(ctx.Connection, ctx.Tx, ctx.Scope.BranchId, ctx.Now, ct);
        var businessDayStr = nowBusinessDay;
        var docDateStr = docDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Ordinal comparison gives date order only because both strings use fixed-width
        // yyyy-MM-dd, so this relies on the business day having that form. docBackDated is true
        // only when the document date is strictly earlier; a same-day or later date keeps ctx.Now.
        var docBackDated = string.CompareOrdinal(docDateStr, businessDayStr) < 0;

        // A backdated movement is stamped 09:00 on docDate at offset zero, not in local time.
        var cariMovementNow = docBackDated
            ? new DateTimeOffset(docDate.ToDateTime(new TimeOnly(9, 0)), TimeSpan.Zero)
            : ctx.Now;

        // tahsilat, gider_faturasi and alacak_kaydi post as alacak. odeme, fatura, iade_faturasi
        // and borc_kaydi post as borc.
        var cariHareketType = kind is "tahsilat" or KindGiderFaturasi or KindAlacakKaydi
            ? "alacak"
            : "borc";

        // Faturalar çekirdeğe "manuel" türüyle gider; tahsilat/ödeme kendi türüyle.
        var instrType = isInvoice ? "manuel" : kind;
        // The document id goes to the core along with both the movement time and ctx.Now. When the
        // core reports Inserted as false, the outcome below carries Cached true.
        var coreResult = await CariEndpointRouteBuilderExtensions.ManualHareketCoreAsync(
            ctx.Connection,
            ctx.Tx,
            _dialect,
            ctx.Scope,
            documentId,
            cariId,
            cariHareketType,
            instrType,
            amount,
            aciklama,
            paymentType,
            kasaHesapId,
            cariMovementNow,
            null,
            ctx.Now,
            ct,
            nonCashOrigin);
        // The core's code and message are passed through unchanged, and no document row is written
        // on this path.
        if (!coreResult.Success)
        {
            return CommandOutcome.Failed(coreResult.Code, coreResult.Message, retryable: false);
        }

        // The APPLIED row is written only after a successful core call, on the same transaction,
        // so a rollback removes both.
        await OfficeDocuments.InsertAsync(
            ctx.Connection,
            ctx.Tx,
            ctx.Scope.TenantId,
            documentId,
            docNo,
            "APPLIED",
            null,
            ctx.Now,
            ct);
        return CommandOutcome.Applied(
            new
            {
                Id = documentId,
                documentId,
                cariId,
                bakiyeKurus = coreResult.BakiyeKurus,
                Cached = !coreResult.Inserted,
            });
    }

    /// <summary>Belge no varsa açıklamanın başına <c>Ofis belgesi &lt;no&gt;</c> gelir, ardından
    /// açıklama (<c> · </c> ile); ikisi de yoksa <c>Ofis belgesi</c>. En çok 500 karakter.</summary>
    internal static string Describe(string? docNo, string? description)
    {
        // Example: docNo "A1" with description " not " gives "Ofis belgesi A1 · not". An empty but
        // non-null docNo still adds the prefix, while a whitespace description is dropped.
        var text = string.Join(" · ", new[] { docNo is null ? null : "Ofis belgesi " + docNo, string.IsNullOrWhiteSpace(description) ? null : description.Trim() }.Where(x => x is not null));
        // Both parts missing leaves an empty join, which is replaced by the bare prefix.
        if (text.Length == 0)
        {
            text = "Ofis belgesi";
        }

        // The cut counts UTF-16 chars, so a 501-char text keeps its first 500.
        return text.Length > 500 ? text[..500] : text;
    }
}

/// <summary>
/// <c>ReverseCariMovement</c> — Ofisten cari belgesi iptali: belge kimliğiyle
/// <c>StornoCoreAsync</c> çağrılır. Zaten iptal edilmiş hareket (<c>ALREADY_STORNOED</c>)
/// başarı döner; hareket yoksa (<c>HAREKET_NOT_FOUND</c>) belge <c>VOIDED</c> işaretlenir ve
/// yine başarı döner.
/// </summary>
public sealed class ReverseCariMovementHandler : ICommandHandler
{
    public IReadOnlyList<string> RequiredModules { get; } = ["cari", "muhasebe_ebelge"];

    private readonly SqlDialect _dialect;

    public ReverseCariMovementHandler(SqlDialect dialect)
    {
        _dialect = dialect;
    }

    public string CommandType => "ReverseCariMovement";

    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var documentId = ctx.AggregateId("documentId");
        if (documentId is null || !Ulid.IsValid(documentId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "Belge kimliği geçerli bir ULID olmalı.", retryable: false);
        }

        var docNo = CommandPayload.Str(ctx.Payload, "docNo");
        var reason = CommandPayload.Str(ctx.Payload, "reason");
        // The document number gains an " iptali" suffix before going through Describe. For
        // example, docNo "A1" with reason "hata" gives "Ofis belgesi A1 iptali · hata".
        var aciklama = RecordCariMovementHandler.Describe(docNo is null ? null : docNo + " iptali", reason);

        // The storno core is looked up by the document id, the same id RecordCariMovementHandler
        // passed to the manual movement core.
        var core = await CariEndpointRouteBuilderExtensions.StornoCoreAsync(
            ctx.Connection,
            ctx.Tx,
            _dialect,
            ctx.Scope,
            documentId,
            aciklama,
            ctx.Now,
            ct,
            true);

        switch (core.Code)
        {
            case "OK":
                return CommandOutcome.Applied(new { Id = documentId, Voided = true, stornoId = core.StornoId, cariId = core.CariId, bakiyeKurus = core.BakiyeKurus });
            // A repeated reversal succeeds again and reports the existing storno, but without a
            // balance.
            case "ALREADY_STORNOED":
                return CommandOutcome.Applied(new { Id = documentId, Voided = true, AlreadyStornoed = true, stornoId = core.StornoId, cariId = core.CariId });
            // Marking the document VOIDED with the reason means a later RecordCariMovement for the
            // same document returns at its VOIDED check instead of creating a movement.
            case "HAREKET_NOT_FOUND":
                await OfficeDocuments.InsertAsync(
                    ctx.Connection,
                    ctx.Tx,
                    ctx.Scope.TenantId,
                    documentId,
                    docNo,
                    "VOIDED",
                    reason,
                    ctx.Now,
                    ct);
                return CommandOutcome.Applied(new { Id = documentId, Voided = false, Skipped = true, note = "NOTHING_TO_REVERSE" });
            // Any other code becomes a non-retryable failure carrying the core's code and message.
            default:
                return CommandOutcome.Failed(core.Code, core.Message, retryable: false);
        }
    }
}
