/*
 * Stores kiosk bundle definitions (a bundle with ordered slots, each slot holding product options)
 * in three tables, and prices a cart group against one bundle. ListAsync reads a tenant's bundle
 * rows, then their slots and options in two batched IN queries, and builds the nested records in
 * memory; GetAsync reuses it to fetch one bundle. UpsertAsync validates the request, then in one
 * transaction inserts or updates the bundle row, replaces all of its slots and options, commits,
 * and reads the result back on the same connection. DeleteAsync only soft-deletes. PriceGroup is
 * static and never touches the database.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Kiosk5 menüleri / set butonları: veri modeli (product_bundles, product_bundle_slots [kademeler],
/// product_bundle_slot_options [seçenekler]) + sepette gruplandırılmış kalem üzerinden fiyatlama.
///
/// Tenant izolasyonu: WHERE tenant_id ile. Para MINOR; indirim BASIS_POINTS ile.
/// </summary>
public sealed class KioskBundleService
{
    /// <summary>
    /// Values stored in price_mode. PriceGroup applies the discount formula only for DISCOUNT, and
    /// any other mode takes the fixed-price branch.
    /// </summary>
    public const string PriceModeFixed = "FIXED";
    public const string PriceModeDiscount = "DISCOUNT";

    /// <summary>
    /// Used only by UpsertAsync and DeleteAsync, which open their own connections. ListAsync and
    /// GetAsync run on the caller's connection instead.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the SQL that reads valid_from and valid_until as text, which Parse then turns into
    /// UTC values.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Source of "now" for the active-window filter, new ULIDs, created_at, updated_at and
    /// deleted_at.
    /// </summary>
    private readonly TimeProvider _clock;

    public KioskBundleService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory; _dialect = dialect; _clock = clock;
    }

    /// <summary>
    /// FixedPriceMinor matters only in FIXED mode and DiscountBp only in DISCOUNT mode. RowVersion
    /// starts at 1 and is raised by every update and soft delete.
    /// </summary>
    public sealed record BundleDefinition(
        string Id, string TenantId, string? BranchId, string Name, string? Description, string? ImageFileName,
        string PriceMode, long FixedPriceMinor, int DiscountBp, bool IsActive, long SortOrder,
        DateTimeOffset? ValidFrom, DateTimeOffset? ValidUntil, IReadOnlyList<SlotDefinition> Slots, long RowVersion);

    /// <summary>
    /// MinSelect and MaxSelect bound how many cart lines PriceGroup may assign to this slot.
    /// </summary>
    public sealed record SlotDefinition(
        string Id, string Name, long SortOrder, int MinSelect, int MaxSelect, IReadOnlyList<SlotOptionDefinition> Options);

    /// <summary>
    /// PriceDeltaMinor is added to the product's current price when a line matches. In FIXED mode
    /// it is also added to the fixed price. IsDefault plays no part in pricing.
    /// </summary>
    public sealed record SlotOptionDefinition(
        string Id, string ProductId, long PriceDeltaMinor, bool IsDefault, long SortOrder);

    // ---- Repo satırları (SQL alias'ları ile eşleşir) ----
    private sealed class BundleRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string? BranchId { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? ImageFileName { get; set; }
        public string PriceMode { get; set; } = KioskBundleService.PriceModeFixed;
        public long FixedPriceMinor { get; set; }
        /// <summary>
        /// Numeric columns are read as long here and narrowed to int or bool when ListAsync builds
        /// the records.
        /// </summary>
        public long DiscountBp { get; set; }
        public long IsActive { get; set; }
        public long SortOrder { get; set; }
        /// <summary>
        /// Timestamps arrive as text through the dialect expression and are parsed by Parse. Null
        /// or empty text means an open bound.
        /// </summary>
        public string? ValidFromText { get; set; }
        public string? ValidUntilText { get; set; }
        public long RowVersion { get; set; }
    }
    private sealed class SlotRow
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Used only to group slots under their bundle in ListAsync.
        /// </summary>
        public string BundleId { get; set; } = "";
        public string Name { get; set; } = "";
        public long SortOrder { get; set; }
        public long MinSelect { get; set; }
        public long MaxSelect { get; set; }
    }
    private sealed class OptionRow
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Used only to group options under their slot in ListAsync.
        /// </summary>
        public string SlotId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public long PriceDeltaMinor { get; set; }
        public long IsDefault { get; set; }
        public long SortOrder { get; set; }
    }

    /// <summary>
    /// A null branchId returns bundles of every branch. A non-null branchId returns that branch's
    /// bundles plus those with no branch. Soft-deleted rows are always excluded.
    /// </summary>
    public async Task<IReadOnlyList<BundleDefinition>> ListAsync(
        IDbConnection conn, string tenantId, string? branchId, bool onlyActive, CancellationToken ct)
    {
        // The branch filter is appended only when branchId is given, yet BranchId is always passed
        // as a parameter.
        var sql = $"""
            SELECT id AS "Id", tenant_id AS "TenantId", branch_id AS "BranchId", name AS "Name", description AS "Description",
                   image_file_name AS "ImageFileName", price_mode AS "PriceMode", fixed_price_minor AS "FixedPriceMinor",
                   discount_bp AS "DiscountBp", is_active AS "IsActive", sort_order AS "SortOrder",
                   {_dialect.TimestampAsText("valid_from")} AS "ValidFromText", {_dialect.TimestampAsText("valid_until")} AS "ValidUntilText",
                   row_version AS "RowVersion"
              FROM product_bundles
             WHERE tenant_id=@TenantId AND deleted_at IS NULL
               {(branchId is null ? "" : "AND (branch_id IS NULL OR branch_id=@BranchId)")}
             ORDER BY sort_order, name
            """;
        var rows = (await conn.QueryAsync<BundleRow>(new CommandDefinition(sql,
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct))).ToList();

        // Filtering happens in memory. A bundle stays only if is_active is nonzero and now lies
        // inside [valid_from, valid_until], both ends inclusive, with a missing bound treated as
        // open. For example, valid_until equal to now still passes.
        if (onlyActive)
        {
            var now = _clock.GetUtcNow();
            rows = rows.Where(r => r.IsActive != 0
                && (Parse(r.ValidFromText) is not { } from || from <= now)
                && (Parse(r.ValidUntilText) is not { } until || until >= now)).ToList();
        }
        // Returning here avoids running the slot query with an empty IN list.
        if (rows.Count == 0) return Array.Empty<BundleDefinition>();

        var ids = rows.Select(r => r.Id).ToArray();
        // Slots come back ordered by sort_order. GroupBy keeps that order within each group, so
        // each bundle's slot list stays sorted.
        var slots = (await conn.QueryAsync<SlotRow>(new CommandDefinition("""
            SELECT id AS "Id", bundle_id AS "BundleId", name AS "Name", sort_order AS "SortOrder", min_select AS "MinSelect", max_select AS "MaxSelect"
              FROM product_bundle_slots WHERE bundle_id IN @Ids ORDER BY sort_order
            """, new { Ids = ids }, cancellationToken: ct))).ToList();
        var slotIds = slots.Select(s => s.Id).ToArray();
        // When no bundle has slots, the options query is skipped for the same empty-IN reason.
        var optsList = slotIds.Length == 0
            ? new List<OptionRow>()
            : (await conn.QueryAsync<OptionRow>(new CommandDefinition("""
            SELECT id AS "Id", slot_id AS "SlotId", product_id AS "ProductId", price_delta_minor AS "PriceDeltaMinor", is_default AS "IsDefault", sort_order AS "SortOrder"
              FROM product_bundle_slot_options WHERE slot_id IN @Ids ORDER BY sort_order
            """, new { Ids = slotIds }, cancellationToken: ct))).ToList();

        // Ids are compared ordinally, so lookups are case-sensitive.
        var optionsBySlot = optsList.GroupBy(o => o.SlotId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<SlotOptionDefinition>)g.Select(o => new SlotOptionDefinition(
                    o.Id, o.ProductId, o.PriceDeltaMinor, o.IsDefault != 0, o.SortOrder)).ToList(), StringComparer.Ordinal);
        // A slot with no option rows gets an empty option list rather than being dropped.
        var slotsByBundle = slots.GroupBy(s => s.BundleId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<SlotDefinition>)g.Select(s => new SlotDefinition(
                    s.Id, s.Name, s.SortOrder, (int)s.MinSelect, (int)s.MaxSelect,
                    optionsBySlot.TryGetValue(s.Id, out var os) ? os : Array.Empty<SlotOptionDefinition>())).ToList(), StringComparer.Ordinal);

        // Output keeps the SQL order (sort_order, then name). A bundle without slots gets an empty
        // slot list.
        return rows.Select(r => new BundleDefinition(
            r.Id, r.TenantId, r.BranchId, r.Name, r.Description, r.ImageFileName, r.PriceMode,
            r.FixedPriceMinor, (int)r.DiscountBp, r.IsActive != 0, r.SortOrder,
            Parse(r.ValidFromText), Parse(r.ValidUntilText),
            slotsByBundle.TryGetValue(r.Id, out var ss) ? ss : Array.Empty<SlotDefinition>(), r.RowVersion)).ToList();
    }

    /// <summary>Admin girdisi (id verilirse güncelleme, yoksa yeni). Kademe/seçenek id'leri yoksa üretilir.</summary>
    public sealed record BundleUpsertRequest(
        string? Id, string? BranchId, string Name, string? Description, string? ImageFileName,
        string? PriceMode, long? FixedPriceMinor, int? DiscountBp, bool? IsActive, long? SortOrder,
        DateTimeOffset? ValidFrom, DateTimeOffset? ValidUntil, IReadOnlyList<SlotUpsertRequest> Slots);
    /// <summary>
    /// A null MinSelect or MaxSelect defaults to 1, and a null SortOrder becomes the slot's
    /// position in the list.
    /// </summary>
    public sealed record SlotUpsertRequest(
        string? Id, string Name, long? SortOrder, int? MinSelect, int? MaxSelect, IReadOnlyList<SlotOptionUpsertRequest> Options);
    /// <summary>
    /// A null delta becomes 0, a null IsDefault becomes false, and a null SortOrder becomes the
    /// option's position within its slot.
    /// </summary>
    public sealed record SlotOptionUpsertRequest(
        string? Id, string ProductId, long? PriceDeltaMinor, bool? IsDefault, long? SortOrder);

    /// <summary>
    /// Returns the stored definition as read back after the commit, including the RowVersion
    /// produced by the database.
    /// </summary>
    public async Task<BundleDefinition> UpsertAsync(
        AuthenticatedScope scope, BundleUpsertRequest request, CancellationToken ct)
    {
        Validate(request);
        var now = _clock.GetUtcNow();
        // Every statement below shares this transaction. Work not yet committed is discarded when
        // tx is disposed, for example if an insert throws.
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // A given id is trimmed and reused. Otherwise a new ULID is generated from the same "now"
        // used for the timestamps.
        var id = !string.IsNullOrWhiteSpace(request.Id) ? request.Id!.Trim() : Drabeno.LocalCore.Domain.Ulid.NewUlid(now);
        // This check ignores deleted_at, so upserting the id of a soft-deleted bundle takes the
        // UPDATE path, which clears deleted_at and revives it.
        var exists = (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM product_bundles WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = id, scope.TenantId }, tx, cancellationToken: ct))) > 0;

        // Applies the defaults: FIXED mode, price 0, 0 bp, active, sort 0. A blank BranchId is
        // stored as null, and the validity times are converted to UTC.
        var p = new
        {
            Id = id,
            scope.TenantId,
            BranchId = !string.IsNullOrWhiteSpace(request.BranchId) ? request.BranchId : null,
            Name = request.Name.Trim(),
            request.Description,
            request.ImageFileName,
            PriceMode = request.PriceMode ?? KioskBundleService.PriceModeFixed,
            FixedPriceMinor = request.FixedPriceMinor ?? 0L,
            DiscountBp = request.DiscountBp ?? 0,
            IsActive = (request.IsActive ?? true) ? 1 : 0,
            SortOrder = request.SortOrder ?? 0L,
            ValidFrom = request.ValidFrom?.ToUniversalTime(),
            ValidUntil = request.ValidUntil?.ToUniversalTime(),
            Now = now,
        };

        // A new row starts at row_version 1, with created_at and updated_at both set to now.
        if (!exists)
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO product_bundles (id, tenant_id, branch_id, name, description, image_file_name, price_mode, fixed_price_minor, discount_bp,
                                             is_active, sort_order, valid_from, valid_until, created_at, updated_at, row_version)
                VALUES (@Id, @TenantId, @BranchId, @Name, @Description, @ImageFileName, @PriceMode, @FixedPriceMinor, @DiscountBp,
                        @IsActive, @SortOrder, @ValidFrom, @ValidUntil, @Now, @Now, 1)
                """, p, tx, cancellationToken: ct));
        else
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE product_bundles SET branch_id=@BranchId, name=@Name, description=@Description, image_file_name=@ImageFileName,
                       price_mode=@PriceMode, fixed_price_minor=@FixedPriceMinor, discount_bp=@DiscountBp, is_active=@IsActive,
                       sort_order=@SortOrder, valid_from=@ValidFrom, valid_until=@ValidUntil, updated_at=@Now, deleted_at=NULL,
                       row_version=row_version+1
                 WHERE id=@Id AND tenant_id=@TenantId
                """, p, tx, cancellationToken: ct));

        // Kademe/seçenekleri tam değiştir (küçük veri; bütünlük/şema basitliği için delete+insert).
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM product_bundle_slot_options WHERE slot_id IN (SELECT id FROM product_bundle_slots WHERE bundle_id=@Id)", new { Id = id }, tx, cancellationToken: ct));
        // Slots are deleted only after their options, because the options DELETE finds its rows
        // through a subquery on this table.
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM product_bundle_slots WHERE bundle_id=@Id", new { Id = id }, tx, cancellationToken: ct));
        // Default sort order is the slot's index in the request, so an unsorted request keeps its
        // given order.
        var sIndex = 0;
        foreach (var slot in request.Slots)
        {
            // Reusing a request slot id is possible because the old rows were removed above.
            var slotId = !string.IsNullOrWhiteSpace(slot.Id) ? slot.Id!.Trim() : Drabeno.LocalCore.Domain.Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO product_bundle_slots (id, bundle_id, name, sort_order, min_select, max_select) VALUES (@Id, @BundleId, @Name, @SortOrder, @MinSelect, @MaxSelect)",
                new { Id = slotId, BundleId = id, Name = slot.Name.Trim(), SortOrder = slot.SortOrder ?? sIndex, MinSelect = slot.MinSelect ?? 1, MaxSelect = slot.MaxSelect ?? 1 },
                tx, cancellationToken: ct));
            // Option positions restart at 0 for each slot.
            var oIndex = 0;
            foreach (var option in slot.Options)
            {
                var optId = !string.IsNullOrWhiteSpace(option.Id) ? option.Id!.Trim() : Drabeno.LocalCore.Domain.Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO product_bundle_slot_options (id, slot_id, product_id, price_delta_minor, is_default, sort_order) VALUES (@Id, @SlotId, @ProductId, @PriceDeltaMinor, @IsDefault, @SortOrder)",
                    new
                    {
                        Id = optId, SlotId = slotId, option.ProductId,
                        PriceDeltaMinor = option.PriceDeltaMinor ?? 0L,
                        IsDefault = (option.IsDefault ?? false) ? 1 : 0,
                        SortOrder = option.SortOrder ?? oIndex,
                    }, tx, cancellationToken: ct));
                oIndex++;
            }
            sIndex++;
        }

        // The commit comes first, so the read-back below runs outside the transaction on the same
        // connection.
        tx.Commit();
        // GetAsync loads every bundle of the tenant and picks this id. The exception is raised
        // only if the row cannot be found after commit.
        return await GetAsync(conn, scope.TenantId, id, ct) ?? throw new InvalidOperationException("bundle_missing");
    }

    /// <summary>
    /// Performs a soft delete: the bundle is marked deleted and inactive, and its slots and options
    /// are left in place. Returns true only when exactly one row changed, so an unknown id, another
    /// tenant's id or an already deleted bundle all give false.
    /// </summary>
    public async Task<bool> DeleteAsync(AuthenticatedScope scope, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE product_bundles SET deleted_at=@Now, is_active=0, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId, Now = _clock.GetUtcNow() }, cancellationToken: ct));
        return n == 1;
    }

    /// <summary>
    /// Ignores the active flag, the validity window and the branch, so inactive or expired bundles
    /// are still found. It loads the whole tenant list and then filters by Id.
    /// </summary>
    public async Task<BundleDefinition?> GetAsync(IDbConnection conn, string tenantId, string id, CancellationToken ct)
    {
        var list = await ListAsync(conn, tenantId, null, false, ct);
        return list.FirstOrDefault(b => b.Id == id);
    }

    /// <summary>
    /// Defaults are applied here exactly as UpsertAsync applies them. For example, MinSelect 2 with
    /// a null MaxSelect gives max 1, so the request is rejected.
    /// </summary>
    private static void Validate(BundleUpsertRequest r)
    {
        // The 120-character limit is checked on the untrimmed name.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 120)
            throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "Menü adı 1–120 karakter olmalı.");
        if (r.PriceMode is not (null or PriceModeFixed or PriceModeDiscount))
            throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "priceMode FIXED | DISCOUNT.");
        // A null FixedPriceMinor passes and is later stored as 0.
        if (r.FixedPriceMinor is < 0) throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "fixedPriceMinor negatif olamaz.");
        // Basis points, so 10000 equals a 100% discount.
        if (r.DiscountBp is < 0 or > 10_000) throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "discountBp 0–10000.");
        // Guarantees the Slots list is non-null and non-empty before UpsertAsync iterates it.
        if (r.Slots is null || r.Slots.Count == 0 || r.Slots.Count > 8)
            throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "1–8 kademe gerekli.");
        foreach (var slot in r.Slots)
        {
            if (string.IsNullOrWhiteSpace(slot.Name)) throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "Kademe adı boş olamaz.");
            var min = slot.MinSelect ?? 1; var max = slot.MaxSelect ?? 1;
            if (min < 0 || max < 1 || min > max) throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "Kademe min/max seçim tutarsız.");
            if (slot.Options is null || slot.Options.Count == 0 || slot.Options.Count > 30)
                throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "Kademede 1–30 seçenek olmalı.");
            // Only emptiness is checked. The product is not looked up, and duplicate products are
            // allowed.
            if (slot.Options.Any(o => string.IsNullOrWhiteSpace(o.ProductId)))
                throw new KioskValidationException("KIOSK_BUNDLE_INVALID", "Seçenek ürün kimliği boş olamaz.");
        }
    }

    // ---- Sepette grup indirimi ----

    /// <summary>Bundle-tipli bir sepet grubunu fiyatlar. Satırlar bundle kademelerine uymuyorsa ya da
    /// bir satırın adedi 1 değilse Valid=false.
    ///  - FIXED: grup fiyatı = fixedPriceMinor + Σ(seçilen seçeneklerin priceDeltaMinor).
    ///  - DISCOUNT: grup fiyatı = bileşen toplamı − bileşen toplamı × discountBp / 10000.
    /// Bileşen fiyatı = max(0, şimdiki fiyat + priceDeltaMinor). Tasarruf (bileşen toplamı − grup fiyatı,
    /// en az 0) satırlara bileşen fiyatlarıyla orantılı dağıtılır.</summary>
    public static KioskBundleService.GroupPricing PriceGroup(
        KioskBundleService.BundleDefinition bundle,
        IReadOnlyList<(string ProductId, long Count, long CurrentMinor)> lines)
    {
        // Used only to produce one zero per line when there is nothing to allocate.
        var indexed = lines.Select((l, i) => (Line: l, Index: i)).ToList();
        var deltas = new long[lines.Count];
        var matched = new bool[lines.Count];
        // Slots are processed in order, options in order within each slot, and cart lines in order
        // within each option. A line is claimed by the first slot whose option carries its
        // product. For example, with lines [A, B] and a first slot offering A and B with MaxSelect
        // 1, A is claimed there, and B is rejected below unless a later slot offers B.
        foreach (var slot in bundle.Slots)
        {
            var selectedForSlot = 0;
            foreach (var option in slot.Options)
            {
                for (var i = 0; i < lines.Count; i++)
                {
                    if (matched[i] || lines[i].ProductId != option.ProductId) continue;
                    // Leaves only the line scan for this option. Later options of the slot reach
                    // the same break on their first unmatched candidate.
                    if (selectedForSlot >= slot.MaxSelect) break;
                    matched[i] = true; deltas[i] = option.PriceDeltaMinor; selectedForSlot++;
                }
            }
            // A slot that claimed fewer lines than MinSelect makes the whole group invalid.
            if (selectedForSlot < slot.MinSelect || selectedForSlot > slot.MaxSelect)
                return new GroupPricing(false, "bundle_invalid", 0, 0, 0, Array.Empty<long>());
        }
        // Every line must be claimed and carry Count 1, so two of the same product must arrive as
        // two separate lines.
        if (matched.Any(m => !m) || lines.Any(l => l.Count != 1))
            return new GroupPricing(false, "bundle_invalid", 0, 0, 0, Array.Empty<long>());

        // Each component price is clamped at 0. For example, a current price of 500 with a delta
        // of −600 gives 0.
        var newComponents = lines.Select((l, i) => Math.Max(0L, l.CurrentMinor + deltas[i])).ToList();
        var componentsSum = newComponents.Sum();
        // DISCOUNT truncates the discount through integer division: a sum of 1999 at 1000 bp gives
        // 199, so the price is 1800. FIXED adds the raw, unclamped deltas: 2000 with deltas 0 and
        // 150 gives 2150.
        var bundlePrice = bundle.PriceMode == KioskBundleService.PriceModeDiscount
            ? componentsSum - (componentsSum * bundle.DiscountBp / 10_000)
            : bundle.FixedPriceMinor + deltas.Sum();
        // When the bundle price exceeds the components, savings become 0 and the reported bundle
        // price falls back to the component total. For example, components of 1800 against a FIXED
        // price of 2150 report 1800.
        var saved = Math.Max(0, componentsSum - bundlePrice);
        // With nothing to save, or all components at 0, every line gets a zero discount and
        // Allocate is not called.
        if (saved == 0 || componentsSum == 0)
            return new GroupPricing(true, null, componentsSum, componentsSum - saved,
                saved, indexed.Select(_ => 0L).ToList());
        // Splits the savings across lines using the component prices as weights, in line order.
        var allocated = MoneyMath.Allocate(new MoneyMinor(saved), newComponents);
        return new GroupPricing(true, null, componentsSum, componentsSum - saved,
            saved, allocated.Select(s => s.Minor).ToList());
    }

    /// <summary>Grup fiyatlama sonucu. Valid=false: satırlar bundle'a uymuyor.</summary>
    public sealed record GroupPricing(bool Valid, string? Issue, long ComponentsMinor,
        long BundlePriceMinor, long SavedMinor, IReadOnlyList<long> DiscountPerLine);

    /// <summary>Veritabanı zaman metnini UTC DateTimeOffset'e çevirir; boşsa null.</summary>
    private static DateTimeOffset? Parse(string? s)
        => string.IsNullOrEmpty(s) ? null : DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
}
