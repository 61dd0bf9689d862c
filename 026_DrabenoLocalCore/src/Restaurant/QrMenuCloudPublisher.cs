/*
 * Builds a per-branch QR menu package and writes it as a cloud outbox event, but only when the
 * package's content digest differs from the last one written for that branch. PublishAsync reads
 * the pending publish requests and picks the branches to evaluate, then runs PublishBranchAsync
 * for each one. It clears requests only for branches that did not fail and puts failing branches
 * into a doubling retry delay. PublishBranchAsync queries the enabled QR configs, builds each
 * resolved menu once, attaches security settings and translations trimmed to a byte budget, and
 * compares the digest. The last digest and the retry state for each branch live in memory, guarded
 * by one lock, until Reset clears them.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Localization;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR menüsünü şube şube buluta yayınlar: bekleyen istekleri okur, menü, QR ayarları, güvenlik ayarı ve
/// çevirilerden oluşan paketi kurar, içerik özeti değiştiyse outbox'a bir olay yazar.
/// </summary>
public sealed class QrMenuCloudPublisher
{
    /// <summary>
    /// Used as the outbox aggregate name; PublishEvent is both the outbox event type and the
    /// event_type filter in LoadLastPublishedAtAsync.
    /// </summary>
    public const string Aggregate = "QrMenu";
    public const string PublishEvent = "QrMenuPublished";

    /// <summary>
    /// Bir olayın gövdesi (kabuk + çeviriler) için ayrılan bütçe (bayt). Bütçeyi aşan çeviriler YAYINLANMAZ
    /// (bütün liste düşer) — bulut menüsü Türkçe yayınlanır.
    /// </summary>
    internal const int TranslationPayloadBudgetBytes = 240 * 1024;

    /// <summary>Başarısız bir şube bu süreden önce yeniden denenmez; art arda hatalarda bekleme ikiye katlanır.</summary>
    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper limit for the doubled delay: 30, 60, 120 and 240 seconds, then 300 seconds for every
    /// further consecutive failure.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ILogger<QrMenuCloudPublisher> _log;
    /// <summary>
    /// Last digest written to the outbox for each branch id. It is held in memory only, so a new
    /// instance or a Reset causes the next run to write every branch again.
    /// </summary>
    private readonly Dictionary<string, string> _lastHash = new(StringComparer.Ordinal);
    /// <summary>
    /// Every read and write of _lastHash and _backoff takes this lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Şube başına hata sönümleme: art arda başarısızlıkta bekleme artar. Kilitle korunur.</summary>
    private readonly Dictionary<string, (DateTimeOffset RetryAt, TimeSpan Delay)> _backoff = new(StringComparer.Ordinal);

    public QrMenuCloudPublisher(IDbConnectionFactory factory, SqlDialect dialect, ILogger<QrMenuCloudPublisher> log)
    {
        _factory = factory;
        _dialect = dialect;
        _log = log;
    }

    /// <summary>
    /// Forgets all digests and retry delays. The next publish then writes an event for every branch
    /// that succeeds and retries failed branches immediately.
    /// </summary>
    public void Reset()
    {
        lock (_gate) { _lastHash.Clear(); _backoff.Clear(); }
    }

    /// <summary>Bütün şubeleri değerlendirir; içeriği değişmeyen şubeler için olay yazılmaz.</summary>
    public Task<int> PublishDueAsync(AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
        => PublishAsync(scope, now, allBranches: true, ct);

    /// <summary>
    /// Şubeleri yayınlar (<paramref name="allBranches"/> değilse yalnız bekleyen isteği olanları) ve yazılan
    /// olay sayısını döner. Başarısız şubelerin istekleri silinmez.
    /// </summary>
    public async Task<int> PublishAsync(AuthenticatedScope scope, DateTimeOffset now, bool allBranches, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Pending requests are read first. In the pending-only mode an empty list returns 0 before
        // the branch query runs.
        var pending = await QrMenuPublishRequests.ReadPendingAsync(conn, scope.TenantId, ct);
        if (!allBranches && pending.Count == 0) return 0;
        // Only branches that are not deleted are evaluated, in creation order.
        var branches = (await conn.QueryAsync<(string Id, string Name)>(new CommandDefinition("SELECT id, name FROM branches WHERE tenant_id=@TenantId AND deleted_at IS NULL ORDER BY created_at",
                new { TenantId = scope.TenantId }, cancellationToken: ct))).ToList();
        // Yalnız bekleyen isteği olan şubeler değerlendirilir.
        if (!allBranches)
        {
            // Requests for branch ids missing from this list are not evaluated, but they are still
            // cleared at the end because they never enter the failed set.
            var wanted = pending.Select(p => p.BranchId).ToHashSet(StringComparer.Ordinal);
            branches = branches.Where(b => wanted.Contains(b.Id)).ToList();
        }
        // Counts only branches that actually wrote an event; branches whose content is unchanged
        // return false and are not counted.
        var written = 0;
        var failed = new HashSet<string>(StringComparer.Ordinal);   // bu kere başarısız olanlar: işaretleri silinmez
        foreach (var (branchId, branchName) in branches)
        {
            // Cancellation propagates out of the loop before the clearing step, so none of the
            // pending requests are cleared.
            ct.ThrowIfCancellationRequested();
            // Bekleme süresindeki şube yeniden denenmez, işareti kalır.
            if (InBackoff(branchId, now))
            {
                // A branch still waiting out its delay counts as failed so that its pending
                // request survives for a later run.
                failed.Add(branchId);
                continue;
            }
            try
            {
                // Passes force: false, so the digest comparison decides whether an event is
                // written.
                if (await PublishBranchAsync(conn, scope, branchId, branchName, now, force: false, ct)) written++;
                // Any success, including an unchanged digest, resets the branch's delay chain.
                lock (_gate) _backoff.Remove(branchId);   // başarılıyı sıfırla
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(branchId);
                TimeSpan delay;
                bool first;
                lock (_gate)
                {
                    first = !_backoff.TryGetValue(branchId, out var prev);
                    // On the first failure the delay is 30 s. After that it doubles the previous
                    // delay up to the cap; for example, a previous 240 s gives min(480 s, 300 s) =
                    // 300 s. RetryAt is now plus that delay.
                    delay = first ? MinBackoff : TimeSpan.FromTicks(Math.Min(prev.Delay.Ticks * 2, MaxBackoff.Ticks));
                    _backoff[branchId] = (now + delay, delay);
                }
                // Only the first failure in a chain is logged as a warning; repeats go to Debug to
                // avoid flooding the log.
                if (first)
                    _log.LogWarning(ex, "QR menü bulut yayını şube {Branch} için başarısız; {Delay} sn sonra yeniden denenecek (sonraki denemeler Debug).", branchId, (int)delay.TotalSeconds);
                else
                    _log.LogDebug(ex, "QR menü bulut yayını şube {Branch} için yine başarısız; {Delay} sn sonra yeniden denenecek.", branchId, (int)delay.TotalSeconds);
            }
        }
        // Requests for failed or still-delayed branches stay pending and are picked up by a later
        // run.
        foreach (var p in pending) if (!failed.Contains(p.BranchId)) await QrMenuPublishRequests.ClearAsync(conn, p, ct);
        return written;
    }

    /// <summary>
    /// A branch becomes eligible again once now reaches RetryAt, because the comparison is strictly
    /// greater-than.
    /// </summary>
    private bool InBackoff(string branchId, DateTimeOffset now)
    {
        lock (_gate) return _backoff.TryGetValue(branchId, out var e) && e.RetryAt > now;
    }

    /// <summary>
    /// Bir şubeyi yayınlar (içerik özeti değiştiyse — ya da <paramref name="force"/> ise). Olayın kimliği
    /// şubeden, içerik özetinden ve zamandan türetilir.
    /// </summary>
    public async Task<bool> PublishBranchAsync(System.Data.IDbConnection conn, AuthenticatedScope scope,
        string branchId, string branchName, DateTimeOffset now, bool force, CancellationToken ct)
    {
        // Only enabled, non-deleted configs are loaded, so every payload below carries IsEnabled =
        // true. Ordering by label and id keeps the Configs list in the same order from run to run,
        // which matters for the digest.
        var configs = (await conn.QueryAsync<ConfigRow>(new CommandDefinition(
            """
            SELECT q.id, q.token, q.label, q.table_id, t.name AS table_name, h.name AS table_hall_name, vh.name AS venue_hall_name, q.menu_id,
                   q.is_enabled, q.auto_accept, q.ordering_enabled, q.service_calls_enabled,
                   q.scope AS raw_scope, q.hall_id
              FROM restaurant_qr_configs q
              LEFT JOIN restaurant_tables t ON t.id = q.table_id
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
              LEFT JOIN restaurant_halls vh ON vh.id = q.hall_id
             WHERE q.tenant_id=@TenantId AND q.branch_id=@BranchId AND q.deleted_at IS NULL AND q.is_enabled = 1
             ORDER BY q.label, q.id
            """,
            new { TenantId = scope.TenantId, BranchId = branchId }, cancellationToken: ct))).ToList();

        // Her çözülmüş menü bir kez kurulur; QR ayarları anahtarıyla ona bağlanır.
        var menus = new Dictionary<string, object>(StringComparer.Ordinal);     // menuId(ya da ALL) → paket
        // Menu names are stored per key so that later configs sharing a menu reuse the name
        // without another query.
        var menuNames = new Dictionary<string, string?>(StringComparer.Ordinal);
        var configPayloads = new List<object>(configs.Count);
        // Çevrilecek sahiplerin referansları.
        var translationRefs = new HashSet<(string OwnerType, string OwnerId)>();
        // Sold-out products are loaded lazily, at most once per branch call, and shared by all
        // menus.
        HashSet<string>? soldOut = null;
        foreach (var c in configs)
        {
            // Venue configs resolve their menu by hall with no table; table configs resolve by
            // table with no hall.
            var venue = c.scope == "VENUE";
            var menuId = await QrMenuResolver.ResolveMenuIdAsync(conn, null, branchId, c.menu_id,
                venue ? null : c.table_id, now, ct, venue ? c.hall_id : null);
            // A null resolved menu id maps to the shared key "ALL", so all configs without a
            // specific menu point to one package.
            var key = menuId ?? "ALL";
            if (!menus.ContainsKey(key))
            {
                // This block runs once per distinct key; configs that resolve to an already built
                // menu skip all of these queries.
                var products = await QrMenuResolver.LoadProductsAsync(conn, null, scope.TenantId, branchId, menuId, null, ct);
                var categories = await QrMenuResolver.BuildCategoriesAsync(conn, null, scope.TenantId, menuId, products, ct);
                var branding = await QrMenuBranding.LoadAsync(conn, null, scope.TenantId, branchId, ct);
                var brandAccent = branding?.AccentColor;
                var menuName = menuId is null
                    ? null
                    : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT name FROM restaurant_menus WHERE id=@Id", new { Id = menuId }, cancellationToken: ct));
                menuNames[key] = menuName;
                var (groupsByProduct, groupDict) = await QrMenuEnrichment.LoadModifierGroupsAsync(conn, null, scope.TenantId, products, ct);
                var happyHour = await QrMenuEnrichment.LoadHappyHourAsync(conn, null, scope.TenantId, branchId, products, now, TimeZoneInfo.Local, ct);
                soldOut ??= await QrMenuEnrichment.LoadSoldOutAsync(conn, null, _dialect, scope.TenantId, now, ct);
                // A non-null local copy captured by the product projection below.
                var soldSet = soldOut;
                // Collects the owner references that need translations: the menu, its categories,
                // products, modifier groups and options. Duplicates across menus collapse in the
                // set.
                if (menuId is not null) translationRefs.Add(("menu", menuId));
                foreach (var (categoryId, _) in categories) translationRefs.Add(("category", categoryId));
                foreach (var p in products) translationRefs.Add(("product", p.id));
                foreach (var g in groupDict.Values)
                {
                    translationRefs.Add(("modifier_group", g.Id));
                    foreach (var o in g.Options) translationRefs.Add(("modifier_option", o.Id));
                }
                menus[key] = new
                {
                    Id = key,
                    Name = menuName,
                    Categories = categories.Select(x => new { Id = x.Item1, Name = x.Item2 }).ToList(),
                    Products = products.Select(p =>
                    {
                        // Products without a happy-hour entry get 0, so the discount leaves their
                        // price unchanged and OriginalPrice stays null.
                        var pct = happyHour.GetValueOrDefault(p.id);
                        return new
                        {
                            Id = p.id,
                            Name = p.DisplayName,
                            CategoryId = p.category_id,
                            Unit = p.unit,
                            Price = p.CustomerPrice(QrMenuEnrichment.ApplyHappyHour(p.EffectivePrice, pct)),
                            // İndirim sürerken asıl fiyat da gider.
                            OriginalPrice = pct > 0 ? p.CustomerPrice(p.EffectivePrice) : (long?)null,
                            Description = p.description,
                            ModifierGroupIds = groupsByProduct.TryGetValue(p.id, out var gs) ? gs : null,
                            IsSoldOut = soldSet.Contains(p.id),
                            Allergens = p.Allergens,
                            DietTags = p.DietTags,
                            CaloriesKcal = p.CaloriesKcal,
                            PrepMinutes = p.PrepMinutes,
                            Featured = p.Featured,
                        };
                    }).ToList(),
                    ModifierGroups = groupDict.Values.Select(g => new
                    {
                        Id = g.Id,
                        Name = g.Name,
                        SelectionType = g.SelectionType,
                        MinSelect = g.MinSelect,
                        MaxSelect = g.MaxSelect,
                        Options = g.Options.Select(o => new { Id = o.Id, Name = o.Name, PriceDelta = o.PriceDelta, IsDefault = o.IsDefault }).ToList(),
                    }).ToList(),
                    BrandAccent = brandAccent is null ? null : new { AccentColor = brandAccent },
                    Suggestions = QrMenuSuggestions.ToPayload(await QrMenuSuggestions.LoadAsync(conn, null, scope.TenantId, branchId,
                        products.Select(x => x.id).ToHashSet(StringComparer.Ordinal), ct)),
                };
            }
            // Venue configs have no single table. HasTable is still set to true, and the table
            // list is sent only when ordering is enabled; otherwise it is null.
            if (venue)
            {
                // Mekân paketi — masalar yalnız sipariş açıkken yollanır.
                var tables = c.ordering_enabled != 0
                    ? (await QrVenueTables.LoadAsync(conn, null, scope.TenantId, branchId, c.hall_id, ct))
                        .Select(t => new { Id = t.Id, Name = t.Name, HallName = t.HallName }).ToList()
                    : null;
                configPayloads.Add(new
                {
                    Id = c.id,
                    Token = c.token,
                    Label = c.label,
                    TableId = (string?)null,
                    TableName = (string?)null,
                    HallName = c.hall_name,
                    MenuId = key,
                    MenuName = menuNames[key],
                    HasTable = true,
                    IsEnabled = true,
                    OrderingEnabled = c.ordering_enabled != 0,
                    ServiceCallsEnabled = c.service_calls_enabled != 0,
                    AutoAccept = c.auto_accept != 0,
                    Scope = "VENUE",
                    HallId = c.hall_id,
                    Tables = tables,
                });
            }
            else
            {
                // Table configs carry their own table, and HasTable follows whether a table id is
                // set.
                configPayloads.Add(new
                {
                    Id = c.id,
                    Token = c.token,
                    Label = c.label,
                    TableId = c.table_id,
                    TableName = c.table_name,
                    HallName = c.hall_name,
                    MenuId = key,
                    MenuName = menuNames[key],
                    HasTable = c.table_id is not null,
                    IsEnabled = true,
                    OrderingEnabled = c.ordering_enabled != 0,
                    ServiceCallsEnabled = c.service_calls_enabled != 0,
                    AutoAccept = c.auto_accept != 0,
                });
            }
        }
        // Güvenlik ayarı, saat dilimi ve hesap isteme düğmesi de bu olayın içindedir.
        var security = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, branchId, ct);
        // Windows zone ids are converted to IANA ids; when conversion fails (for example, the id
        // is already IANA), the local id is used as it is.
        var windowIana = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)
            ? iana : TimeZoneInfo.Local.Id;
        var checkEnabled = await RestaurantFloorEndpoints.IsCheckRequestEnabledAsync(conn, null, branchId, ct);
        var security2 = new
        {
            RequireOpenTable = security.RequireOpenTable,
            SessionHours = security.SessionHours,
            OrderWindowFrom = security.OrderWindowFrom,
            OrderWindowUntil = security.OrderWindowUntil,
            TimeZone = windowIana,
            CheckRequestEnabled = checkEnabled,
        };
        // No translations are loaded when nothing was collected, for example when the branch has
        // no enabled configs.
        var translations = translationRefs.Count == 0 ? ContentTranslationSet.Empty
            : await ContentTranslationSet.LoadOrEmptyAsync(conn, null, scope.TenantId, _log, ct);
        // Trims the translation set to the byte budget. A null result means the event carries no
        // translations at all.
        var publishedRefs = FitTranslations(translations, translationRefs, branchId, configPayloads, menus.Values.ToList(), security2);
        // The digest leaves out GeneratedAt, so it changes only when content changes, not on each
        // run.
        var hash = QrMenuDigest.Full(new
        {
            BranchId = branchId,
            BranchName = branchName,
            Configs = configPayloads,
            Menus = menus.Values.ToList(),
            Security = security2,
            Translations = publishedRefs,
        });
        string? previous;
        lock (_gate) previous = _lastHash.GetValueOrDefault(branchId);
        // Unchanged content writes nothing unless the caller forces a publish.
        if (!force && previous == hash) return false;
        var payload = new
        {
            BranchId = branchId,
            BranchName = branchName,
            GeneratedAt = now,
            ContentHash = hash,
            Configs = configPayloads,
            Menus = menus.Values.ToList(),
            Security = security2,
            Translations = publishedRefs,
        };
        // Including the millisecond timestamp gives a forced republish of identical content a
        // different event id than the earlier one.
        var eventId = Ulid.Derive(PublishEvent, $"{branchId}:{hash}:{now.ToUnixTimeMilliseconds()}");
        await OutboxWriter.WriteAsync(conn, null, _dialect, new OutboxEnvelope(
            eventId,
            scope.TenantId,
            branchId,
            scope.TerminalId,
            Aggregate,
            branchId,
            PublishEvent,
            1,
            now.ToUnixTimeSeconds(),
            OutboxWriter.Serialize(payload),
            now,
            null,
            null,
            true), ct);
        // The digest is recorded only after the outbox write returns. If the write throws, the old
        // digest remains and the next attempt writes again.
        lock (_gate) _lastHash[branchId] = hash;
        _log.LogInformation("QR menü bulut yayını: şube {Branch}, {Configs} QR, {Menus} menü, özet {Hash}",
            branchId, configs.Count, menus.Count, hash[..8]);
        return true;
    }

    /// <summary>
    /// Returns the sent_at of the most recently created publish event with status 'Sent' for the
    /// branch. It returns null when no such row exists or the text does not parse.
    /// </summary>
    public static async Task<DateTimeOffset?> LoadLastPublishedAtAsync(System.Data.IDbConnection conn, SqlDialect dialect,
        string tenantId, string branchId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT " + dialect.TimestampAsText("sent_at") + """
             FROM outbox_events
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND status = 'Sent' AND event_type = @EventType AND sent_at IS NOT NULL
             ORDER BY created_at DESC LIMIT 1
            """, new { TenantId = tenantId, BranchId = branchId, EventType = PublishEvent }, cancellationToken: ct));
        // The text is parsed as UTC when it has no offset; a null string fails parsing and yields
        // null.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;
    }

    /// <summary>
    /// Çevirileri olay bütçesine sığdırır: önce geniş, sonra dar alt küme denenir; hiçbiri sığmazsa çeviri
    /// yayınlanmaz.
    /// </summary>
    private Dictionary<string, Dictionary<string, LocalizedText>>? FitTranslations(ContentTranslationSet set,
        IReadOnlyCollection<(string OwnerType, string OwnerId)> refs, string branchId, object configs, object menus, object security)
    {
        // An empty set skips the size measurement entirely.
        if (set.IsEmpty) return null;
        // The shell measured here contains BranchId, Configs, Menus and Security. Its UTF-8 size
        // is computed once and added to each candidate subset's size.
        var shellBytes = Encoding.UTF8.GetByteCount(OutboxWriter.Serialize(new
        {
            BranchId = branchId,
            Configs = configs,
            Menus = menus,
            Security = security,
        }));
        // Tries the wide subset first, then the narrow one. With a 200 KB shell, a 50 KB wide
        // subset totals 250 KB, which is over the 245,760-byte budget, so the narrow subset is
        // tried next.
        foreach (var wide in new[] { true, false })
        {
            var subset = set.Subset(refs, wide);
            // A null subset ends the search immediately with no translations.
            if (subset is null) return null;
            if (shellBytes + Encoding.UTF8.GetByteCount(OutboxWriter.Serialize(subset)) <= TranslationPayloadBudgetBytes)
                return subset;
        }
        // Reached only when neither subset fits; the menu then goes out without translations.
        _log.LogWarning("QR menü bulut yayını: şube {Branch} çevirileri olay boyutu sınırına sığmadı; bulut menüsü Türkçe yayınlanıyor.", branchId);
        return null;
    }

    /// <summary>
    /// Property names match the SQL column aliases so the query can map onto this record. The flag
    /// columns are read as long values and treated as true when they are not 0.
    /// </summary>
    private sealed record ConfigRow(
        string id,
        string token,
        string label,
        string? table_id,
        string? table_name,
        string? table_hall_name,
        string? venue_hall_name,
        string menu_id,
        long is_enabled,
        long auto_accept,
        long ordering_enabled,
        long service_calls_enabled,
        string? raw_scope,
        string? hall_id)
    {
        /// <summary>Geçerli kapsam <see cref="QrScopes.Effective"/> kuralıyla belirlenir.</summary>
        public string scope => QrScopes.Effective(raw_scope, table_id);
        /// <summary>
        /// Prefers the hall of the config's table and falls back to the config's own hall, which is
        /// used for venue configs.
        /// </summary>
        public string? hall_name => table_hall_name ?? venue_hall_name;
    }
}
