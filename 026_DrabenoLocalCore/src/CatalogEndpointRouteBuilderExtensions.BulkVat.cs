/*
 * Changes the VAT rate of many of a tenant's products in one request and reports either the
 * updated row versions or the reasons the change is refused. The handler validates the request,
 * reads the products and asks the fiscal coordinator whether active devices accept the rate, all
 * without a transaction. It then repeats the read and plan inside a serializable transaction and
 * refuses if any changing product sits on an open check or package order. Otherwise it updates
 * each row under a row_version check, writes an audit entry and a product event, and queues scale
 * jobs. Scale workers are signalled only after commit.
 */
using System.Data;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Scale.PriceLabel;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Admin;

namespace Drabeno.LocalCore;


public static partial class CatalogEndpointRouteBuilderExtensions
{
    private static async Task<IResult> ApplyBulkVatAsync(
        BulkProductVatRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        FiscalCoordinator fiscal,
        ScaleSyncEnqueuer scaleEnqueuer,
        ScaleSyncQueueSignal scaleSignal,
        CancellationToken ct)
    {
        // A non-null result is the HTTP error to return. Only on null are productIds (trimmed and
        // distinct) and vatRateBp meaningful.
        var validation = ValidateBulkVatRequest(request, out var productIds, out var vatRateBp);
        if (validation is not null)
        {
            return validation;
        }

        // The tenant, branch, terminal and user ids from this scope feed every query, the device
        // check, the audit rows and the scale jobs.
        var scope = AuthenticatedScope.From(user);
        List<BulkVatProductRow> products;
        // The probe connection is disposed before the transactional connection is created, so the
        // device round-trip never holds a transaction open.
        using (var probe = factory.Create())
        {
            probe.Open();
            products = await ReadBulkVatProductsAsync(probe, tx: null, dialect, scope.TenantId, productIds, ct);

            // A non-null plan is either 404, when some id was not found, or 409, when a
            // placeholder product would change. Products already at the target rate go into the
            // unchanged count, not into changing.
            var plan = PlanBulkVat(products, productIds.Length, vatRateBp, out var changing, out var unchangedCount);
            if (plan is not null)
            {
                return plan;
            }

            // If every product already has the target rate, no device check runs. The transaction
            // below then commits and reports zero updates.
            if (changing.Count > 0)
            {
                // The fiscal check is a network round-trip outside the transaction; rows can
                // change or appear meanwhile. The in-transaction re-check below is authoritative,
                // this one only rejects early and points the cashier at the device list.
                var (blockers, _) = await CheckBulkVatDevicesAsync(fiscal, scope, vatRateBp, apply: true, ct);
                if (blockers.Count > 0)
                {
                    return BulkVatBlocked(blockers);
                }
            }
        }

        // The timestamp is taken once, so every row, audit entry and event in an attempt share it,
        // and a retried attempt reuses the same value.
        var now = clock.GetUtcNow();
        // The lambda can run more than once, so it opens its own connection and re-reads
        // everything rather than reusing the probe's results.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var conn = factory.Create();
            conn.Open();
            using var tempInMemory = SqliteTempStoreInMemoryScope.Enter(conn);
            // Serializable isolation makes the product re-read, the open-document queries and the
            // updates act on one consistent view for the whole batch.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Re-read inside the transaction: some IDs may have disappeared, the
                // placeholder flag cannot change, and dangerous KDV states must be rejected
                // atomically with the UPDATE. row_version check still detects lost updates.
                var currentProducts = await ReadBulkVatProductsAsync(conn, tx, dialect, scope.TenantId, productIds, ct);
                // The plan is rebuilt from rows read inside the transaction, because products may
                // have been deleted or had their rate changed since the probe read.
                var retryPlan = PlanBulkVat(currentProducts, productIds.Length, vatRateBp, out var changingInTx, out var unchangedInTx);
                if (retryPlan is not null)
                {
                    return Rollback(tx, retryPlan);
                }

                // Nothing differs from the target rate now. The empty transaction is committed and
                // the response reports zero updated products, with the unchanged ones not listed.
                if (changingInTx.Count == 0)
                {
                    tx.Commit();
                    return Results.Ok(new BulkProductVatApplyResponse(0, Array.Empty<BulkProductVatUpdatedProduct>()));
                }

                // Only products whose rate actually changes are looked up in open documents. A
                // product already at the target rate never blocks the batch.
                var productNames = NamesById(changingInTx);
                var openDocuments = await FindOpenDocumentsForProductsAsync(conn, tx, scope.TenantId, productNames, ct);
                if (openDocuments.Count > 0)
                {
                    return Rollback(tx, BulkVatBlocked([OpenDocumentsBlocker(openDocuments)]));
                }

                // changingInTx is sorted by id in ordinal order, so concurrent batches update
                // overlapping rows in the same sequence.
                var updated = new List<BulkProductVatUpdatedProduct>(changingInTx.Count);
                var scaleJobIds = new List<string>();
                foreach (var product in changingInTx)
                {
                    // The WHERE clause matches only the row version read in this transaction and
                    // only rows not soft-deleted. A row edited or deleted meanwhile therefore
                    // affects zero rows.
                    var executed = await conn.ExecuteAsync(new CommandDefinition(
                        commandText: """
UPDATE products
   SET vat_rate_bp=@VatRateBp,
       updated_at=@Now,
       row_version=row_version + 1
 WHERE id=@Id
   AND tenant_id=@TenantId
   AND row_version=@RowVersion
   AND deleted_at IS NULL
""",
                        parameters: new
                        {
                            Id = product.Id,
                            TenantId = scope.TenantId,
                            RowVersion = product.RowVersion,
                            VatRateBp = vatRateBp,
                            Now = now
                        },
                        transaction: tx,
                        cancellationToken: ct));

                    // Any count other than one ends the whole batch through Rollback with a
                    // conflict, so no product in the selection receives the new rate.
                    if (executed != 1)
                    {
                        return Rollback(tx, Conflict(
                            "Ürünlerden biri bu sırada başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyip tekrar deneyin.",
                            "ROW_VERSION_CONFLICT"));
                    }

                    // The audit entry records the old and new rate alongside the unchanged tax
                    // mode and the row version before and after the increment.
                    await InsertAuditAsync(
                        conn,
                        tx,
                        dialect,
                        scope,
                        action: "product.vat.bulk",
                        entityType: "Product",
                        entityId: product.Id,
                        oldValue: new
                        {
                            product.VatRateBp,
                            product.TaxMode,
                            RowVersion = product.RowVersion
                        },
                        newValue: new
                        {
                            VatRateBp = vatRateBp,
                            product.TaxMode,
                            RowVersion = product.RowVersion + 1
                        },
                        now: now,
                        ct: ct);

                    // The event emitter's row version takes precedence when it returns one.
                    // Otherwise the version the UPDATE wrote is used: a row read at 7 is reported
                    // as 8.
                    var eventRowVersion = await EmitProductEventAsync(
                        conn,
                        tx,
                        dialect,
                        scope,
                        product.Id,
                        "ProductUpdated",
                        now,
                        ct);

                    var finalRowVersion = eventRowVersion ?? product.RowVersion + 1;
                    updated.Add(new BulkProductVatUpdatedProduct(product.Id, finalRowVersion));

                    // The job ids are collected inside the transaction and are only used for the
                    // signal after commit.
                    scaleJobIds.AddRange(await scaleEnqueuer.EnqueueProductUpdateAsync(
                        conn,
                        tx,
                        scope.TenantId,
                        scope.BranchId,
                        product.Id,
                        scope.UserId,
                        true,
                        ct));
                }

                // Commit comes before the signal, so workers woken by it can already see the
                // queued jobs.
                tx.Commit();
                await ScaleSyncHooks.SignalAsync(scaleSignal, scaleJobIds, ct);
                return Results.Ok(new BulkProductVatApplyResponse(updated.Count, updated));
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }

    private static IResult? ValidateBulkVatRequest(BulkProductVatRequest request, out string[] productIds, out int vatRateBp)
    {
        // The out parameters need a value on every path. On error paths these empty defaults are
        // returned and never used.
        productIds = [];
        vatRateBp = 0;

        if (request.ProductIds is null || request.ProductIds.Count == 0)
        {
            return Invalid(
                "En az bir ürün seçilmelidir.",
                "INVALID_PRODUCT_SELECTION");
        }

        // Guards the pathological case (seconds-long write transaction, huge SQLite IN lists);
        // a cashier realistically selects a few hundred rows at most.
        if (request.ProductIds.Count > 1000)
        {
            return Invalid(
                BulkVatTooManyMessage(request.ProductIds.Count, 1000),
                "BULK_VAT_TOO_MANY_PRODUCTS");
        }

        // A missing rate becomes -1 and goes through the same BulkVatRatesBp membership check as
        // any other value.
        int rate = request.VatRateBp ?? -1;
        if (!BulkVatRatesBp.Contains(rate))
        {
            return Invalid(
                "KDV oranı %0, %1, %10 veya %20 olmalıdır.",
                "INVALID_VAT_RATE");
        }

        // The ids are trimmed, blank or null entries are dropped, and duplicates are removed by
        // exact ordinal comparison.
        var ids = request.ProductIds
            .Select(id => id?.Trim())
            .Where(id => !string.IsNullOrEmpty(id))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // The length comparison catches blanks and duplicates in one check. For example, ["a", "
        // a", "b"] trims to a, a, b and dedupes to two ids, not three, so it is rejected. Every
        // surviving id must also pass IsPersistedId.
        if (ids.Length != request.ProductIds.Count || ids.Any(id => !IsPersistedId(id)))
        {
            return Invalid(
                "Ürün seçiminde geçersiz veya yinelenen kimlik var.",
                "INVALID_PRODUCT_SELECTION");
        }

        productIds = ids;
        vatRateBp = rate;
        return null;
    }

    private static IResult? PlanBulkVat(
        IReadOnlyList<BulkVatProductRow> products,
        int requestedCount,
        int vatRateBp,
        out List<BulkVatProductRow> changing,
        out int unchangedCount)
    {
        // The ordinal sort by id fixes the order in which rows are later updated.
        changing = products
            .Where(p => p.VatRateBp != vatRateBp)
            .OrderBy(p => p.Id, StringComparer.Ordinal)
            .ToList();
        // The unchanged count is computed before the not-found check and is also set when the plan
        // returns an error.
        unchangedCount = products.Count - changing.Count;

        // The requested ids are distinct, and the read filters by tenant and excludes deleted
        // rows, so any shortfall means a missing, deleted or foreign id. For example, 5 requested
        // and 4 found gives a 404.
        if (products.Count != requestedCount)
        {
            return Results.NotFound(new
            {
                message = "Seçilen ürünlerden biri bulunamadı.",
                code = "PRODUCT_NOT_FOUND"
            });
        }

        // Placeholder rows must never be mass-edited.
        if (changing.Any(p => p.IsPlaceholderValue != 0))
        {
            // Only placeholders that would change block the batch. A placeholder already at the
            // target rate counts as unchanged and passes.
            return Conflict(
                "Online ürün (eşlenmemiş) sistem ürünüdür; değiştirilemez ve silinemez.",
                "ONLINE_PLACEHOLDER_READONLY");
        }

        return null;
    }

    private static async Task<List<BulkVatProductRow>> ReadBulkVatProductsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string[] productIds,
        CancellationToken ct)
    {
        // The query runs with a null transaction for the probe and with the active one for the
        // re-read. Dapper expands the id array into the IN list, and BoolAsInt exposes the
        // placeholder flag as an integer for any dialect.
        return await conn.QueryListSafeAsync<BulkVatProductRow>(new CommandDefinition(
            commandText: $"""
SELECT p.id AS "Id",
       p.name AS "Name",
       p.vat_rate_bp AS "VatRateBp",
       p.tax_mode AS "TaxMode",
       p.row_version AS "RowVersion",
       {dialect.BoolAsInt("p.is_online_placeholder")} AS "IsPlaceholderValue"
  FROM products p
 WHERE p.tenant_id=@TenantId
   AND p.id IN @ProductIds
   AND p.deleted_at IS NULL
""",
            parameters: new
            {
                TenantId = tenantId,
                ProductIds = productIds
            },
            transaction: tx,
            cancellationToken: ct));
    }

    // A product may have its VAT changed only while no document holding it is still being sold:
    // open restaurant checks, closed checks whose sale is still a draft, and package orders that
    // are open or closed with a draft sale.
    private static async Task<List<BulkProductVatDocument>> FindOpenDocumentsForProductsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        IReadOnlyDictionary<string, string> productNamesById,
        CancellationToken ct)
    {
        // A product id with no known name is shown as the raw id.
        IEnumerable<string> ProductNames(IEnumerable<string> productIds)
        {
            return productIds.Select(id => productNamesById.TryGetValue(id, out var name) ? name : id);
        }

        // The keys are exactly the changing products passed in, so both queries search only those
        // ids.
        var ids = productNamesById.Keys.ToArray();

        // Voided check lines are excluded. The left joins keep checks that have no table or no
        // online order. PendingFiscal is 0 for an open check and 1 for a closed check whose sale
        // is still a draft.
        var checkRows = await conn.QueryAsync<BulkVatOpenCheckRow>(new CommandDefinition(
            commandText: """
SELECT DISTINCT c.id AS "DocumentId",
       c.check_no AS "CheckNo",
       t.name AS "TableName",
       c.customer_name_snapshot AS "CustomerName",
       o.provider_code AS "OnlineProvider",
       o.provider_display_order_id AS "OnlineDisplayId",
       o.provider_order_id AS "OnlineOrderId",
       l.product_id AS "ProductId",
       CASE WHEN c.lifecycle_status='Open' THEN 0 ELSE 1 END AS "PendingFiscal"
  FROM restaurant_checks c
  JOIN restaurant_check_lines l ON l.check_id = c.id AND l.is_voided = 0
  LEFT JOIN restaurant_tables t ON t.id = c.table_id
  LEFT JOIN online_marketplace_orders o ON o.check_id = c.id
 WHERE c.tenant_id=@TenantId
   AND (c.lifecycle_status='Open'
        OR (c.lifecycle_status='Closed'
            AND EXISTS (SELECT 1 FROM sales s WHERE s.id = c.sale_id AND s.status='Draft')))
   AND l.product_id IN @ProductIds
""",
            parameters: new
            {
                TenantId = tenantId,
                ProductIds = ids
            },
            transaction: tx,
            cancellationToken: ct));

        // A package order counts when it is open, or when it is ClosedCash or ClosedCard with a
        // draft sale. PendingFiscal uses the same 0/1 meaning as for checks.
        var packageRows = await conn.QueryAsync<BulkVatOpenPackageRow>(new CommandDefinition(
            commandText: """
SELECT DISTINCT o.id AS "DocumentId",
       o.customer_name_snapshot AS "CustomerName",
       o.note AS "Note",
       l.product_id AS "ProductId",
       CASE WHEN o.status='Open' THEN 0 ELSE 1 END AS "PendingFiscal"
  FROM retail_package_orders o
  JOIN retail_package_order_lines l ON l.package_order_id = o.id
 WHERE o.tenant_id=@TenantId
   AND (o.status='Open'
        OR (o.status IN ('ClosedCash', 'ClosedCard')
            AND EXISTS (SELECT 1 FROM sales s WHERE s.id = o.sale_id AND s.status='Draft')))
   AND l.product_id IN @ProductIds
""",
            parameters: new
            {
                TenantId = tenantId,
                ProductIds = ids
            },
            transaction: tx,
            cancellationToken: ct));

        var documents = new List<BulkProductVatDocument>();
        // Rows are grouped per document, so each document is reported once with all of its
        // matching products.
        foreach (var group in checkRows.GroupBy(r => r.DocumentId, StringComparer.Ordinal))
        {
            var first = group.First();
            // A check with any row carrying an online provider is reported as an online order
            // instead of a restaurant check.
            var online = group.FirstOrDefault(r => r.OnlineProvider is not null);
            var kind = online is null ? "restaurant_check" : "online_order";
            var label = PendingFiscalSuffix(CheckLabel(first, online), first.PendingFiscal);
            documents.Add(new BulkProductVatDocument(kind, first.DocumentId, label, [.. ProductNames(group.Select(r => r.ProductId))]));
        }

        foreach (var group in packageRows.GroupBy(r => r.DocumentId, StringComparer.Ordinal))
        {
            var first = group.First();
            var label = PendingFiscalSuffix(PackageLabel(first), first.PendingFiscal);
            documents.Add(new BulkProductVatDocument("package_order", first.DocumentId, label, [.. ProductNames(group.Select(r => r.ProductId))]));
        }

        // The result is ordered by kind, then by label in current-culture order, then by id, which
        // gives a stable list when labels repeat.
        return documents
            .OrderBy(d => d.Kind, StringComparer.Ordinal)
            .ThenBy(d => d.Label, StringComparer.CurrentCulture)
            .ThenBy(d => d.Id, StringComparer.Ordinal)
            .ToList();
    }

    private static Dictionary<string, string> NamesById(IEnumerable<BulkVatProductRow> products)
    {
        // The map is keyed by product id with ordinal comparison, which matches the comparison
        // used when grouping and sorting.
        return products.ToDictionary(p => p.Id, p => p.Name, StringComparer.Ordinal);
    }

    private static string PendingFiscalSuffix(string label, long pendingFiscal)
    {
        // A nonzero flag appends a fixed suffix marking the document as still waiting for its
        // fiscal receipt.
        return pendingFiscal != 0 ? label + " (mali fiş bekliyor)" : label;
    }

    /// <summary>
    /// The check number is always in the label. What precedes it is the online provider and display
    /// id (falling back to the provider order id), else the table name, else the customer name,
    /// else nothing.
    /// </summary>
    private static string CheckLabel(BulkVatOpenCheckRow row, BulkVatOpenCheckRow? online)
    {
        var checkLabel = $"Adisyon {row.CheckNo}";
        if (online is not null)
        {
            var display = string.IsNullOrWhiteSpace(online.OnlineDisplayId) ? online.OnlineOrderId : online.OnlineDisplayId;
            return $"{online.OnlineProvider} #{display} ({checkLabel})";
        }

        if (!string.IsNullOrWhiteSpace(row.TableName))
        {
            return $"{row.TableName} ({checkLabel})";
        }

        return !string.IsNullOrWhiteSpace(row.CustomerName)
            ? $"{row.CustomerName} ({checkLabel})"
            : checkLabel;
    }

    /// <summary>
    /// The label prefers the customer name, then the note, then the last six characters of the id.
    /// For example, "pkg000123456" becomes "#123456", and ids of six or fewer characters are used
    /// whole.
    /// </summary>
    private static string PackageLabel(BulkVatOpenPackageRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.CustomerName))
        {
            return $"Paket sipariş: {row.CustomerName}";
        }

        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            return $"Paket sipariş: {row.Note}";
        }

        var shortId = row.DocumentId.Length <= 6 ? row.DocumentId : row.DocumentId[^6..];
        return $"Paket sipariş #{shortId}";
    }

    /// <summary>
    /// One blocker carries every open document, and its message states their total count.
    /// </summary>
    private static BulkProductVatBlocker OpenDocumentsBlocker(IReadOnlyList<BulkProductVatDocument> documents)
    {
        return new BulkProductVatBlocker(
            Code: BulkVatOpenDocumentsCode,
            Message: $"KDV'si değişecek ürünler {documents.Count} açık belgede bulunuyor. " +
                     "Bu belgeleri kapatın ya da ürünleri belgeden çıkarın, sonra tekrar deneyin " +
                     "(açık belgedeki satır eski KDV ile kalır, mali fişte tutarsızlık olur).",
            Documents: documents);
    }

    /// <summary>
    /// Builds the message for a single product: at most five labels, followed by a count of the
    /// rest. For example, 8 documents give 5 labels and "3" more.
    /// </summary>
    internal static string ProductVatOpenDocumentsMessage(IReadOnlyList<BulkProductVatDocument> documents)
    {
        var sample = string.Join("; ", documents.Take(5).Select(d => d.Label));
        var more = documents.Count > 5 ? $" ve {documents.Count - 5} belge daha" : string.Empty;
        return "Ürünün KDV oranı değiştirilemez: ürün açık belgede (" + sample + more + "). " +
               "Belgeyi kapatın ya da ürünü belgeden çıkarın, sonra tekrar deneyin " +
               "(açık belgedeki satır eski KDV ile kalır, mali fişte tutarsızlık olur).";
    }

    private static async Task<(List<BulkProductVatBlocker> Blockers, List<BulkProductVatWarning> Warnings)> CheckBulkVatDevicesAsync(
        FiscalCoordinator fiscal,
        AuthenticatedScope scope,
        int vatRateBp,
        bool apply,
        CancellationToken ct)
    {
        var blockers = new List<BulkProductVatBlocker>();
        var warnings = new List<BulkProductVatWarning>();
        var otherTerminalDevices = new List<string>();
        var rate = FormatVatRate(vatRateBp);
        // Only the apply path waits for a busy device. A preview call passes zero.
        var busyWait = apply ? BulkVatApplyDeviceBusyWait : TimeSpan.Zero;
        var support = await fiscal.CheckVatRateOnActiveDevicesAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, vatRateBp, busyWait, ct);

        foreach (var device in support)
        {
            // An unsupported rate always blocks, and the message lists the rates the device does
            // define.
            if (device.Status == "unsupported")
            {
                var defined = string.Join(", ",
                    (device.DefinedRatesBp ?? []).Select(FormatVatRate));
                blockers.Add(new BulkProductVatBlocker(
                    Code: BulkVatNotOnDeviceCode,
                    Message: $"{rate} KDV oranı «{device.DeviceName}» mali cihazında tanımlı değil " +
                             $"(cihazda tanımlı: {defined}). Yazarkasada ilgili daireyi tanımlatın ya da başka bir oran seçin.",
                    Documents: Array.Empty<BulkProductVatDocument>()));
                continue;
            }

            // Statuses other than unsupported and unverified produce neither a blocker nor a
            // warning.
            if (device.Status != "unverified")
            {
                continue;
            }

            // Devices of other terminals are reported together in one warning.
            if (device.Reason == "other_terminal")
            {
                otherTerminalDevices.Add(device.DeviceName);
                continue;
            }

            // A busy device blocks only when applying. In a preview it falls through to a
            // per-device warning.
            if (apply && device.Reason == "busy")
            {
                blockers.Add(new BulkProductVatBlocker(
                    Code: BulkVatDeviceBusyCode,
                    Message: $"«{device.DeviceName}» mali cihazı şu an bir işlemde; KDV oranı cihazda doğrulanamadı. Birkaç saniye sonra tekrar deneyin.",
                    Documents: Array.Empty<BulkProductVatDocument>()));
                continue;
            }

            // Every other unverified reason becomes one warning per device, including the device's
            // detail text.
            warnings.Add(new BulkProductVatWarning(
                Code: BulkVatDeviceUnverifiedCode,
                Message: $"«{device.DeviceName}» mali cihazında {rate} KDV oranı doğrulanamadı ({device.Detail}). " +
                         "Hedef oranın cihazda tanımlı olduğundan emin olun."));
        }

        // Devices of other terminals produce at most one combined warning, with every name quoted.
        if (otherTerminalDevices.Count > 0)
        {
            var names = string.Join(", ", otherTerminalDevices.Select(n => $"«{n}»"));
            warnings.Add(new BulkProductVatWarning(
                Code: BulkVatDeviceUnverifiedCode,
                Message: $"{names} başka kasaya ya da şubeye bağlı; {rate} KDV oranı bu kasadan doğrulanmadı. " +
                         "Hedef oranın o kasaların mali cihazlarında tanımlı olduğundan emin olun."));
        }

        return (blockers, warnings);
    }

    private static string FormatVatRate(int basisPoints)
    {
        // The basis points are divided by 100 and formatted in tr-TR with up to two decimals. For
        // example, 1000 gives "%10", 150 gives "%1,5" and 0 gives "%0".
        return "%" + ((decimal)basisPoints / 100m).ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
    }

    private static IResult BulkVatBlocked(IReadOnlyList<BulkProductVatBlocker> blockers)
    {
        // Device and open-document blockers share this single 409 shape, so the caller sees one
        // code and the full list of reasons.
        return Results.Conflict(new BulkProductVatBlockedResponse(
            Message: "Seçilen ürünlerin KDV oranı şu an değiştirilemez.",
            Code: BulkVatBlockedCode,
            Blockers: blockers));
    }
}
