/*
 * Holds the parts of closing a restaurant check. The close endpoint runs its core under the shared
 * check-mutation runner with a settlement lease. The commit step runs the close transaction once
 * and hands out a CloseTxCommit only on success. Helpers decide whether the fiscal receipt is
 * skipped (an online no-fiscal close, or all legs outside the ÖKC) and whether a card leg came
 * from the ÖKC terminal, and they pick the user messages. When the receipt was surely not printed,
 * the sale is undone before the check is reopened.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Labels.PreparationLabels;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.TerminalModes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Adisyon kapanışının parçaları: uç, kapanış transaction'ı ve fişi kesilmeyen kapanışın geri alınması.
/// </summary>
public static partial class RestaurantOrderEndpoints
{
    /// <summary>Kapanış transaction'ı commit olduktan sonra dolan sonuç.</summary>
    private sealed class CloseTxCommit
    {
        /// <summary>
        /// Sale and the other fields are set by CloseCheckTxOnceAsync; CommitCheckCloseAsync hands
        /// this object out only when that call returned no problem.
        /// </summary>
        public SaleResult? Sale { get; set; }
        public bool HasCloudDevice { get; set; }
        public OnlineCheckLinkRow? OnlineLink { get; set; }
        public string? CariId { get; set; }
    }

    private sealed record ReversedReopen(bool TableDetached, long KeptExternalPaidMinor, bool ReturnedToTable);

    private sealed record PaymentForCancelRow(string id, string method, string status, string payment_kind,
        long applied_amount, string? partial_sale_id);

    private sealed record ReversalCheckRow(string? TableId, long GuestCount, long GrandTotal, string CheckType, string? ClosedAt);

    private sealed record CloseReversalResult(
        CloseReversalOutcome Outcome, bool TableDetached = false, long KeptExternalPaidMinor = 0,
        bool ReturnedToTable = false, string? FiscalReceiptNo = null);

    private static Task<IResult> CloseCheckAsync(string id, CloseRestaurantCheckRequest request, ClaimsPrincipal user,
        HttpContext http, IDbConnectionFactory factory, SqlDialect dialect, SalesService sales, PrintQueueService printQueue,
        FiscalCoordinator fiscal, TimeProvider clock, SaleLabelService saleLabels, PreparationLabelService prepLabels,
        ILogger<Program> log, CancellationToken ct)
    {
        // The same IrreversibleStep instance goes to both the runner and the core, so whatever one
        // records the other sees.
        var irreversible = new IrreversibleStep();
        return RunCheckMutationAsync(http, [id], () => CloseCheckCoreAsync(id, request, user, http, factory, dialect, sales,
                printQueue, fiscal, clock, saleLabels, prepLabels, log, ct, irreversible),
            ct, false, null, 20, irreversible, CheckLeaseKind.Settlement);
    }

    private static async Task<(IResult? Problem, CloseTxCommit? Commit)> CommitCheckCloseAsync(
        ClaimsPrincipal user, string id, IDbConnectionFactory factory, SqlDialect dialect, SalesService sales,
        DateTimeOffset now, bool waiterOrigin, bool handheldOwnDevice, FiscalInvoiceCustomer? invoiceCustomer,
        SaleEInvoicePlan? eInvoicePlan, CancellationToken ct)
    {
        var commit = new CloseTxCommit();
        var problem = await CloseCheckTxOnceAsync(id, user, waiterOrigin, handheldOwnDevice, factory, dialect, sales, now,
            commit, ct, invoiceCustomer, eInvoicePlan);
        // On a problem the commit is dropped, so callers never see a half-filled result.
        return (problem, problem is null ? commit : null);
    }

    // Online terminal, online platform adisyonunu çalışma şekli gereği mali fişsiz kapatır.
    private static async Task<bool> IsOnlinePcNoFiscalCloseAsync(HttpContext http, IDbConnectionFactory factory,
        AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        // Without a registered TerminalModeService, the check is never treated as a no-fiscal
        // close.
        var modes = http.RequestServices.GetService<TerminalModeService>();
        if (modes is null) return false;
        var mode = await modes.GetAsync(scope.TerminalId, ct);
        // Only an online-only terminal whose close mode is NoFiscal goes on to the database check;
        // any other mode returns false without opening a connection.
        if (!mode.IsOnlineOnly || mode.OnlineCloseMode != OnlineCloseModes.NoFiscal) return false;
        using var conn = factory.Create();
        conn.Open();
        // Returns true when at least one marketplace order of this tenant points at the check.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM online_marketplace_orders WHERE check_id=@CheckId AND tenant_id=@TenantId",
            new { CheckId = checkId, scope.TenantId }, cancellationToken: ct)) > 0;
    }

    /// <summary>
    /// Loads only posted payments of kind Payment that no partial sale has taken.
    /// externally_collected is read through the dialect's bool-to-int form.
    /// </summary>
    private static async Task<List<ClosePaymentRow>> LoadOpenClosePaymentsAsync(IDbConnection conn, SqlDialect dialect,
        string checkId, CancellationToken ct) =>
        (await conn.QueryAsync<ClosePaymentRow>(new CommandDefinition(
            "SELECT method, tendered_amount, change_amount, reference, customer_id, " + dialect.BoolAsInt("externally_collected") +
            " AS externally_collected, odenmez_kisi_id, credit_limit_approved_by_user_id, payment_method_kod FROM restaurant_check_payments " +
            "WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment' AND partial_sale_id IS NULL",
            new { CheckId = checkId }, cancellationToken: ct))).ToList();

    // e-Belge satışında ÖKC'nin kart terminalinden alınmış kart ödemesi var mı?
    private static async Task<bool> HasOkcCardLegAsync(IDbConnectionFactory factory, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var payments = await LoadOpenClosePaymentsAsync(conn, dialect, checkId, ct);
        // The sale codes loaded for the tenant decide which legs count as ÖKC card legs, and one
        // such leg is enough to return true.
        var filter = new OkcCardLegFilter { okcDisiKods = await OkcDisiPolicy.LoadSaleKodsAsync(conn, null, scope.TenantId, ct) };
        return payments.Any(filter.IsOkcCardLeg);
    }

    // Adisyonun tüm ödemeleri ÖKC dışı yöntemlerle alındıysa mali fiş kesilmez.
    private static async Task<bool> IsCheckFullyPaidOkcDisiAsync(IDbConnectionFactory factory,
        AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var payments = (await conn.QueryAsync<(string Method, string? Kod)>(new CommandDefinition(
            "SELECT method, payment_method_kod FROM restaurant_check_payments WHERE check_id=@CheckId AND status='Posted' " +
            "AND payment_kind='Payment' AND partial_sale_id IS NULL", new { CheckId = checkId }, cancellationToken: ct))).ToList();
        // A check with no payments returns false here, because All over an empty list would
        // otherwise report it as fully outside the ÖKC.
        if (payments.Count == 0) return false;
        var kods = await OkcDisiPolicy.LoadSaleKodsAsync(conn, null, scope.TenantId, ct);
        return payments.All(p => OkcDisiPolicy.IsOkcDisiLeg(kods, p.Method, p.Kod));
    }

    /// <summary>
    /// Paper-out takes priority over battery, and battery over the generic text. A battery error
    /// code or a BatteryLow condition picks the battery message; anything else gets the
    /// device-not-ready message.
    /// </summary>
    private static string DeviceNotReadyMessage(FiscalOutcome outcome) =>
        outcome.Condition == FiscalCondition.ExternalOutOfPaper ? PaperOutPendingMessage
        : FiscalSaleFlow.IsBatteryCode(outcome.ErrorCode) || outcome.Condition == FiscalCondition.BatteryLow ? BatteryOutPendingMessage
        : DeviceNotReadyPendingMessage;

    private static string ReversedCloseMessage(bool cancelledByUser, bool noPaperTotallyCanceled, bool tableDetached,
        long keptExternalPaidMinor, long uncollectedMinor, bool returnedToTable)
    {
        string head = cancelledByUser
            ? "İşlem cihazda iptal edildi; adisyon yeniden açıldı, tahsilat alınmadı."
            : noPaperTotallyCanceled
                ? "Yazarkasada kağıt bitti, fiş iptal edildi; adisyon yeniden açıldı, tahsilat alınmadı."
                : "Mali fiş kesilemedi; adisyon yeniden açıldı, tahsilat alınmadı.";
        // A detached table replaces the whole head, including the device reason, while a return to
        // the table is appended to it.
        if (tableDetached) head = TableOccupiedReversalMessage;
        else if (returnedToTable) head += " Adisyon masasına geri döndü.";
        // Amounts are in minor units and shown with two decimals: 1250 kept and 3750 uncollected
        // read as 12.50 TL and 37.50 TL.
        if (keptExternalPaidMinor > 0)
            head += $" Yazarkasa dışında çekilen {keptExternalPaidMinor / 100m:0.00} TL adisyonda ödenmiş kaldı; kalan {uncollectedMinor / 100m:0.00} TL.";
        return head;
    }

    /// <summary>
    /// Fişi kesilmediği kesin olan kapanışı geri alır: satış geri alınır, adisyon yeniden açılır.
    /// Cihaz açık belgeyi tamamladıysa satış geçerli kalır (ReceiptFinalized).
    /// </summary>
    private static async Task<CloseReversalResult> ReverseCancelledCloseAsync(IDbConnectionFactory factory,
        SqlDialect dialect, SalesService sales, FiscalCoordinator fiscal, CourierDispatchService? couriers, ILogger log,
        AuthenticatedScope scope, string checkId, string saleId, DateTimeOffset now, bool keepExternalCardLegs,
        string? settleDeclaredPaymentKey, CancellationToken ct)
    {
        // The sale is undone before anything is reopened, and reopening runs only when the undo
        // reports Undone.
        var (undo, receiptNo) = await UndoUnfiscalizedSaleAsync(sales, fiscal, log, scope, checkId, saleId, "Adisyon kapanışı", ct);
        // The device finished the receipt, so the sale stands and its receipt number is passed
        // back instead of reopening the check.
        if (undo == SaleUndoOutcome.ReceiptFinalized)
            return new CloseReversalResult(CloseReversalOutcome.ReceiptFinalized, FiscalReceiptNo: receiptNo);
        // Any other undo result leaves both the sale and the check as they are.
        if (undo != SaleUndoOutcome.Undone)
            return new CloseReversalResult(CloseReversalOutcome.NotReversed);
        // CloseReversal reopens the check, keeping external card legs when asked. It reports
        // whether the table was detached, how much externally paid amount stayed on the check, and
        // whether the check went back to its table.
        var reopen = await new CloseReversal
        {
            factory = factory, dialect = dialect, checkId = checkId, ct = ct, scope = scope, now = now,
            keepExternalCardLegs = keepExternalCardLegs, saleId = saleId,
            settleDeclaredPaymentKey = settleDeclaredPaymentKey, couriers = couriers, log = log,
        }.ReopenAsync();
        return new CloseReversalResult(CloseReversalOutcome.Reversed, reopen.TableDetached,
            reopen.KeptExternalPaidMinor, reopen.ReturnedToTable);
    }
}
