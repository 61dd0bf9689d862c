using System.Data;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.Primitives;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Sales;

public sealed record CardRefundGatewayResult(
    CardRefundGatewayStatus Status,
    string? Message,
    long CardLegAmountMinor = 0,
    string? DeviceReference = null)
{
    public bool IsDeclined => Status == CardRefundGatewayStatus.Declined;
    /// <summary>
    /// Only Declined, Unreachable and SkippedNoDevice expose their message as a warning.
    /// MissingBankReference and SkippedIntegrationDisabled never do.
    /// </summary>
    public string? Warning => Status is CardRefundGatewayStatus.Declined or CardRefundGatewayStatus.Unreachable
        or CardRefundGatewayStatus.SkippedNoDevice ? Message : null;

    /// <summary>
    /// This is a single shared instance. That is sound because the record exposes no setters.
    /// </summary>
    public static readonly CardRefundGatewayResult NoCardLeg =
        new(CardRefundGatewayStatus.NoCardLeg, null);
}

/// <summary>
/// Refunds an override-mode sale return's card leg through the persistent POS device when the anchoring
/// sale took card payments. Card-less returns are handled locally (no device round-trip); this gateway is
/// invoked only when the ORIGINAL sale had a card leg. Overall order:
/// <list type="number">
///   <item><description>Look up the original sale's payment legs and its terminal/receipt correlation.</description></item>
///   <item><description>Allocate the return's lines to those payments via the original sale's allocation rows
///   (falling back to a proportional share when no allocation exists, e.g. legacy sales).</description></item>
///   <item><description>For each per-payment total, look up the acquirer + bank reference, skipping any
///   without one (they cannot be reversed — staff must do those manually).</description></item>
///   <item><description>Send <see cref="FiscalCoordinator.RefundCardsAsync"/> with the terminal/receipt
///     correlation taken from the original SALE.</description></item>
/// </list>
/// </summary>
public sealed class CardRefundGateway
{
    private readonly IDbConnectionFactory _factory;
    private readonly FiscalCoordinator _fiscal;
    private readonly ILogger<CardRefundGateway> _log;

    public CardRefundGateway(IDbConnectionFactory factory, FiscalCoordinator fiscal, ILogger<CardRefundGateway> log)
    {
        _factory = factory;
        _fiscal = fiscal;
        _log = log;
    }

    /// <summary>
    /// Refunds the card leg of the return when the original sale took card payments. Quiet no-op when the
    /// return has no positive card allocation; otherwise maps
    /// <see cref="CardRefundOutcome"/> into the familiar gateway shape.
    /// </summary>
    /// <param name="lineRefundAmounts">Return line id → refunded amount (tax-inclusive) — from the outcome.</param>
    public async Task<CardRefundGatewayResult> RefundAsync(
        string tenantId, string branchId, string saleId,
        IReadOnlyDictionary<string, long> lineRefundAmounts, CancellationToken ct)
    {
        // No positive line leg → nothing to refund (a return that refunds 0 avoids a meaningless POS round).
        if (lineRefundAmounts.Count == 0 || lineRefundAmounts.Values.All(x => x <= 0))
            return CardRefundGatewayResult.NoCardLeg;

        // Step 1 — original sale's card legs, header correlation and payment legs.
        using var conn = _factory.Create();
        // Opening once keeps all the queries below on a single connection.
        conn.Open();
        var cardCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@SaleId AND method='CARD'",
            new { SaleId = saleId }, cancellationToken: ct));
        // This check runs before any other lookup, so a sale without card payments never reaches
        // the device.
        if (cardCount == 0) return CardRefundGatewayResult.NoCardLeg;

        var sale = await conn.QuerySingleOrDefaultAsync<SaleHeaderRow>(new CommandDefinition(
            "SELECT terminal_id AS TerminalId, document_no AS ReceiptNumber FROM sales " +
            "WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { SaleId = saleId, TenantId = tenantId, BranchId = branchId },
            cancellationToken: ct));
        // A sale not found under this tenant and branch is reported as having no card leg, not as
        // an error.
        if (sale is null) return CardRefundGatewayResult.NoCardLeg;

        // All legs are read, not only card ones, because the proportional fallback must spread the
        // refund over every tender. Shares that land on non-card legs are dropped later by the
        // method='CARD' filter. The created_at,id order keeps the weight order, and so the
        // remainder placement, the same between runs.
        var all = (await conn.QueryAsync<PaymentLeg>(new CommandDefinition(
            "SELECT id AS Id, amount AS Amount, change_given AS ChangeGiven FROM sale_payments " +
            "WHERE sale_id=@SaleId ORDER BY created_at,id",
            new { SaleId = saleId }, cancellationToken: ct))).ToArray();

        // Step 2 — allocate the return's lines onto those payments.
        var perPayment = await AllocateToPaymentsAsync(conn, null, all, lineRefundAmounts, ct);

        // Step 3 — per-payment acquirer + bank reference, skipping those without a ref (device can't reverse).
        var (cardRefunds, skippedAmount) = await BuildCardRefundsAsync(conn, perPayment, ct);
        if (cardRefunds.Count == 0)
        {
            // When every card share lacks a reference, the skipped sum is reported as the card leg
            // amount. Warning is null for this status, so the log below is not written for it.
            return skippedAmount > 0
                ? new CardRefundGatewayResult(CardRefundGatewayStatus.MissingBankReference,
                    "Kart iadesi cihazdan yapılamadı (banka referansı yok); elle iade edin.", skippedAmount)
                : CardRefundGatewayResult.NoCardLeg;
        }

        // Step 4 — send the refund through the persistent POS device.
        var outcome = await _fiscal.RefundCardsAsync(tenantId, branchId, sale.TerminalId, saleId,
            sale.ReceiptNumber, cardRefunds, ct);
        // The total covers the refunds sent plus any amounts skipped for a missing reference. When some
        // were skipped, a device success is reported as MissingBankReference with only the skipped amount,
        // which is what is left to refund by hand.
        var total = cardRefunds.Sum(r => r.Amount.Minor) + skippedAmount;
        var mapped = outcome.Status switch
        {
            CardRefundStatus.Refunded when skippedAmount > 0 => new CardRefundGatewayResult(
                CardRefundGatewayStatus.MissingBankReference,
                "Kart iadesinin bir kısmı cihazdan yapılamadı (banka referansı yok); kalanı elle iade edin.",
                skippedAmount, outcome.DeviceReference),
            CardRefundStatus.Refunded => new CardRefundGatewayResult(CardRefundGatewayStatus.Refunded,
                null, total, outcome.DeviceReference),
            CardRefundStatus.DeviceDeclined => new CardRefundGatewayResult(CardRefundGatewayStatus.Declined,
                outcome.UserMessage ?? "Kart iadesi cihazdan reddedildi.", total),
            CardRefundStatus.DeviceUnreachable => new CardRefundGatewayResult(CardRefundGatewayStatus.Unreachable,
                outcome.UserMessage ?? "Kart iadesi cihazdan yapılamadı; elle iade edin.", total),
            CardRefundStatus.SkippedIntegrationDisabled => new CardRefundGatewayResult(
                CardRefundGatewayStatus.SkippedIntegrationDisabled, null, total),
            CardRefundStatus.SkippedNoDevice => new CardRefundGatewayResult(
                CardRefundGatewayStatus.SkippedNoDevice,
                outcome.UserMessage ?? "Kart iadesi cihazdan yapılamadı (kasada mali cihaz tanımlı değil); elle iade edin.", total),
            _ => CardRefundGatewayResult.NoCardLeg,
        };
        if (mapped.Warning is not null)
            _log.LogWarning("Kart iadesi cihazdan yapılamadı, iade cihazsız kaydedilecek. saleId={SaleId} durum={Status}",
                saleId, mapped.Status);
        return mapped;
    }

    /// <summary>
    /// Allocates each return line's refund amount across the original sale's payments — preferring the
    /// persisted per-line allocation rows (<c>sale_payment_allocations</c>); a line without allocation rows
    /// (legacy sales) is split proportionally over the payments' net amounts (excluding the change that
    /// never reaches the register).
    /// </summary>
    public static async Task<Dictionary<string, long>> AllocateToPaymentsAsync(
        IDbConnection conn, IDbTransaction? tx, IReadOnlyList<PaymentLeg> payments,
        IReadOnlyDictionary<string, long> lineRefundAmounts, CancellationToken ct)
    {
        // Prefer the persisted per-line allocation rows: each (sale_line_id, sale_payment_id, amount_minor)
        // says exactly how much of a line was tendered in that payment. Because these rows are tied to the
        // lines, they stay exact under line discounts (unlike a proportional split, which would refund the
        // wrong amount on a discounted multi-line sale).
        var lineIds = lineRefundAmounts.Keys.ToArray();
        var allocRows = (await conn.QueryAsync<AllocationRow>(new CommandDefinition(
            "SELECT sale_payment_id AS SalePaymentId, sale_line_id AS SaleLineId, amount_minor AS AmountMinor " +
            "FROM sale_payment_allocations WHERE sale_line_id IN @LineIds",
            new { LineIds = lineIds }, tx, cancellationToken: ct))).ToArray();
        // A lookup returns an empty sequence for a key it lacks, so a line with no allocation rows
        // gets a zero-length array below and falls through to the proportional branch instead of
        // throwing.
        var allocByLine = allocRows.ToLookup(a => a.SaleLineId, StringComparer.Ordinal);

        // Proportional fallback weights: each payment's net tendered amount.
        var netPayments = payments
            .Select(p => (p.Id, Net: Math.Max(0, p.Amount - p.ChangeGiven)))
            .Where(x => x.Net > 0)
            .ToArray();

        var perPayment = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (lineId, amount) in lineRefundAmounts)
        {
            // Zero or negative line amounts contribute nothing to any payment.
            if (amount <= 0) continue;
            var lineAllocs = allocByLine[lineId].ToArray();
            if (lineAllocs.Length != 0)
            {
                // Honor the original line's allocation split: drop this line's refund across the payments that
                // tendered it, weighted by how much each one contributed (remainder-safe MoneyMath.Allocate).
                var shares = MoneyMath.Allocate(new MoneyMinor(amount), lineAllocs.Select(a => a.AmountMinor).ToList());
                for (var i = 0; i < lineAllocs.Length; i++)
                {
                    var pid = lineAllocs[i].SalePaymentId;
                    // Several lines can draw on the same payment, so shares are summed per payment
                    // id rather than overwritten.
                    perPayment[pid] = perPayment.GetValueOrDefault(pid) + shares[i].Minor;
                }
            }
            else if (netPayments.Length != 0)
            {
                // No allocation rows for this line → legacy sale → proportional share.
                var shares = MoneyMath.Allocate(new MoneyMinor(amount), netPayments.Select(x => x.Net).ToList());
                for (var i = 0; i < netPayments.Length; i++)
                {
                    var pid = netPayments[i].Id;
                    perPayment[pid] = perPayment.GetValueOrDefault(pid) + shares[i].Minor;
                }
            }
        }

        return perPayment;
    }

    /// <summary>
    /// Reads each per-payment's acquirer + bank reference and builds a <see cref="CardRefundDetail"/> list.
    /// Any payment without both fields is skipped (device can't reverse it) and its amount accumulated
    /// separately.
    /// </summary>
    private static async Task<(List<CardRefundDetail> CardRefunds, long SkippedAmount)> BuildCardRefundsAsync(
        IDbConnection conn, IReadOnlyDictionary<string, long> perPayment, CancellationToken ct)
    {
        // An empty map skips the reference query entirely.
        if (perPayment.Count == 0) return ([], 0);

        var refsRows = (await conn.QueryAsync<CardRefRow>(new CommandDefinition(
            "SELECT id AS Id, acquirer_id AS AcquirerId, bank_reference_no AS BankReferenceNo " +
            "FROM sale_payments WHERE id IN @Ids AND method='CARD'",
            new { Ids = perPayment.Keys.ToArray() }, cancellationToken: ct))).ToArray();

        var cardRefunds = new List<CardRefundDetail>();
        long skippedAmount = 0;
        // Only ids that are CARD payments come back from the query. Shares allocated to other
        // tenders are neither refunded nor counted in skippedAmount.
        foreach (var p in refsRows)
        {
            var amount = perPayment.GetValueOrDefault(p.Id);
            // Allocation can give a payment a zero share. Such payments send nothing and add
            // nothing to the skipped total.
            if (amount <= 0) continue;
            if (p.AcquirerId is null || string.IsNullOrWhiteSpace(p.BankReferenceNo))
                // No acquirer / reference → the device cannot reverse this payment; staff must refund
                // manually. Accumulate the amount and skip this leg.
                skippedAmount += amount;
            else
                cardRefunds.Add(new CardRefundDetail(
                    AcquirerId: (int)p.AcquirerId.Value,
                    BankReferenceNo: p.BankReferenceNo,
                    Amount: new MoneyMinor(amount)));
        }
        return (cardRefunds, skippedAmount);
    }

    private sealed record SaleHeaderRow(string TerminalId, string ReceiptNumber);
    private sealed record AllocationRow(string SalePaymentId, string SaleLineId, long AmountMinor);
    private sealed record CardRefRow(string Id, long? AcquirerId, string? BankReferenceNo);
}
