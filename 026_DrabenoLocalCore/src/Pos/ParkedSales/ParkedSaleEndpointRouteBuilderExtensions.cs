/*
 * Serves the POS "parked sale" HTTP endpoints and the per-branch sales settings they depend on. A
 * basket is saved under a client-supplied id with a generated short code, restored by id or code,
 * then closed, released back, cancelled, printed, or claimed into a restaurant check. Rows move
 * through the statuses Parked, Restored, Closed, Cancelled and Merged. Each status change is a
 * single conditional UPDATE that also bumps row_version, so when two terminals race, only one of
 * them changes the row. Every handler reloads rows through the same SELECT, and the branch's
 * shared flag decides which terminals may see a row.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Sales;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Printing;
using Microsoft.AspNetCore.Mvc;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Pos.ParkedSales;

public static class ParkedSaleEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options write
    /// lines_json in SaveAsync and read it back in PreviewLines, PrintAsync and ClaimForMergeAsync,
    /// so they must stay in step.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 512 * 1024 = 524,288 characters of payload_json. This counts string length, not bytes.
    /// </summary>
    public const int MaxPayloadChars = 512 * 1024;
    public const int MaxLines = 1000;
    private const int MaxNameLength = 200;
    /// <summary>
    /// Upper bound on insert attempts in SaveAsync. Each attempt that hits a unique violation draws
    /// a new code, and when all of them collide the request gets a 503.
    /// </summary>
    private const int MaxCodeAttempts = 8;
    /// <summary>
    /// Number of basket lines PreviewLines puts in each list summary. Longer baskets are cut to
    /// their first six lines.
    /// </summary>
    private const int PreviewLineCount = 6;

    /// <summary>
    /// Every parked-sale route requires the "sale.park" policy, and the id-based routes take the
    /// record id from the path.
    /// </summary>
    public static IEndpointRouteBuilder MapParkedSaleEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pos/parked-sales", ListAsync).RequireAuthorization("sale.park");
        app.MapPost("/pos/parked-sales", SaveAsync).RequireAuthorization("sale.park");
        app.MapPost("/pos/parked-sales/restore", RestoreAsync).RequireAuthorization("sale.park");
        app.MapPost("/pos/parked-sales/{id}/close", CloseAsync).RequireAuthorization("sale.park");
        app.MapPost("/pos/parked-sales/{id}/release", ReleaseAsync).RequireAuthorization("sale.park");
        app.MapPost("/pos/parked-sales/{id}/print", PrintAsync).RequireAuthorization("sale.park");
        app.MapDelete("/pos/parked-sales/{id}", CancelAsync).RequireAuthorization("sale.park");

        // Şube satış ayarları: bekletilen satışların ortak mı olduğu ve POS'taki kategori sekmeleri
        // düz mü ağaç mı gösterilsin.
        app.MapGet("/pos/branch-sales-settings", GetBranchSettingsAsync).RequireAuthorization("product.view");
        app.MapPut("/pos/branch-sales-settings", SaveBranchSettingsAsync).RequireAuthorization("product.manage");
        return app;
    }

    /// <summary>Şubenin satış ayarları okunur (yoksa varsayılan: paylaşım kapalı, düz kategori).</summary>
    internal static async Task<BranchSalesSettings> LoadBranchSettingsAsync(
        System.Data.IDbConnection conn, SqlDialect dialect, string tenantId, string branchId,
        CancellationToken ct, System.Data.IDbTransaction? tx = null)
    {
        // The dialect turns the boolean columns into integers so they map onto the long fields of
        // BranchSalesSettingsRow. The optional tx lets callers read inside their own transaction.
        var row = await conn.QuerySingleOrDefaultAsync<BranchSalesSettingsRow>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("parked_sales_shared")} AS ParkedSalesShared, category_mode AS CategoryMode,\r\n       {dialect.BoolAsInt("quantity_strip_enabled")} AS QuantityStripEnabled\r\n  FROM branch_sales_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { TenantId = tenantId, BranchId = branchId }, transaction: tx, cancellationToken: ct));
        // When the branch has no row, the defaults are: not shared, "flat" categories, quantity
        // strip on. The shared flag is true only for exactly 1, while the strip flag is true for
        // any nonzero value, and the stored category mode is passed through
        // BranchCategoryModes.Normalize.
        return row == null
            ? new BranchSalesSettings(false, "flat", true)
            : new BranchSalesSettings(
                row.ParkedSalesShared == 1,
                BranchCategoryModes.Normalize(row.CategoryMode),
                row.QuantityStripEnabled != 0);
    }

    /// <summary>
    /// Read-only counterpart of SaveBranchSettingsAsync. It returns the defaults when the branch
    /// has never saved settings.
    /// </summary>
    private static async Task<IResult> GetBranchSettingsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct));
    }

    /// <summary>
    /// Partial upsert: each request field left null keeps its current value. For example, a request
    /// with only ParkedSalesShared=true over existing (false, "tree", true) stores (true, "tree",
    /// true), and since the mode did not change, nothing is republished.
    /// </summary>
    private static async Task<IResult> SaveBranchSettingsAsync(
        SaveBranchSalesSettingsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Only a supplied mode is checked. A null mode falls back to the current one below.
        if (request.CategoryMode != null && !BranchCategoryModes.IsValid(request.CategoryMode))
        {
            return Invalid("Kategori görünümü geçersiz (flat ya da tree olmalı).", "INVALID_CATEGORY_MODE");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // The current settings are read inside the transaction, so the merge of old and new
            // values and the mode-change check both see the row this upsert replaces.
            var existing = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct, tx);
            var shared = request.ParkedSalesShared ?? existing.ParkedSalesShared;
            var categoryMode = request.CategoryMode ?? existing.CategoryMode;
            var quantityStrip = request.QuantityStripEnabled ?? existing.QuantityStripEnabled;
            // ON CONFLICT ... DO UPDATE with EXCLUDED works in both SQLite and PostgreSQL, so one
            // statement covers the first save and every later one.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO branch_sales_settings\r\n    (tenant_id, branch_id, parked_sales_shared, category_mode, quantity_strip_enabled, updated_at)\r\nVALUES (@TenantId, @BranchId, @Shared, @CategoryMode, @QuantityStrip, @Now)\r\nON CONFLICT (tenant_id, branch_id)\r\nDO UPDATE SET parked_sales_shared=EXCLUDED.parked_sales_shared, category_mode=EXCLUDED.category_mode,\r\n              quantity_strip_enabled=EXCLUDED.quantity_strip_enabled, updated_at=EXCLUDED.updated_at",
                new
                {
                    scope.TenantId, scope.BranchId,
                    Shared = shared ? 1 : 0,
                    CategoryMode = categoryMode,
                    QuantityStrip = quantityStrip ? 1 : 0,
                    Now = now
                }, tx, cancellationToken: ct));

            // Kategori görünümü değiştiyse şubenin ana verisi yeniden yayınlanır.
            if (!string.Equals(categoryMode, existing.CategoryMode, StringComparison.Ordinal))
            {
                // Runs inside the same transaction, so the settings change and the republished
                // master data commit or roll back together.
                await MasterDataEvents.RepublishBranchAsync(conn, tx, dialect,
                    scope.TenantId, scope.BranchId, scope.TerminalId, now, ct);
            }

            // The response echoes the merged values, not just the fields the request supplied.
            tx.Commit();
            return Results.Ok(new BranchSalesSettings(shared, categoryMode, quantityStrip));
        }
        catch
        {
            // Any failure, including a failed republish, undoes the upsert before the exception
            // propagates.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lists the open baskets (Parked or Restored) of the caller's branch, oldest parked first. The
    /// flag tells the client whether it is seeing other terminals' baskets too.
    /// </summary>
    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        // With @Shared=1 the terminal condition is switched off. Otherwise only rows parked on, or
        // currently restored on, this terminal come back, which is the same rule Visible applies
        // to a single row.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            SelectSql(dialect)
            + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.status IN ('Parked','Restored')\r\n   AND (@Shared=1 OR p.parked_terminal_id=@TerminalId OR p.restored_terminal_id=@TerminalId)\r\n ORDER BY p.parked_at",
            new
            {
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                Shared = settings.ParkedSalesShared ? 1 : 0
            },
            cancellationToken: ct));

        // Each summary is built relative to the calling terminal, so the same row can carry a
        // different "parked here" flag on different terminals.
        return Results.Ok(new
        {
            sharedAcrossTerminals = settings.ParkedSalesShared,
            sales = rows.Select(r => r.ToSummary(scope.TerminalId)).ToList()
        });
    }

    /// <summary>
    /// Creates a parked basket or, when the id already exists, overwrites it through
    /// UpdateExistingAsync. Because the client picks the id, a basket that was restored and parked
    /// again keeps its record.
    /// </summary>
    private static async Task<IResult> SaveAsync(
        SaveParkedSaleRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The id is supplied by the client. It must pass Ulid.IsValid before it is used as a key.
        if (!Ulid.IsValid(request.Id))
        {
            return Invalid("Bekletme kimliği geçersiz.", "INVALID_PARKED_SALE_ID");
        }

        // The pattern check rejects a null list as well as an empty one, so the later uses of
        // request.Lines never see null.
        if (request.Lines is not { Count: > 0 } || request.Lines.Count > MaxLines)
        {
            return Invalid($"Bekletilecek sepette 1-{MaxLines} satır olmalıdır.", "INVALID_PARKED_SALE_LINES");
        }

        // The payload is stored verbatim and only returned on restore. Here it is checked just for
        // presence and length.
        if (string.IsNullOrWhiteSpace(request.PayloadJson) || request.PayloadJson.Length > MaxPayloadChars)
        {
            return Invalid("Sepet içeriği boş ya da çok büyük.", "INVALID_PARKED_SALE_PAYLOAD");
        }

        if (request.PayloadVersion < 1)
        {
            return Invalid("Sepet sürümü geçersiz.", "INVALID_PARKED_SALE_PAYLOAD");
        }

        // A zero total is allowed, but every line needs a product name and a positive scaled
        // quantity.
        if (request.TotalMinor < 0
            || request.Lines.Any(l => string.IsNullOrWhiteSpace(l.ProductName) || l.QuantityScaled <= 0))
        {
            return Invalid("Sepet satırları geçersiz.", "INVALID_PARKED_SALE_LINES");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The normalized lines feed both the price check and lines_json, while LineCount still
        // comes from the request's line count.
        var lines = ParkedSalePriceGuard.NormalizeVariants(request.Lines);
        var linesJson = JsonSerializer.Serialize(lines, JsonOptions);
        // Customer and sale names go through Trim, so blank values become null and long ones are
        // cut to MaxNameLength before either the insert or the update path writes them.
        ParkedSaleEndpointRouteBuilderExtensions.SaveValues values = new(
            request.Id,
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            scope.UserId,
            Trim(request.CustomerId),
            Trim(request.CustomerName),
            Trim(request.SaleName),
            request.Lines.Count,
            request.TotalMinor,
            request.PayloadVersion,
            request.PayloadJson,
            linesJson,
            now,
            OrderNotes.Normalize(request.OrderNote));
        using var conn = factory.Create();
        conn.Open();

        // Users without "product.price.change" may only park baskets that ParkedSalePriceGuard
        // accepts. The 403 names only the first line it reports.
        if (!Auth.Permissions.Has(user, "product.price.change"))
        {
            var untrusted = await ParkedSalePriceGuard.UntrustedLinesAsync(conn, dialect, scope, lines, now, ct);
            if (untrusted.Count > 0)
            {
                return Results.Json(new
                {
                    message = $"'{untrusted[0].ProductName}' satırının fiyatı ürün kartındaki fiyattan farklı; fiyat değiştirme yetkiniz olmadan bu sepet bekletilemez.",
                    code = "PARKED_SALE_PRICE_CHANGE_FORBIDDEN"
                }, statusCode: 403);
            }
        }

        // Each pass re-reads by id first. So when an insert loses a race on the id itself, the
        // next pass finds the record and takes the update path instead of inserting again.
        for (var attempt = 0; attempt < MaxCodeAttempts; attempt++)
        {
            // The lookup is tenant-wide. An id that already exists in another branch still goes to
            // UpdateExistingAsync, which then refuses it.
            var existing = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", request.Id, ct);
            if (existing != null)
            {
                return await UpdateExistingAsync(conn, dialect, scope, existing, values, ct);
            }

            try
            {
                // A new row starts as Parked with row_version 1, and its created, updated and
                // parked times all equal now. A fresh code is generated on every attempt.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO parked_sales\r\n (id, tenant_id, branch_id, code, status, parked_terminal_id, parked_by_user_id, parked_at,\r\n  customer_id, customer_name, sale_name, line_count, total_minor, payload_version, payload_json, lines_json,\r\n  row_version, created_at, updated_at, order_note)\r\nVALUES\r\n (@Id, @TenantId, @BranchId, @Code, 'Parked', @TerminalId, @UserId, @Now,\r\n  @CustomerId, @CustomerName, @SaleName, @LineCount, @TotalMinor, @PayloadVersion, @PayloadJson, @LinesJson,\r\n  1, @Now, @Now, @OrderNote)",
                    new
                    {
                        values.Id,
                        values.TenantId,
                        values.BranchId,
                        Code = ParkedSaleCode.Generate(),
                        values.TerminalId,
                        values.UserId,
                        values.Now,
                        values.CustomerId,
                        values.CustomerName,
                        values.SaleName,
                        values.LineCount,
                        values.TotalMinor,
                        values.PayloadVersion,
                        values.PayloadJson,
                        values.LinesJson,
                        values.OrderNote
                    },
                    cancellationToken: ct));
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                // Kod ya da kimlik çakıştı; tekrar denenir, kayıt artık varsa güncelleme yolu izlenir.
                continue;
            }

            // The row is re-read through SelectSql so the response carries the joined terminal and
            // user names.
            var created = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", request.Id, ct);
            return Results.Ok(created!.ToSummary(scope.TerminalId));
        }

        // Reached only when every one of the MaxCodeAttempts inserts hit a unique violation and no
        // row with this id turned up.
        return Results.Json(new { code = "PARKED_SALE_CODE_EXHAUSTED", message = "Bekletme kodu üretilemedi, tekrar deneyin." }, statusCode: 503);
    }

    /// <summary>
    /// Overwrites an existing basket with optimistic concurrency on row_version. The record goes
    /// back to Parked on the calling terminal and its restore fields are cleared.
    /// </summary>
    private static async Task<IResult> UpdateExistingAsync(
        IDbConnection conn,
        SqlDialect dialect,
        AuthenticatedScope scope,
        Row existing,
        ParkedSaleEndpointRouteBuilderExtensions.SaveValues values,
        CancellationToken ct)
    {
        // Yalnız bu kasada bekletilmiş ya da bu kasada açılmış kayıt güncellenebilir.
        var sameTerminal = existing.BranchId == scope.BranchId &&
            ((existing.Status == "Restored" && existing.RestoredTerminalId == scope.TerminalId)
             || (existing.Status == "Parked" && existing.ParkedTerminalId == scope.TerminalId));
        // A row that is Closed, Cancelled or Merged never passes this check. The client is told to
        // save the basket under a new id.
        if (!sameTerminal)
        {
            return Results.Json(new
            {
                code = "PARKED_SALE_CONFLICT",
                message = "Bu bekletme kaydı artık bu kasada değil; sepet yeni bir bekletme olarak kaydedilmeli.",
                status = existing.Status
            }, statusCode: 409);
        }

        // The row_version condition makes this a compare-and-set. For example, with a loaded
        // version of 3 the update applies only if the row is still at 3, and it leaves the row at
        // 4.
        const string sql =
            "UPDATE parked_sales\r\n   SET status='Parked', parked_terminal_id=@TerminalId, parked_by_user_id=@UserId,\r\n       customer_id=@CustomerId, customer_name=@CustomerName, sale_name=@SaleName,\r\n       line_count=@LineCount, total_minor=@TotalMinor, payload_version=@PayloadVersion,\r\n       payload_json=@PayloadJson, lines_json=@LinesJson, order_note=@OrderNote,\r\n       restored_terminal_id=NULL, restored_by_user_id=NULL, restored_at=NULL,\r\n       row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND row_version=@RowVersion";

        // parked_at is not in the SET list, so the original parking time stays and list order is
        // unchanged after an update.
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            values.Id,
            values.TenantId,
            values.TerminalId,
            values.UserId,
            values.CustomerId,
            values.CustomerName,
            values.SaleName,
            values.LineCount,
            values.TotalMinor,
            values.PayloadVersion,
            values.PayloadJson,
            values.LinesJson,
            values.Now,
            existing.RowVersion,
            values.OrderNote
        }, cancellationToken: ct));

        // Zero rows means another request changed the row after it was loaded here.
        if (affected == 0)
        {
            return Results.Json(new { code = "PARKED_SALE_CONFLICT", message = "Bekletme kaydı başka bir kasada değişti; tekrar deneyin." }, statusCode: 409);
        }

        // The row is re-read so the response reflects the new version and the cleared restore
        // fields.
        var updated = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", existing.Id, ct);
        return Results.Ok(updated!.ToSummary(scope.TerminalId));
    }

    /// <summary>
    /// Opens a basket on the calling terminal. A request id takes precedence over a code, and the
    /// code is only used when ParkedSaleCode.TryParse accepts it and returns its normalized form.
    /// </summary>
    private static async Task<IResult> RestoreAsync(
        RestoreParkedSaleRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        string where;
        string key;
        // A whitespace-only id is treated as absent, so the request falls through to the code.
        if (!string.IsNullOrWhiteSpace(request.Id))
        {
            key = request.Id.Trim();
            where = "p.id=@Key";
        }
        else if (ParkedSaleCode.TryParse(request.Code, out var normalized))
        {
            key = normalized;
            where = "p.code=@Key";
        }
        else
        {
            return Invalid("Bekletme kodu geçersiz.", "INVALID_PARKED_SALE_CODE");
        }

        using var conn = factory.Create();
        conn.Open();
        var row = await LoadAsync(conn, dialect, scope.TenantId, where, key, ct);
        // Rows from another branch of the tenant are reported as not found rather than as a
        // conflict.
        if (row == null || row.BranchId != scope.BranchId)
        {
            return NotFound();
        }

        var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        // When sharing is off, a basket parked on another terminal gets a 409 that names that
        // terminal instead of a 404.
        if (!Visible(row, scope, settings.ParkedSalesShared))
        {
            return OtherTerminal(row);
        }

        // Only a Parked row is claimed here. Rows in any other status go straight to the switch
        // below.
        if (row.Status == "Parked")
        {
            // Atomik sahiplenme: eş zamanlı iki kasa aynı bekletmeyi alamasın.
            var now = clock.GetUtcNow();
            // The status='Parked' condition means that when two terminals restore at once, only
            // one update affects a row.
            var claimed = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE parked_sales\r\n   SET status='Restored', restored_terminal_id=@TerminalId, restored_by_user_id=@UserId, restored_at=@Now,\r\n       row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='Parked'",
                new { row.Id, scope.TenantId, scope.TerminalId, scope.UserId, Now = now },
                cancellationToken: ct));

            // The row is re-read after the claim whether or not the claim succeeded, so the switch
            // sees the status the winner left.
            var claimedRow = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", row.Id, ct);
            if (claimed == 1)
            {
                return Results.Ok(claimedRow!.ToRestored(scope.TerminalId, alreadyHere: false));
            }

            // The claim lost. For example, if T1 claimed first, T2 reloads Restored on T1 and
            // receives PARKED_SALE_IN_USE. If the winner was this same terminal, the first arm
            // answers alreadyHere.
            row = claimedRow!;
        }

        // Restoring a basket this terminal already holds succeeds with alreadyHere=true and is not
        // an error. Any status other than the named ones is reported as cancelled.
        return row.Status switch
        {
            "Restored" when row.RestoredTerminalId == scope.TerminalId => Results.Ok(
                row.ToRestored(scope.TerminalId, alreadyHere: true)),
            "Restored" => Results.Json(new
            {
                code = "PARKED_SALE_IN_USE",
                message = $"Bu satış şu an {row.RestoredTerminalName ?? "başka bir kasada"} açık.",
                restoredTerminalName = row.RestoredTerminalName,
                restoredAt = row.RestoredAtValue
            }, statusCode: 409),
            "Closed" => Results.Json(new { code = "PARKED_SALE_CLOSED", message = "Bu bekletilen satış zaten kapatıldı." }, statusCode: 409),
            "Merged" => MergedConflict(row),
            _ => Results.Json(new { code = "PARKED_SALE_CANCELLED", message = "Bu bekletilen satış silinmiş." }, statusCode: 409)
        };
    }

    /// <summary>
    /// Marks a restored basket as finished. Only the terminal currently holding it can close it,
    /// and any other case simply reports closed=false.
    /// </summary>
    private static async Task<IResult> CloseAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // There is no branch condition here. The tenant, the Restored status and the restored
        // terminal together select the row.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE parked_sales SET status='Closed', closed_at=@Now, row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='Restored' AND restored_terminal_id=@TerminalId",
            new { Id = id, scope.TenantId, scope.TerminalId, Now = clock.GetUtcNow() },
            cancellationToken: ct));

        // Closing a row that is not Restored, or is held elsewhere, is not an error. The flag
        // tells the caller whether this request closed it.
        return Results.Ok(new { closed = affected == 1 });
    }

    /// <summary>
    /// Returns a restored basket to Parked. Without Force only the holding terminal can do this;
    /// with Force any terminal that may see the row can.
    /// </summary>
    private static async Task<IResult> ReleaseAsync(
        string id,
        ReleaseParkedSaleRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The row is loaded to check its branch. The release itself re-checks status in SQL, so a
        // stale load cannot release a row that is no longer Restored.
        var row = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", id, ct);
        if (row == null || row.BranchId != scope.BranchId)
        {
            return NotFound();
        }

        // A null request body counts as a normal, non-forced release.
        var force = request?.Force == true;
        if (force)
        {
            var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
            if (!Visible(row, scope, settings.ParkedSalesShared))
            {
                return NotFound();
            }
        }

        // Zorla bırakmada kasa denetimi yapılmaz; aksi halde yalnız satışı açan kasa bırakabilir.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE parked_sales\r\n   SET status='Parked', restored_terminal_id=NULL, restored_by_user_id=NULL, restored_at=NULL,\r\n       row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='Restored' AND (@Force=1 OR restored_terminal_id=@TerminalId)",
            new { Id = id, scope.TenantId, scope.TerminalId, Force = force ? 1 : 0, Now = clock.GetUtcNow() },
            cancellationToken: ct));

        // released=false covers both a row that was not Restored and a non-forced release from a
        // terminal that does not hold it.
        return Results.Ok(new { released = affected == 1 });
    }

    /// <summary>
    /// Deletes a parked basket by marking it Cancelled. Only a row that is still Parked can be
    /// cancelled, and a repeated cancel still answers cancelled=true.
    /// </summary>
    private static async Task<IResult> CancelAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", id, ct);
        if (row == null || row.BranchId != scope.BranchId)
        {
            return NotFound();
        }

        // Invisible rows answer 404 here, unlike RestoreAsync, which answers with the
        // other-terminal conflict.
        var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        if (!Visible(row, scope, settings.ParkedSalesShared))
        {
            return NotFound();
        }

        // The status='Parked' condition means a basket that another terminal has just restored or
        // merged is not cancelled.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE parked_sales\r\n   SET status='Cancelled', cancelled_by_user_id=@UserId, cancelled_at=@Now, row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='Parked'",
            new { Id = id, scope.TenantId, scope.UserId, Now = clock.GetUtcNow() },
            cancellationToken: ct));

        if (affected == 1)
        {
            return Results.Ok(new { cancelled = true });
        }

        // The row is re-read to explain why nothing changed. Already Cancelled counts as success,
        // and the default arm covers Closed.
        var current = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", id, ct);
        return current!.Status switch
        {
            "Cancelled" => Results.Ok(new { cancelled = true }),
            "Restored" => Results.Json(new
            {
                code = "PARKED_SALE_IN_USE",
                message = $"Bu satış şu an {current.RestoredTerminalName ?? "başka bir kasada"} açık; silinemez.",
                restoredTerminalName = current.RestoredTerminalName
            }, statusCode: 409),
            "Merged" => MergedConflict(current),
            _ => Results.Json(new { code = "PARKED_SALE_CLOSED", message = "Bu bekletilen satış zaten kapatıldı." }, statusCode: 409)
        };
    }

    /// <summary>
    /// Prints a parked basket either as a sale label or as a receipt ticket, depending on the
    /// terminal's ParkedSaleTicketTarget.
    /// </summary>
    private static async Task<IResult> PrintAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        PrintQueueService queue,
        LabelPrintJobService labelJobs,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // The document setting is checked before the row is loaded. When printing of "BEKLET_FISI"
        // is disabled, the answer is 409 even for an unknown id.
        if (!await DocumentPrintSettings.IsEnabledAsync(
            conn, null, scope.TenantId, scope.BranchId, "BEKLET_FISI", ct))
        {
            return Results.Json(
                new
                {
                    ok = false,
                    code = "DOCUMENT_PRINT_DISABLED",
                    message = DocumentPrintCatalog.DisabledMessage("BEKLET_FISI")
                },
                statusCode: 409);
        }

        // Branch and visibility checks match CancelAsync, so an invisible basket cannot be printed
        // either.
        var row = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", id, ct);
        if (row == null || row.BranchId != scope.BranchId)
        {
            return NotFound();
        }

        var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        if (!Visible(row, scope, settings.ParkedSalesShared))
        {
            return NotFound();
        }

        var terminal = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(conn, scope, ct);
        // Here lines_json is read without the JsonException fallback used in PreviewLines and
        // ClaimForMergeAsync. A null result becomes an empty list.
        var lines = JsonSerializer.Deserialize<List<ParkedSaleLine>>(row.LinesJson, JsonOptions) ?? new List<ParkedSaleLine>();
        // The customer name wins over the sale name for both the label and the ticket.
        var displayName = row.CustomerName ?? row.SaleName;

        // Only the exact value "LABEL" selects the label printer. Any other value uses the receipt
        // queue below.
        if (terminal.ParkedSaleTicketTarget == "LABEL")
        {
            // The resolver yields a printer pair or nothing, and the pair is turned into a print
            // target. Either step coming back empty ends in PARKED_LABEL_NO_PRINTER with status
            // 200 and ok=false.
            var printer = await SaleLabelPrinterResolver.ResolveAsync(
                conn, scope.TenantId, scope.BranchId, terminal.SaleLabelPrinterId, terminal.SaleLabelPrinterKind, ct);
            var target = printer is { } resolved
                ? await labelJobs.LoadAdHocTargetAsync(conn, resolved.Item1, resolved.Item2, ct)
                : null;
            if (target == null)
            {
                return Results.Ok(new { ok = false, code = "PARKED_LABEL_NO_PRINTER", message = "Satış etiketi yazıcısı bulunamadı." });
            }

            var content = new ParkedSaleLabelContent(
                row.Code, displayName, lines.Count, row.TotalMinor,
                ReceiptDisplayTime.ToLocal(row.ParkedAtValue), row.ParkedTerminalName,
                terminal.SaleLabelOffsetXMm, terminal.SaleLabelOffsetYMm);
            var template = await ParkedSaleLabelTemplate.LoadDefaultAsync(
                conn, scope.TenantId, scope.BranchId, ct);
            // A branch template, when one exists, replaces the built-in layout. Both are rendered
            // for the target's DPI and raw command mode.
            var printJob = template is null
                ? ParkedSaleLabelLayout.Build(content, target.Dpi, target.RawCommandMode)
                : ParkedSaleLabelTemplate.Build(
                    template, content, target.Dpi, target.RawCommandMode);
            var result = await labelJobs.PrintAdHocAsync(printJob, target, ct);
            // Print failures return 409 with the printer's message, or with a generic one when the
            // printer gives none.
            return result.Success
                ? Results.Ok(new { ok = true })
                : Results.Json(new { ok = false, code = "PARKED_LABEL_PRINT_FAILED", message = result.ErrorMessage ?? "Etiket yazıcıya gönderilemedi." }, statusCode: 409);
        }

        // Each ticket item id is the row id plus the line index, for example "<id>-0", "<id>-1". A
        // missing product id becomes an empty string, and no modifiers are passed.
        var items = lines
            .Select((line, index) => new PreparationTicketItem(
                $"{row.Id}-{index}",
                line.ProductId ?? string.Empty,
                line.ProductName,
                line.VariantName,
                new QuantityScaled(line.QuantityScaled),
                line.Unit,
                line.Note,
                Array.Empty<string>(),
                line.UnitPriceMinor,
                line.LineTotalMinor))
            .ToList();

        // The code, total, parking time and order note are passed along so the ticket can show
        // them.
        var printResult = await queue.PrintParkedSaleTicketAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, row.Id, displayName, row.ParkedByName, items, ct,
            row.Code,
            row.TotalMinor,
            row.ParkedAtValue,
            row.OrderNote);

        // null means the queue found no receipt printer, which is reported with status 200 and
        // ok=false. Any other failure returns the error's code and user message with 409.
        return printResult switch
        {
            null => Results.Ok(new { ok = false, code = "PARKED_TICKET_NO_PRINTER", message = "Fiş yazıcısı yapılandırılmamış." }),
            { IsSuccess: true } => Results.Ok(new { ok = true }),
            var failed => Results.Json(new { ok = false, code = failed.Error.Code, message = failed.Error.UserMessage }, statusCode: 409)
        };
    }

    /// <summary>
    /// Builds the 409 for a basket already merged into a check. The message names the table when
    /// the check has one, otherwise the check number, otherwise neither.
    /// </summary>
    private static IResult MergedConflict(Row row)
    {
        var table = row.MergedTableName;
        var checkNo = row.MergedCheckNo;
        var message = table != null
            ? $"Bu bekletilen satış {table} adisyonuna eklendi."
            : checkNo != null
                ? $"Bu bekletilen satış {checkNo} numaralı adisyona eklendi."
                : "Bu bekletilen satış bir adisyona eklendi.";
        return Results.Json(new
        {
            code = "PARKED_SALE_MERGED",
            message,
            mergedCheckId = row.MergedCheckId,
            mergedTableName = table
        }, statusCode: 409);
    }

    /// <summary>
    /// Claims a Parked basket for a restaurant check inside the caller's transaction. Exactly one
    /// half of the returned pair is set: a MergeClaim with the decoded lines, or the error response
    /// to send back.
    /// </summary>
    internal static async Task<(MergeClaim? Claim, IResult? Error)> ClaimForMergeAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string? id, string? code, string checkId, DateTimeOffset now, CancellationToken ct)
    {
        string where;
        string key;
        // The id-or-code lookup mirrors RestoreAsync: a non-blank id wins, otherwise the code must
        // parse.
        if (!string.IsNullOrWhiteSpace(id))
        {
            key = id.Trim();
            where = "p.id=@Key";
        }
        else if (ParkedSaleCode.TryParse(code, out var normalized))
        {
            key = normalized;
            where = "p.code=@Key";
        }
        else
        {
            return (null, Invalid("Bekletme kodu geçersiz.", "INVALID_PARKED_SALE_CODE"));
        }

        var row = await LoadAsync(conn, dialect, scope.TenantId, where, key, ct, tx);
        if (row == null || row.BranchId != scope.BranchId)
        {
            return (null, NotFound());
        }

        var settings = await LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct, tx);
        if (!Visible(row, scope, settings.ParkedSalesShared))
        {
            return (null, OtherTerminal(row));
        }

        // A non-Parked row is rejected before any write. MergeStatusConflict then tells "already
        // in this check" apart from the other states.
        if (row.Status != "Parked")
        {
            return (null, MergeStatusConflict(row, checkId));
        }

        // Unreadable lines_json is handled like an empty basket, so the merge is refused with a
        // 400 instead of an exception escaping the caller's transaction.
        List<ParkedSaleLine> lines;
        try
        {
            lines = JsonSerializer.Deserialize<List<ParkedSaleLine>>(row.LinesJson, JsonOptions) ?? new List<ParkedSaleLine>();
        }
        catch (JsonException)
        {
            lines = new List<ParkedSaleLine>();
        }

        if (lines.Count == 0)
        {
            return (null, Invalid("Bekletme içeriği okunamadı.", "INVALID_PARKED_SALE_LINES"));
        }

        // Atomik sahiplenme: hiçbir satır güncellenmediyse kayıt başka biri tarafından alınmıştır.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE parked_sales\r\n   SET status='Merged', merged_check_id=@CheckId, merged_by_user_id=@UserId, merged_at=@Now,\r\n       row_version=row_version+1, updated_at=@Now\r\n WHERE id=@Id AND tenant_id=@TenantId AND status='Parked'",
            new { row.Id, scope.TenantId, CheckId = checkId, scope.UserId, Now = now },
            cancellationToken: ct, transaction: tx));

        // Zero rows means the status changed after the load. The row is re-read within the same
        // transaction so the conflict reflects its current state.
        if (affected == 0)
        {
            var current = await LoadAsync(conn, dialect, scope.TenantId, "p.id=@Key", row.Id, ct, tx);
            return (null, MergeStatusConflict(current!, checkId));
        }

        // The label is the customer name or the sale name, and the lines are the ones decoded
        // before the claim.
        return (new MergeClaim(row.Id, row.Code, row.CustomerName ?? row.SaleName, row.ParkedByUserId, row.TotalMinor, lines, row.OrderNote), null);
    }

    /// <summary>
    /// Adisyonda artık iptal edilmemiş satırı kalmayan birleştirilmiş bekletilen satışlar yeniden `Parked`
    /// durumuna alınır; yalnız `Merged` kayıtlara dokunulur.
    /// </summary>
    internal static async Task ReleaseMergedWithoutLinesAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        IReadOnlyCollection<string> parkedSaleIds, DateTimeOffset now, CancellationToken ct)
    {
        // With no ids there is nothing to release, so the statement is not sent.
        if (parkedSaleIds.Count == 0)
        {
            return;
        }

        // Dapper expands IN @Ids into one parameter per id, after duplicates are removed. A merged
        // row returns to Parked only when none of its check lines is left unvoided, and rows in
        // any other status are untouched.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE parked_sales\r\n   SET status='Parked', merged_check_id=NULL, merged_by_user_id=NULL, merged_at=NULL,\r\n       row_version=row_version+1, updated_at=@Now\r\n WHERE tenant_id=@TenantId AND id IN @Ids AND status='Merged'\r\n   AND NOT EXISTS (SELECT 1 FROM restaurant_check_lines l\r\n                    WHERE l.source_parked_sale_id=parked_sales.id AND NOT l.is_voided)",
            new { scope.TenantId, Ids = parkedSaleIds.Distinct(StringComparer.Ordinal).ToArray(), Now = now },
            cancellationToken: ct, transaction: tx));
    }

    /// <summary>
    /// Maps a non-Parked row found during a merge to a 409. A row already merged into this same
    /// check gets its own code, so a repeated merge can be told apart from a merge into another
    /// check.
    /// </summary>
    private static IResult MergeStatusConflict(Row row, string checkId)
    {
        return row.Status switch
        {
            "Merged" when row.MergedCheckId == checkId => Results.Json(new
            {
                code = "PARKED_SALE_ALREADY_IN_CHECK",
                message = "Bu bekletilen satış zaten bu adisyonda."
            }, statusCode: 409),
            "Merged" => MergedConflict(row),
            "Restored" => Results.Json(new
            {
                code = "PARKED_SALE_IN_USE",
                message = $"Bu satış şu an {row.RestoredTerminalName ?? "başka bir kasada"} açık.",
                restoredTerminalName = row.RestoredTerminalName
            }, statusCode: 409),
            "Closed" => Results.Json(new { code = "PARKED_SALE_CLOSED", message = "Bu bekletilen satış zaten kapatıldı." }, statusCode: 409),
            _ => Results.Json(new { code = "PARKED_SALE_CANCELLED", message = "Bu bekletilen satış silinmiş." }, statusCode: 409)
        };
    }

    /// <summary>
    /// Used when visibility is denied: the row exists, but sharing is off and it belongs to another
    /// terminal.
    /// </summary>
    private static IResult OtherTerminal(Row row) => Results.Json(new
    {
        code = "PARKED_SALE_OTHER_TERMINAL",
        message = $"Bu satış {row.ParkedTerminalName ?? "başka bir kasada"} bekletildi. Bekletilen satışların tüm kasalarda gösterilmesi kapalı.",
        parkedTerminalName = row.ParkedTerminalName
    }, statusCode: 409);

    /// <summary>
    /// For example, with sharing off, a basket parked on T1 and restored on T2 is visible to T1 and
    /// T2 but not to T3. With sharing on, every terminal of the branch sees it.
    /// </summary>
    private static bool Visible(Row row, AuthenticatedScope scope, bool shared) =>
        row.BranchId == scope.BranchId
        && (shared
            || row.ParkedTerminalId == scope.TerminalId
            || row.RestoredTerminalId == scope.TerminalId);

    /// <summary>
    /// Every row read in this class goes through this SELECT. The LEFT JOINs keep the row even when
    /// the terminal, user, check or table is missing, leaving the names null. Timestamps come back
    /// as text and are parsed by Row.ParseUtc.
    /// </summary>
    private static string SelectSql(SqlDialect dialect) =>
        $"SELECT p.id AS \"Id\", p.branch_id AS \"BranchId\", p.code AS \"Code\", p.status AS \"Status\",\r\n" +
        $"       p.parked_terminal_id AS \"ParkedTerminalId\", pt.name AS \"ParkedTerminalName\", u.full_name AS \"ParkedByName\",\r\n" +
        $"       {dialect.TimestampAsText("p.parked_at")} AS \"ParkedAt\", p.customer_id AS \"CustomerId\",\r\n" +
        $"       p.customer_name AS \"CustomerName\", p.sale_name AS \"SaleName\", p.line_count AS \"LineCount\",\r\n" +
        $"       p.total_minor AS \"TotalMinor\", p.payload_version AS \"PayloadVersion\", p.payload_json AS \"PayloadJson\",\r\n" +
        $"       p.lines_json AS \"LinesJson\", p.restored_terminal_id AS \"RestoredTerminalId\", rt.name AS \"RestoredTerminalName\",\r\n" +
        $"       {dialect.TimestampAsText("p.restored_at")} AS \"RestoredAt\", p.row_version AS \"RowVersion\",\r\n" +
        $"       p.parked_by_user_id AS \"ParkedByUserId\", p.merged_check_id AS \"MergedCheckId\",\r\n" +
        $"       mt.name AS \"MergedTableName\", mc.check_no AS \"MergedCheckNo\", p.order_note AS \"OrderNote\"\r\n" +
        $"  FROM parked_sales p\r\n" +
        $"  LEFT JOIN terminals pt ON pt.id=p.parked_terminal_id\r\n" +
        $"  LEFT JOIN terminals rt ON rt.id=p.restored_terminal_id\r\n" +
        $"  LEFT JOIN users u ON u.id=p.parked_by_user_id\r\n" +
        $"  LEFT JOIN restaurant_checks mc ON mc.id=p.merged_check_id\r\n" +
        $"  LEFT JOIN restaurant_tables mt ON mt.id=mc.table_id\r\n";

    private static async Task<Row?> LoadAsync(
        IDbConnection conn,
        SqlDialect dialect,
        string tenantId,
        string where,
        string key,
        CancellationToken ct,
        IDbTransaction? tx = null)
    {
        // The tenant filter is always added. Callers check the branch themselves after loading.
        return await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectSql(dialect) + " WHERE p.tenant_id=@TenantId AND " + where,
            new { TenantId = tenantId, Key = key },
            cancellationToken: ct,
            transaction: tx));
    }

    /// <summary>
    /// Cleans an optional name. For example, "  Ayşe  " becomes "Ayşe", null or whitespace-only
    /// becomes null, and a 250-character name keeps its first 200 characters.
    /// </summary>
    private static string? Trim(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // The cut is by UTF-16 length, the same unit as MaxNameLength.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength];
    }

    private static IResult Invalid(string message, string code) => Results.BadRequest(new { message, code });

    private static IResult NotFound() => Results.Json(new { code = "PARKED_SALE_NOT_FOUND", message = "Bekletilen satış bulunamadı." }, statusCode: 404);

    // SQLite (UNIQUE, kod 19) ve PostgreSQL (unique_violation, 23505).
    private static bool IsUniqueViolation(Exception exception) =>
        exception is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 }
        || exception is Npgsql.PostgresException { SqlState: "23505" };

    /// <summary>
    /// The same record is the response of both settings endpoints and the value
    /// LoadBranchSettingsAsync returns. Its defaults match the no-row case.
    /// </summary>
    public sealed record BranchSalesSettings(
        bool ParkedSalesShared,
        string CategoryMode = "flat",
        bool QuantityStripEnabled = true);

    /// <summary>
    /// The integer columns produced by BoolAsInt are mapped as long before being turned into
    /// booleans.
    /// </summary>
    private sealed record BranchSalesSettingsRow(long ParkedSalesShared, string CategoryMode, long QuantityStripEnabled);

    /// <summary>Birleştirme için sahiplenilen bekletilen satışın değerleri.</summary>
    internal sealed record MergeClaim(
        string Id, string Code, string Label, string ParkedByUserId, long TotalMinor,
        IReadOnlyList<ParkedSaleLine> Lines, string? OrderNote = null);

    /// <summary>
    /// Holds the request values after validation and trimming, so the insert and update paths write
    /// identical data.
    /// </summary>
    private sealed record SaveValues(
        string Id,
        string TenantId,
        string BranchId,
        string TerminalId,
        string UserId,
        string? CustomerId,
        string? CustomerName,
        string? SaleName,
        int LineCount,
        long TotalMinor,
        int PayloadVersion,
        string PayloadJson,
        string LinesJson,
        DateTimeOffset Now,
        string? OrderNote);

    /// <summary>
    /// Dapper maps rows from SelectSql onto this class by the quoted column aliases, so a property
    /// name change must be matched in SelectSql.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string ParkedTerminalId { get; set; } = string.Empty;
        public string? ParkedTerminalName { get; set; }
        public string? ParkedByName { get; set; }
        public string ParkedAt { get; set; } = string.Empty;
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? SaleName { get; set; }
        public long LineCount { get; set; }
        public long TotalMinor { get; set; }
        public long PayloadVersion { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string LinesJson { get; set; } = "[]";
        public string? RestoredTerminalId { get; set; }
        public string? RestoredTerminalName { get; set; }
        public string? RestoredAt { get; set; }
        public long RowVersion { get; set; }
        public string ParkedByUserId { get; set; } = string.Empty;
        public string? MergedCheckId { get; set; }
        public string? MergedTableName { get; set; }
        public string? MergedCheckNo { get; set; }
        public string? OrderNote { get; set; }

        /// <summary>
        /// Assumes parked_at is always present. The ! means an empty value here would throw rather
        /// than yield null.
        /// </summary>
        public DateTimeOffset ParkedAtValue => ParseUtc(ParkedAt)!.Value;

        /// <summary>
        /// Null while the basket has never been restored, or after a release or re-park cleared
        /// restored_at.
        /// </summary>
        public DateTimeOffset? RestoredAtValue => ParseUtc(RestoredAt);

        /// <summary>
        /// The boolean argument is true when the basket was parked on the terminal asking, which is
        /// what the list uses to mark the caller's own baskets.
        /// </summary>
        public ParkedSaleSummary ToSummary(string terminalId) => new(
            Id,
            Code,
            Status,
            ParkedTerminalId,
            ParkedTerminalName,
            ParkedByName,
            ParkedAtValue,
            CustomerName,
            SaleName,
            LineCount,
            TotalMinor,
            RestoredTerminalId,
            RestoredTerminalName,
            RestoredAtValue,
            ParkedTerminalId == terminalId,
            PreviewLines());

        /// <summary>Bekletme listesinde gösterilen ilk birkaç kalem; okunamayan içerikte boş liste.</summary>
        private IReadOnlyList<ParkedSalePreviewLine> PreviewLines()
        {
            // A malformed lines_json should not break the whole list, so it yields an empty
            // preview for that row only.
            try
            {
                var all = JsonSerializer.Deserialize<List<ParkedSaleLine>>(LinesJson, JsonOptions) ?? new List<ParkedSaleLine>();
                return all.Take(PreviewLineCount)
                    .Select(l => new ParkedSalePreviewLine(l.ProductName, l.QuantityScaled, l.Unit))
                    .ToList();
            }
            catch (JsonException)
            {
                return [];
            }
        }

        /// <summary>
        /// The restore response adds what the client needs to rebuild the basket: the customer id,
        /// the payload and its version. The long version is cast to int.
        /// </summary>
        public RestoredParkedSale ToRestored(string terminalId, bool alreadyHere) => new(
            ToSummary(terminalId),
            CustomerId,
            (int)PayloadVersion,
            PayloadJson,
            alreadyHere);

        /// <summary>
        /// Turns the dialect's timestamp text into a UTC DateTimeOffset, and blank text into null.
        /// </summary>
        private static DateTimeOffset? ParseUtc(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Text without an offset is read as UTC, and text with an offset is converted to UTC,
            // so every value leaves here with a zero offset.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
                .ToUniversalTime();
        }
    }
}
