using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Drabeno.LocalCore.Printing;

/// <summary>Bir atama denetim kaydı (bkz. <see cref="PreparationAssignmentAudit"/>): kategori veya ürün adı + hedef yazıcının adı + nedeni.</summary>
public sealed record PreparationAssignmentAuditEntry(
    string Name,
    string? PrinterName,
    string Reason);

/// <summary>
/// Bir şubenin denetim sonucu: fiş basılamayan yazıcıya (silinmiş, başka şubenin ya da hazırlama görevi olmayan) bağlı
/// kategori/ürün sayıları, örnek listeler ve pasif yazıcıya bağlı atama sayıları.
/// </summary>
public sealed record PreparationAssignmentAuditResult(
    long CategoryCount,
    IReadOnlyList<PreparationAssignmentAuditEntry> Categories,
    long DirectProductCount,
    IReadOnlyList<PreparationAssignmentAuditEntry> DirectProducts,
    long InheritedProductCount,
    long InactiveCategoryCount,
    long InactiveProductCount)
{
    /// <summary>Pasif yazıcıya bağlı kategori ve ürün atamalarının toplamı.</summary>
    public long InactiveCount => InactiveCategoryCount + InactiveProductCount;

    /// <summary>Yönlendirilemeyen yazıcıya bağlı kategori, ürün ya da miras alan ürün var mı.</summary>
    public bool HasSilentAssignments =>
        CategoryCount > 0 || DirectProductCount > 0 || InheritedProductCount > 0;

    /// <summary>Yönlendirilemeyen ya da pasif yazıcıya bağlı atama var mı.</summary>
    public bool HasFindings => HasSilentAssignments || InactiveCount > 0;
}

/// <summary>
/// Stateless per-branch audit: each call runs five COUNT queries and, when a category or
/// direct-product count is non-zero, three name queries for that group, so at most eleven queries
/// per branch.
/// </summary>
public static class PreparationAssignmentAudit
{
    /// <summary>Listelenecek en fazla ad sayısı.</summary>
    public const int MaxListedNames = 10;

    /// <summary>
    /// Yönlendirilemeyen atama nedenleri ve her birinin koşulu (<c>@BranchId</c> parametresi kullanılır).
    /// </summary>
    private static readonly (string Reason, string RouteWhere)[] Reasons =
    [
        ("missing", "(pp.id IS NULL OR pp.deleted_at IS NOT NULL)"),
        ("otherBranch", "(pp.id IS NOT NULL AND pp.deleted_at IS NULL AND pp.branch_id<>@BranchId)"),
        ("notPreparation", "(pp.id IS NOT NULL AND pp.deleted_at IS NULL AND pp.branch_id=@BranchId AND NOT " + PreparationPrintingEndpointExtensions.PreparationEligibleSql("pp") + ")"),
    ];

    /// <summary>Hazırlama yazıcısı atanmış kategoriler; hedef yazıcı "pp" olarak bağlanır.</summary>
    private const string CategoryFrom =
        """
         FROM categories c
         LEFT JOIN printer_profiles pp ON pp.id=c.preparation_printer_profile_id
        WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL AND c.preparation_printer_profile_id IS NOT NULL
        """;

    /// <summary>Kendi yazıcısı atanmış ürünler ('printer' modu).</summary>
    private const string DirectProductFrom =
        """
         FROM products p
         LEFT JOIN printer_profiles pp ON pp.id=p.preparation_printer_profile_id
        WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL
          AND p.preparation_printer_mode='printer' AND p.preparation_printer_profile_id IS NOT NULL
        """;

    /// <summary>Yazıcıyı kategorisinden miras alan ürünler ('inherit' modu).</summary>
    private const string InheritedProductFrom =
        """
         FROM products p
         JOIN categories c ON c.id=p.category_id
         LEFT JOIN printer_profiles pp ON pp.id=c.preparation_printer_profile_id
        WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL
          AND p.preparation_printer_mode='inherit' AND c.preparation_printer_profile_id IS NOT NULL
        """;

    /// <summary>Yazıcı bu şubede mevcut ve hazırlama fişi basabilir durumda mı.</summary>
    private static string Routable(string alias) =>
        $"({alias}.id IS NOT NULL AND {alias}.deleted_at IS NULL AND {alias}.branch_id=@BranchId AND {PreparationPrintingEndpointExtensions.PreparationEligibleSql(alias)})";

    /// <summary>
    /// Kiracı ve şube için yönlendirilemeyen ve pasif yazıcıya bağlı atamaları sayar; kategori ve ürüne özel atamalar için
    /// en fazla <see cref="MaxListedNames"/> örnek ad listeler.
    /// </summary>
    public static async Task<PreparationAssignmentAuditResult> AuditAsync(
        IDbConnection conn, string? tenantId, string? branchId, CancellationToken ct)
    {
        var args = new
        {
            TenantId = tenantId,
            BranchId = branchId,
        };
        // Every row without a usable printer matches NOT Routable, including a missing join (pp.id
        // NULL), so deleted or absent printers are counted.
        var notRoutable = " AND NOT " + Routable("pp");
        // Inactive rows must pass Routable, so they never overlap the notRoutable counts; an
        // inactive printer still receives tickets but cannot print them.
        var inactive = " AND " + Routable("pp") + " AND pp.is_active=0";

        var categoryCount = await CountAsync(conn, CategoryFrom + notRoutable, args, ct);
        // The name queries run only when the count is non-zero, which avoids three extra round
        // trips for a clean group.
        var categories = categoryCount == 0
            ? Array.Empty<PreparationAssignmentAuditEntry>()
            : await ListAsync(conn, "c", CategoryFrom, args, ct);
        var directCount = await CountAsync(conn, DirectProductFrom + notRoutable, args, ct);
        var directProducts = directCount == 0
            ? Array.Empty<PreparationAssignmentAuditEntry>()
            : await ListAsync(conn, "p", DirectProductFrom, args, ct);
        // Inherited products are counted but never listed. The inner join drops products whose
        // category row is absent.
        var inheritedCount = await CountAsync(conn, InheritedProductFrom + notRoutable, args, ct);
        var inactiveCategories = await CountAsync(conn, CategoryFrom + inactive, args, ct);
        // Inactive counts cover only categories and direct products; products inheriting an
        // inactive printer are not included.
        var inactiveProducts = await CountAsync(conn, DirectProductFrom + inactive, args, ct);

        return new(categoryCount, categories, directCount, directProducts, inheritedCount, inactiveCategories, inactiveProducts);
    }

    private static Task<long> CountAsync(IDbConnection conn, string from, object args, CancellationToken ct)
        => conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"SELECT COUNT(*){from}", args, cancellationToken: ct));

    /// <summary>Her neden için en çok <see cref="MaxListedNames"/> ad toplar, ada göre sıralayıp ilk <see cref="MaxListedNames"/> tanesini döner.</summary>
    private static async Task<IReadOnlyList<PreparationAssignmentAuditEntry>> ListAsync(
        IDbConnection conn, string ownerAlias, string from, object args, CancellationToken ct)
    {
        var all = new List<PreparationAssignmentAuditEntry>();
        // Outside a NULL branch_id, the three reason conditions are disjoint and together match
        // what NOT Routable matches, so each listed name carries exactly one reason.
        foreach (var (reason, routeWhere) in Reasons)
        {
            // Each reason returns at most MaxListedNames rows, so the merge sees at most 3 × 10 =
            // 30 names before trimming back to 10.
            var rows = await conn.QueryAsync<NameRow>(new CommandDefinition(
                $"SELECT {ownerAlias}.name AS \"Name\", pp.name AS \"PrinterName\"{from} AND {routeWhere} ORDER BY {ownerAlias}.name LIMIT {MaxListedNames}",
                args, cancellationToken: ct));
            // A NULL name becomes an empty string so sorting and formatting never meet null.
            all.AddRange(rows.Select(r => new PreparationAssignmentAuditEntry(r.Name ?? "", r.PrinterName, reason)));
        }

        // tr-TR + büyük-küçük-harf-yoksayma: adlar alfabetik görünür.
        return all.OrderBy(e => e.Name, NameComparer).Take(MaxListedNames).ToList();
    }

    /// <summary>
    /// The Turkish culture applies Turkish casing rules for dotted and dotless i, so ignore-case
    /// matching follows that language.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);

    /// <summary>Nedenin okunur açıklaması.</summary>
    public static string DescribeReason(string reason) => reason switch
    {
        "missing" => "yazıcı silinmiş",
        "otherBranch" => "başka şubenin yazıcısı",
        "notPreparation" => "yazıcının hazırlama görevi yok",
        _ => reason,
    };

    /// <summary>
    /// "ad (yazıcı adı: neden), ... , +N" biçimi; yazıcı adı yoksa "?". <paramref name="total"/> listedekilerden fazlaysa kalan sayı eklenir.
    /// Ad ve yazıcı adlarındaki satır sonları boşluğa çevrilir.
    /// </summary>
    public static string FormatEntries(IReadOnlyList<PreparationAssignmentAuditEntry> entries, long total)
    {
        if (entries.Count == 0)
        {
            // An empty list renders as "-" so the log bracket is never blank.
            return "-";
        }

        var list = string.Join(", ", entries.Select(e =>
            $"{OneLine(e.Name)} ({(string.IsNullOrEmpty(e.PrinterName) ? "?" : OneLine(e.PrinterName!))}: {DescribeReason(e.Reason)})"));
        // With 10 listed entries and a total of 13, the text ends with ", +3"; if the total is not
        // larger, no suffix is added.
        return total > entries.Count ? $"{list}, +{total - entries.Count}" : list;
    }

    /// <summary>
    /// Line breaks are flattened so one finding stays on one log line.
    /// </summary>
    private static string OneLine(string value) => value.Replace('\r', ' ').Replace('\n', ' ');

    private sealed class NameRow
    {
        public string? Name { get; set; }
        public string? PrinterName { get; set; }
    }
}

/// <summary>
/// Başlangıçtan sonra bir kez, terminali olan tüm şubeler için hazırlama yazıcısı atamalarını denetler ve
/// fiş basılamayan atamaları <see cref="LogPrefix"/> önekiyle loglar. Satış ve yönlendirme akışını etkilemez.
/// </summary>
public sealed class PreparationAssignmentStartupCheck : BackgroundService
{
    /// <summary>Log satırlarının öneki.</summary>
    public const string LogPrefix = "PREP_ASSIGNMENT_AUDIT";

    /// <summary>
    /// The wait starts after readiness, giving startup work time to settle before the scan.
    /// </summary>
    public static readonly TimeSpan DefaultSettleDelay = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan AuditTimeout = TimeSpan.FromSeconds(30);

    private readonly IDbConnectionFactory _factory;
    private readonly Drabeno.LocalCore.Infrastructure.StartupState _startup;
    private readonly Drabeno.LocalCore.Infrastructure.DegradedModeState _degraded;
    private readonly ILogger<PreparationAssignmentStartupCheck> _logger;
    private readonly TimeSpan _settleDelay;

    public PreparationAssignmentStartupCheck(
        IDbConnectionFactory factory,
        Drabeno.LocalCore.Infrastructure.StartupState startup,
        Drabeno.LocalCore.Infrastructure.DegradedModeState degraded,
        ILogger<PreparationAssignmentStartupCheck> logger)
        : this(factory, startup, degraded, logger, DefaultSettleDelay) { }

    /// <summary>Bekleme süresi <paramref name="settleDelay"/> ile verilir (testler için).</summary>
    internal PreparationAssignmentStartupCheck(
        IDbConnectionFactory factory,
        Drabeno.LocalCore.Infrastructure.StartupState startup,
        Drabeno.LocalCore.Infrastructure.DegradedModeState degraded,
        ILogger<PreparationAssignmentStartupCheck> logger,
        TimeSpan settleDelay)
    {
        _factory = factory;
        _startup = startup;
        _degraded = degraded;
        _logger = logger;
        _settleDelay = settleDelay;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yielding returns control to the host at once, so the synchronous part of this method
        // does not delay the startup of other hosted services.
        await Task.Yield();

        // If readiness reports false, the audit is skipped for this process lifetime.
        var ready = await Drabeno.LocalCore.Infrastructure.StartupReadiness.WaitAsync(
            _startup, _degraded, _logger, nameof(PreparationAssignmentStartupCheck), stoppingToken);
        if (!ready)
        {
            return;
        }
        try
        {
            // A zero or negative delay skips the wait; the internal constructor uses this.
            if (_settleDelay > TimeSpan.Zero)
            {
                await Task.Delay(_settleDelay, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // One 30-second budget covers the whole scan of all branches, not each branch separately.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(AuditTimeout);

        try
        {
            await RunOnceAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // servis kapanırken
        }
        catch (Exception ex)
        {
            // A timeout that is not shutdown reaches this point and is logged as a warning.
            // Failures during shutdown drop to Debug.
            _logger.Log(stoppingToken.IsCancellationRequested ? LogLevel.Debug : LogLevel.Warning, ex,
                "{Prefix}: hazırlama ataması denetimi tamamlanamadı (bilgi amaçlı; satış/yönlendirme etkilenmez).", LogPrefix);
        }
    }

    /// <summary>Tüm aktif şubeler için bir kez tarar; bulgu olan şube sayısını döner.</summary>
    internal async Task<int> RunOnceAsync(CancellationToken ct)
    {
        // Aktif şubeler: silinmemiş ve en az bir silinmemiş terminali olan.
        using var conn = _factory.Create();
        // A single open connection is reused for every branch's queries.
        conn.Open();
        var branches = (await conn.QueryAsync<BranchRow>(new CommandDefinition(
            """
            SELECT b.tenant_id AS "TenantId", b.id AS "BranchId", b.name AS "BranchName"
              FROM branches b
             WHERE b.deleted_at IS NULL
               AND EXISTS (SELECT 1 FROM terminals t WHERE t.branch_id=b.id AND t.deleted_at IS NULL)
             ORDER BY b.tenant_id, b.id
            """, cancellationToken: ct))).AsList();

        var flagged = 0;
        foreach (var branch in branches)
        {
            ct.ThrowIfCancellationRequested();
            // Rows with an empty tenant or branch id are skipped because they would bind empty
            // parameters.
            if (string.IsNullOrEmpty(branch.TenantId) || string.IsNullOrEmpty(branch.BranchId))
            {
                continue;
            }

            // The ids are trimmed before binding, while the log lines show them as read.
            var result = await PreparationAssignmentAudit.AuditAsync(
                conn, branch.TenantId.Trim(), branch.BranchId.Trim(), ct);

            if (!result.HasFindings)
            {
                _logger.LogDebug("{Prefix}: şube {BranchName} ({BranchId}) — fiş basmayan hazırlama ataması yok.",
                    LogPrefix, branch.BranchName, branch.BranchId);
                continue;
            }

            // Branches with only inactive-printer findings are also counted as flagged.
            flagged++;
            // Warning is used when tickets go nowhere; Information is used when the only findings
            // are inactive printers.
            _logger.Log(result.HasSilentAssignments ? LogLevel.Warning : LogLevel.Information,
                LogPrefix + " şube={BranchName} ({BranchId}): fiş basmayan yazıcıya bağlı {CategoryCount} kategori [{Categories}]; ürüne özel {DirectProductCount} ürün [{DirectProducts}]; kategoriden miras alan {InheritedProductCount} ürün etkileniyor; pasif yazıcıya bağlı {InactiveCount} atama (fiş yönlenir ama basılamaz). Backoffice > Ürün Yazıcı Grupları'ndan yeniden atayın.",
                branch.BranchName, branch.BranchId,
                result.CategoryCount, PreparationAssignmentAudit.FormatEntries(result.Categories, result.CategoryCount),
                result.DirectProductCount, PreparationAssignmentAudit.FormatEntries(result.DirectProducts, result.DirectProductCount),
                result.InheritedProductCount, result.InactiveCount);
        }

        return flagged;
    }

    private sealed class BranchRow
    {
        public string? TenantId { get; set; }
        public string? BranchId { get; set; }
        public string? BranchName { get; set; }
    }
}

public sealed record SetProductPreparationInfoRequest(
    string? Mode,
    IReadOnlyList<string>? PrinterProfileIds);
