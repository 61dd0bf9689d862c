using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Labels.PreparationLabels;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Runs once a sale is final and queues its physical and display output. Each step has its own
/// failure handling, as noted below.
/// </summary>
public sealed class PostPaymentKitchenTrigger
{
    private readonly IDbConnectionFactory _factory;
    private readonly PreparationPrintingService _preparation;
    private readonly CallerDisplayService _callerDisplay;
    private readonly PreparationLabelService _preparationLabels;
    private readonly ILogger<PostPaymentKitchenTrigger> _log;
    private readonly PrintQueueService? _printQueue;
    private readonly SqlDialect? _dialect;

    /// <summary>
    /// The receipt step runs only when both the print queue and the dialect are supplied.
    /// </summary>
    public PostPaymentKitchenTrigger(
        IDbConnectionFactory factory,
        PreparationPrintingService preparation,
        CallerDisplayService callerDisplay,
        PreparationLabelService preparationLabels,
        ILogger<PostPaymentKitchenTrigger> log,
        PrintQueueService? printQueue = null,
        SqlDialect? dialect = null)
    {
        _printQueue = printQueue;
        _dialect = dialect;
        _factory = factory;
        _preparation = preparation;
        _callerDisplay = callerDisplay;
        _preparationLabels = preparationLabels;
        _log = log;
    }

    /// <summary>
    /// Satışın ödeme-kesinleşme KAPISINI DB'den doğrular; kapı açıksa ertelenen satış fişini,
    /// mutfak hazırlık fişlerini, hazırlık etiketlerini, KDS biletlerini ve çağrı ekranı işini
    /// kuyruğa alır. Satış mutfağa zaten gönderilmiş bir adisyondan geldiyse yalnızca
    /// hazırlık etiketleri kuyruğa alınır.
    /// </summary>
    /// <returns>Bu tetiklemede oluşturulan mutfak fişi işleri. Tetik yoksa boş liste.</returns>
    public async Task<IReadOnlyList<PrintJobSummary>> TriggerForSaleAsync(
        AuthenticatedScope scope,
        string saleId,
        KitchenTriggerReason reason,
        CancellationToken ct)
    {
        SaleGateRow? sale;
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // The sale is looked up within the caller's tenant and branch. A sale outside that
            // scope reads as not found.
            sale = await conn.QuerySingleOrDefaultAsync<SaleGateRow>(new CommandDefinition(
                                   """
                                   SELECT status AS "Status", fiscal_status AS "FiscalStatus"
                                     FROM sales
                                    WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId
                                   """,
                                   new { SaleId = saleId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        }
        catch (Exception ex) // DB hatası: bu tetiklemede hiçbir iş kuyruğa alınmaz.
        {
            // On a read failure nothing is queued, and the caller gets the same empty list as for
            // a closed gate.
            _log.LogError(ex, "Mutfak tetikleyicisi satış durumunu okuyamadı; fiş ERTELENDİ. saleId={SaleId}", saleId);
            return Array.Empty<PrintJobSummary>();
        }

        // A missing sale returns empty without logging; a closed gate is logged with its statuses.
        if (sale is null || !IsGateOpen(sale, reason))
        {
            if (sale is not null)
                _log.LogInformation("Mutfak tetiklenmedi (ödeme kesinleşmedi): saleId={SaleId} status={Status} fiscalStatus={FiscalStatus} reason={Reason}",
                    saleId, sale.Status, sale.FiscalStatus, reason);
            return Array.Empty<PrintJobSummary>();
        }

        // Kapı açık → yan etkiler (fişler fiziksel yazıcıya gidiyor) yalnızca şimdi.
        if (_printQueue != null && _dialect != null)
        {
            try
            {
                // A receipt failure is logged and swallowed, so kitchen output still goes ahead.
                await ReceiptAutoPrintPolicy.EnqueueDeferredSaleReceiptAsync(
                    _factory, _dialect, _printQueue, scope, saleId, ct);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Ertelenen satış fişi kuyruğa alınamadı; mutfak akışı sürüyor. saleId={SaleId}",
                    saleId);
            }
        }

        // Adisyondan gelen satışta satırlar ödemeden önce mutfağa gönderildi; mutfak fişi yeniden üretilmez.
        bool ticketedFromCheck = await IsRestaurantCheckAlreadyInKitchenAsync(scope, saleId, ct);

        if (ticketedFromCheck)
        {
            _log.LogInformation(
                "Mutfak tetiklenmedi (adisyon satışı; satırlar ödemeden önce mutfağa gönderildi): saleId={SaleId} reason={Reason}",
                saleId, reason);
            // Check sales still get preparation labels but no tickets, KDS or caller-display card.
            // An exception here reaches the caller.
            await _preparationLabels.EnqueueForSaleAsync(scope, saleId, ct);
            return Array.Empty<PrintJobSummary>();
        }

        // Bu tetiklemede oluşturulan hazırlık fişi işleri çağırana döner.
        System.Collections.Generic.IReadOnlyList<PrintJobSummary> preparationJobs =
            Array.Empty<PrintJobSummary>();
        try
        {
            // On failure preparationJobs stays empty, so the caller sees the same result as a sale
            // with no tickets.
            preparationJobs = await _preparation.EnqueueForSaleAsync(scope, saleId, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Preparation tickets could not be queued. saleId={SaleId}", saleId);
        }

        // This call is not wrapped, so an exception here stops the KDS and caller-display steps
        // and reaches the caller.
        await _preparationLabels.EnqueueForSaleAsync(scope, saleId, ct);

        try
        {
            await _preparation.EnqueueKdsTicketsForSaleAsync(scope, saleId, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "KDS tickets could not be queued. saleId={SaleId}", saleId);
        }

        // Çağrı ekranı: ödeme alınmış bu satış için kart oluşturulur.
        await _callerDisplay.EnqueueCreateForSaleAsync(scope, saleId, ct);

        return preparationJobs;
    }

    /// <summary>
    /// Ödeme-kesinleşme KAPISI: satış durumu 'Completed' VE mali durum
    /// 'FiscalCompleted' ya da 'NotRequired'.
    /// </summary>
    private const string GateCompleted = "Completed";
    private const string GateFiscalCompleted = "FiscalCompleted";
    private const string GateFiscalNotRequired = "NotRequired";

    /// <summary>
    /// The comparisons are ordinal and case-sensitive, so the stored values must match exactly. For
    /// example, Completed with NotRequired opens the gate, while Completed with any other fiscal
    /// status keeps it closed.
    /// </summary>
    private static bool IsGateOpen(SaleGateRow sale, KitchenTriggerReason reason)
        => sale.Status == GateCompleted
           && sale.FiscalStatus is GateFiscalCompleted or GateFiscalNotRequired;

    /// <summary>
    /// Satışın mutfağa zaten gönderilmiş bir restoran adisyonundan geldiğini DB'den çözer:
    /// kısmi adisyon satışıysa ya da bağlı adisyonun mutfağa gönderilmeyi bekleyen
    /// (iptal edilmemiş) satırı kalmadıysa.
    /// </summary>
    private async Task<bool> IsRestaurantCheckAlreadyInKitchenAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        CheckLinkRow link;
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // The SELECT has no FROM and only scalar subqueries, so it yields exactly one row,
            // which QuerySingleAsync requires.
            link = await conn.QuerySingleAsync<CheckLinkRow>(new CommandDefinition(
                """
                SELECT (SELECT COUNT(*) FROM restaurant_checks rc
                         WHERE rc.sale_id=@SaleId AND rc.tenant_id=@TenantId) AS "CheckCount",
                       (SELECT COUNT(*) FROM restaurant_check_lines l
                          JOIN restaurant_checks rc ON rc.id=l.check_id
                         WHERE rc.sale_id=@SaleId AND rc.tenant_id=@TenantId
                           AND NOT l.is_voided AND l.kitchen_status='Pending') AS "UnsentLines",
                       (SELECT COUNT(*) FROM restaurant_check_partial_sales ps
                         WHERE ps.sale_id=@SaleId AND ps.tenant_id=@TenantId) AS "PartialSale"
                """,
                new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
        }
        catch (Exception ex) // Veritabanı hatasında tetikleme sürer.
        {
            // On a read failure the sale is treated as not coming from a check, so full kitchen
            // output is queued.
            _log.LogError(ex, "Mutfak tetikleyicisi adisyon bağını okuyamadı; tetikleme sürüyor. saleId={SaleId}", saleId);
            return false;
        }

        // Kısmi adisyon satışı: satırlar adisyon üzerinden mutfağa gitti.
        if (link.PartialSale > 0)
            return true;

        // En az bir bağlı adisyon var VE mutfağa gönderilmeyi bekleyen satırı kalmadı.
        return link.CheckCount > 0 && link.UnsentLines == 0;
    }

    /// <summary>
    /// CheckCount &gt; 0 with UnsentLines == 0 means the sale came from a check; so does any
    /// PartialSale &gt; 0. For example, 2 checks with 0 unsent lines gives true, 2 checks with 1
    /// unsent line gives false, and 0 checks gives false.
    /// </summary>
    private sealed record CheckLinkRow
    {
        public long CheckCount { get; init; }
        public long UnsentLines { get; init; }
        public long PartialSale { get; init; }
    }

    private sealed record SaleGateRow
    {
        /// <summary>
        /// The empty defaults never match the gate constants, so a missing value keeps the gate
        /// closed.
        /// </summary>
        public string Status { get; init; } = string.Empty;
        public string FiscalStatus { get; init; } = string.Empty;
    }
}
