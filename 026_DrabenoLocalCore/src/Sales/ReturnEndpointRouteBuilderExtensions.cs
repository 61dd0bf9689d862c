using System.Data;
using System.Globalization;
using System.Text;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// İade endpoint'leri.
///
/// - `GET  /returns/receipt-lookup?query=` — fiş numarası veya fiş barkodu ile
///   arama; `saleId` ile doğrudan arama yalnız müdür içindir.
/// - `GET  /sales/{saleId}/returnable` — bir fişin iade edilebilir satırları;
///   yalnız müdür.
/// - `POST /returns/from-receipt` — fişten iade.
/// - `POST /sales/{saleId}/returns` — satış listesinden seçilen fişten iade;
///   yalnız müdür.
/// - `GET  /sales/returnable` — iade edilebilir satış listesi; yalnız müdür.
/// Mevcut iade `duplicate: true` ile döner.
/// </summary>
public static class ReturnEndpointRouteBuilderExtensions
{
    /// <summary>Dönülebilir satış fişi arama listesi üst sınırı.</summary>
    private const int ReturnableListMaxRows = 100;

    /// <summary>Audit <c>entity_id</c>/target uzunluk sınırı (100 karakter).</summary>
    private const int AuditTargetMaxLength = 100;

    /// <summary>
    /// İade route'larını uygulamaya map'ler. Tüm route'lar kimlik doğrulaması
    /// ister; iade oluşturan route'lar ayrıca lisans kontrolünden geçer.
    /// </summary>
    public static IEndpointRouteBuilder MapReturnEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/returns/receipt-lookup", LookupAsync).RequireAuthorization();
        // Only the two POST routes that create returns pass through the license filter. Lookups
        // and listings do not.
        app.MapPost("/returns/from-receipt", ReturnFromReceiptAsync)
            .RequireAuthorization()
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.CreateReturn));
        app.MapPost("/sales/{saleId}/returns", ReturnFromSalesListAsync)
            .RequireAuthorization()
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.CreateReturn));
        app.MapGet("/sales/{saleId}/returnable", GetSaleAsync).RequireAuthorization();
        // Dönülebilir satış fişi arama listesi; yalnız müdür.
        app.MapGet("/sales/returnable", ListSalesAsync).RequireAuthorization();
        return app;
    }

    private static async Task<IResult> LookupAsync(
        string? query, string? saleId, string? pick, HttpContext http, ReturnsService returns,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // This check runs before the general permission check. A non-manager who has
        // receipt-return permission but sends saleId is refused as MANAGER_REQUIRED and audited as
        // by_id.denied. They do not fall through to the query path.
        if (!string.IsNullOrWhiteSpace(saleId) && !Permissions.IsManager(http.User))
        {
            // Satış kimliğiyle doğrudan arama yalnız müdür içindir.
            await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.by_id.denied", saleId, ct);
            return ManagerRequired();
        }
        if (!CanReceiptReturn(http.User))
        {
            await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.denied", query, ct);
            return Results.Json(new { error = "Bu işlem için yetkiniz bulunmuyor.", code = "FORBIDDEN" }, statusCode: 403);
        }

        if (!string.IsNullOrWhiteSpace(saleId))
        {
            try
            {
                var bySale = await returns.LookupBySaleIdAsync(saleId, AuthenticatedScope.From(http.User), ct);
                // Successful lookups by id are also audited. The resolved SaleId is recorded, not
                // the raw input.
                await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.by_id", bySale.SaleId, ct);
                return Results.Ok(bySale);
            }
            catch (ReturnValidationException ex) { return Error(ex); }
        }

        // Reached only when saleId is blank. A request with both saleId and query uses the id and
        // ignores the query.
        if (string.IsNullOrWhiteSpace(query))
            return Invalid("Fiş numarası veya fiş barkodu zorunludur.", "EMPTY_RECEIPT_QUERY");
        // Müdür paket/sipariş numaralarıyla da arayabilir; kasiyer yalnız fişle.
        var isManager = Permissions.IsManager(http.User);
        try
        {
            var (sale, byOrderNo) = await returns.LookupAsync(query, AuthenticatedScope.From(http.User),
                isManager ? ReturnOrderNumberScope.All : ReturnOrderNumberScope.Receipts, pick, ct);
            // Hits through order or package numbers are audited for managers too. Cashiers are
            // limited to Receipts scope, so this only fires for managers.
            if (byOrderNo)
                await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.by_order_no", sale.SaleId, ct);
            return Results.Ok(sale);
        }
        catch (ReturnValidationException ex)
        {
            // Kasiyerin paket fişiyle iade alma denemesi denetime yazılır.
            if (!isManager && ex.Code == "RECEIPT_NOT_FOUND" && ReturnOrderNumberSearch.IsSlipCode(query))
            {
                await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.order_no.denied", query, ct);
                return Results.Json(new { error = "Paket fişiyle iade yalnızca işletme sahibi veya müdür tarafından alınabilir. Satış fişini okutun.", code = "MANAGER_REQUIRED" }, statusCode: 403);
            }
            // Ambiguous matches are audited for non-managers, but the candidates are still
            // returned through Error.
            if (!isManager && ex.Candidates is { Count: > 0 })
                await AuditReturnSecurityAsync(http, factory, clock, "return.receipt_lookup.candidates", query, ct);
            return Error(ex);
        }
    }

    /// <summary>Dönülebilir iade fişi: satırlar + iadesiz bakiye; yalnız müdür.</summary>
    private static async Task<IResult> GetSaleAsync(string saleId, HttpContext http, ReturnsService returns, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Satır detayı yalnız müdüre açıktır.
        if (!Permissions.IsManager(http.User))
        {
            await AuditReturnSecurityAsync(http, factory, clock, "return.sales_list.denied", saleId, ct);
            return Results.Json(new { error = "Bu satış yalnızca yönetici tarafından iade alınabilir.", code = "MANAGER_REQUIRED" }, statusCode: 403);
        }

        try
        {
            return Results.Ok(await returns.GetSaleAsync(saleId, AuthenticatedScope.From(http.User), ct, requireReturnable: true));
        }
        catch (ReturnValidationException ex) { return Error(ex); }
    }

    private static async Task<IResult> ReturnFromReceiptAsync(
        CreateReceiptReturnRequest request, HttpContext http, ReturnsService returns,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        if (!CanReceiptReturn(http.User))
        {
            await AuditReturnSecurityAsync(http, factory, clock, "return.receipt.denied", request.SaleId, ct);
            return Results.Json(new { error = "Bu işlem için yetkiniz bulunmuyor.", code = "FORBIDDEN" }, statusCode: 403);
        }
        return await CreateAsync(request, "RECEIPT_LOOKUP", http, returns, factory, clock, ct);
    }

    private static async Task<IResult> ReturnFromSalesListAsync(
        string saleId, CreateReceiptReturnRequest request, HttpContext http, ReturnsService returns,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Satış listesinden iade yalnız müdür içindir.
        if (!Permissions.IsManager(http.User))
        {
            await AuditReturnSecurityAsync(http, factory, clock, "return.sales_list.denied", saleId, ct);
            return Results.Json(new { error = "Bu satış yalnızca yönetici tarafından iade alınabilir.", code = "MANAGER_REQUIRED" }, statusCode: 403);
        }
        // Yoldaki ve gövdedeki satış kimliği aynı olmalıdır.
        if (!string.Equals(saleId, request.SaleId, StringComparison.Ordinal))
            return Invalid("Satış kimliği uyuşmuyor.", "SALE_ID_MISMATCH");
        return await CreateAsync(request, "SALES_LIST", http, returns, factory, clock, ct);
    }

    private static async Task<IResult> CreateAsync(
        CreateReceiptReturnRequest request, string source, HttpContext http,
        ReturnsService returns, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        try
        {
            // Records the first "role" claim value, not a user id. Without any role claim it
            // records "UNKNOWN".
            var createdBy = http.User.FindAll("role").Select(c => c.Value).FirstOrDefault() ?? "UNKNOWN";
            var result = await returns.CreateAsync(new CreateReturnCommand(
                request.ClientRequestId, request.SaleId, source, request.Reason,
                AuthenticatedScope.From(http.User), createdBy,
                request.Lines?.Select(l => new ReturnLineCommand(l.SaleLineId, l.Quantity, l.Disposition ?? "restock")).ToArray() ?? Array.Empty<ReturnLineCommand>()), ct);
            return Results.Ok(new { returnId = result.ReturnId, totalAmount = result.TotalAmount, duplicate = result.Duplicate, warning = result.Warning });
        }
        catch (ReturnValidationException ex)
        {
            // Satılandan fazla veya tamamen iade edilmiş satır için iade denemesi
            // denetime yazılır.
            if (ex.Code is "RETURN_EXCEEDS_SOLD_QUANTITY" or "LINE_FULLY_RETURNED")
                await AuditReturnSecurityAsync(http, factory, clock, "return." + ex.Code.ToLowerInvariant(), request.SaleId, ct);
            return Error(ex);
        }
        catch (Exception ex)
        {
            // If no logger factory is registered, the failure is not logged. The 500 response is
            // still returned.
            http.RequestServices.GetService<ILoggerFactory>()
                ?.CreateLogger("ReturnEndpoints")
                .LogError(ex, "İade başarısız. saleId={SaleId} clientRequestId={ClientRequestId}", request.SaleId, request.ClientRequestId);
            return Results.Json(new { error = "İade işlemi tamamlanamadı. Herhangi bir stok hareketi oluşturulmadı.", code = "RETURN_FAILED" }, statusCode: 500);
        }
    }

    /// <summary>
    /// Dönülebilir satış fişi arama listesi; yalnız yönetici. Tamamlanmış veya
    /// kısmen iade edilmiş satışları fiş numarası, etiket kodu veya paket/sipariş
    /// numarasıyla ve isteğe bağlı tarih aralığıyla arar; en fazla
    /// <see cref="ReturnableListMaxRows"/> satır döner, fazlası <c>truncated</c>
    /// ile bildirilir.
    /// </summary>
    private static async Task<IResult> ListSalesAsync(
        string? q, string? from, string? to, HttpContext http, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Liste toplu satış verisi içerdiğinden yalnız müdüre açıktır.
        if (!Permissions.IsManager(http.User))
        {
            await AuditReturnSecurityAsync(http, factory, clock, "return.returnable_list.denied", q, ct);
            return ManagerRequired();
        }

        // İsteğe bağlı tarih aralığı: UTC'ye çevrilir; hatalı biçimde veya
        // from >= to olduğunda FILTER_INVALID. Aralık yarı açıktır (>= from, < to).
        DateTimeOffset? fromUtc = null, toUtc = null;
        if (!string.IsNullOrWhiteSpace(from))
        {
            // AssumeUniversal reads a value without an offset as UTC. A value carrying +03:00 is
            // shifted back three hours by ToUniversalTime.
            if (!DateTimeOffset.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f))
                return FilterInvalid();
            fromUtc = f.ToUniversalTime();
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            if (!DateTimeOffset.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t))
                return FilterInvalid();
            toUtc = t.ToUniversalTime();
        }
        // Equal bounds are rejected as well, because the half-open range [from, to) would be
        // empty.
        if (fromUtc is { } fb && toUtc is { } tb && fb >= tb)
            return FilterInvalid();

        var scope = AuthenticatedScope.From(http.User);
        var sql = new StringBuilder(
            "SELECT s.id AS \"saleId\",s.document_no AS \"receiptNumber\",s.completed_at AS \"completedAt\",s.grand_total AS \"grandTotal\",s.status AS \"status\",u.full_name AS \"cashier\" " +
            "FROM sales s JOIN users u ON u.id=s.user_id WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId AND s.status IN ('Completed','PartiallyRefunded') ");
        // Asks for one row more than the cap (101) so truncation can be detected without a
        // separate COUNT. If 101 rows come back, the list is over the cap.
        var parameters = new DynamicParameters(new { scope.TenantId, scope.BranchId, Limit = ReturnableListMaxRows + 1 });
        var normalizedQuery = q?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(normalizedQuery))
        {
            // The pattern uses the trimmed, upper-cased query so it compares against
            // UPPER(s.document_no). Wildcards typed by the user are escaped and match literally.
            parameters.Add("Pattern", "%" + EscapeLike(normalizedQuery) + "%");
            // Etiket (SC) kodlari fisin barkodu: dogrudan esit eslesme.
            var filter = new StringBuilder("UPPER(s.document_no) LIKE @Pattern ESCAPE '\\'");
            if (Labels.SaleLabels.SaleLabelCode.TryParse(normalizedQuery, out var labelSaleId))
            {
                filter.Append(" OR s.id=@LabelSaleId");
                parameters.Add("LabelSaleId", labelSaleId);
            }
            // Paket/sipariş numarasıyla arama (müdür kapsamı).
            var byOrder = ReturnOrderNumberSearch.BuildSaleFilter(q, dialect, parameters, true, ReturnOrderNumberScope.All);
            if (byOrder != null) filter.Append(" OR ").Append(byOrder);
            sql.Append("AND (").Append(filter).Append(") ");
        }
        // Each parameter is added only together with its clause, so the SQL and the parameters
        // stay in step.
        if (fromUtc is not null) { sql.Append("AND s.completed_at >= @FromUtc "); parameters.Add("FromUtc", fromUtc.Value); }
        if (toUtc is not null) { sql.Append("AND s.completed_at < @ToUtc "); parameters.Add("ToUtc", toUtc.Value); }
        // Sınır SQL'de uygulanır; sınırsız geçmiş belleğe yüklenmez.
        sql.Append("ORDER BY s.completed_at DESC LIMIT @Limit");

        using var conn = factory.Create();
        // Opened explicitly before querying. The same open connection is reused for
        // LoadNumbersAsync below.
        conn.Open();
        var rows = (await conn.QueryAsync(new CommandDefinition(sql.ToString(), parameters, cancellationToken: ct))).AsList();
        var truncated = rows.Count > ReturnableListMaxRows;
        // Drops the extra probe row, so callers never get more than ReturnableListMaxRows items.
        // With 101 rows, one is removed and `truncated` is true.
        if (truncated) rows.RemoveRange(ReturnableListMaxRows, rows.Count - ReturnableListMaxRows);
        // Listelenen satışların ek referans numaraları (çek, online sipariş,
        // paket, mali fiş) tek seferde yüklenir.
        var numbers = await ReturnOrderNumberSearch.LoadNumbersAsync(conn, rows.Select(r => ((string)((IDictionary<string, object>)r)["saleId"]).Trim()).ToList(), ct);
        var results = rows.Select(r =>
        {
            var d = (IDictionary<string, object>)r;
            numbers.TryGetValue(((string)d["saleId"]).Trim(), out var n);
            // `status` döner; kısmen iade edilmiş satış (`PartiallyRefunded`)
            // istemcide ayırt edilebilir.
            return new { saleId = d["saleId"], receiptNumber = d["receiptNumber"], completedAt = d["completedAt"], grandTotal = d["grandTotal"], status = d["status"], cashier = d["cashier"], checkNo = n?.CheckNo, onlineOrderNo = n?.OnlineOrderNo, packageNo = n?.PackageNo, fiscalReceiptNo = n?.FiscalReceiptNo };
        }).ToList();
        return Results.Ok(new { items = results, truncated });
    }

    private static IResult FilterInvalid() => Results.BadRequest(new { error = "'from' ve 'to' geçerli ISO 8601 tarih-saat olmalı; ikisi birlikte verilirse from < to olmalıdır.", code = "FILTER_INVALID" });

    /// <summary>
    /// The backslash must be escaped first. Otherwise the backslashes added for % and _ would be
    /// doubled again. For example, "A_1%" becomes "A\_1\%", and it only matches literally because
    /// the SQL declares ESCAPE '\'.
    /// </summary>
    private static string EscapeLike(string value) => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Fişten iade kapısı: müdür her zaman; aksi halde
    /// <c>sale.refund.receipt_lookup</c> yetkisi gerekir.
    /// </summary>
    private static bool CanReceiptReturn(ClaimsPrincipal user)
        => Auth.Permissions.IsManager(user) || Auth.Permissions.Has(user, "sale.refund.receipt_lookup");

    /// <summary>Sabit hata kodlarına hizalanmış hata cevabı.</summary>
    private static IResult Error(ReturnValidationException ex) => ex.Code switch
    {
        "RECEIPT_NOT_FOUND" or "SALE_LINE_NOT_FOUND" => Results.NotFound(new { error = ex.Message, code = ex.Code }),
        "SALE_NOT_RETURNABLE" => Results.Conflict(new { error = ex.Message, code = ex.Code }),
        _ when ex.Candidates is not null => Results.BadRequest(new { error = ex.Message, code = ex.Code, candidates = ex.Candidates, candidatesTruncated = ex.CandidatesTruncated }),
        _ => Invalid(ex.Message, ex.Code),
    };

    private static IResult Invalid(string message, string code) => Results.BadRequest(new { error = message, code });

    /// <summary>403 cevabı — yönetici gerekir.</summary>
    private static IResult ManagerRequired() => Results.Json(new { error = "Bu satış yalnızca yönetici tarafından iade alınabilir.", code = "MANAGER_REQUIRED" }, statusCode: 403);

    /// <summary>
    /// İade güvenlik denetimi: reddedilen veya şüpheli iade denemelerini
    /// <c>audit_logs</c> tablosuna <c>ReturnSecurity</c> olarak yazar. Hedef
    /// 100 karakterle sınırlanır; boşsa istek yolu veya eylem adı kullanılır.
    /// </summary>
    private static async Task AuditReturnSecurityAsync(HttpContext http, IDbConnectionFactory factory, TimeProvider clock, string action, string? target, CancellationToken ct)
    {
        // Unauthenticated requests are skipped before the scope is built, since the scope is
        // derived from the user's claims.
        if (http.User.Identity?.IsAuthenticated != true)
        {
            // Kimliği doğrulanmamış istekler denetime yazılmaz.
            return;
        }
        var normalized = target?.Trim();
        // An empty target falls back to the request path, or to the action name if there is no
        // path. A 150-character target is stored as its first 100 characters.
        target = string.IsNullOrEmpty(normalized) ? (http.Request.Path.HasValue ? http.Request.Path.Value : action) : (normalized.Length > AuditTargetMaxLength ? normalized[..AuditTargetMaxLength] : normalized);
        var scope = AuthenticatedScope.From(http.User);
        using var conn = factory.Create();
        conn.Open();
        // The same ULID is used as both the row id and the correlation_id. The clock is read
        // twice, so the ULID time and created_at can differ slightly.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO audit_logs (id,tenant_id,branch_id,terminal_id,user_id,action,entity_type,entity_id,correlation_id,created_at) VALUES (@Id,@TenantId,@BranchId,@TerminalId,@UserId,@Action,'ReturnSecurity',@Target,@Id,@Now)",
            new { Id = Ulid.NewUlid(clock.GetUtcNow()), scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, Action = action, Target = target, Now = clock.GetUtcNow() },
            cancellationToken: ct));
    }
}
