/*
 * Copies existing local data into the cloud sync outbox in chunks, one named section at a time,
 * and records its progress in the cloud_bootstrap_state table. Each section has one row there
 * holding a cursor and a done flag. RunNextChunkAsync walks Sections in order and runs one chunk
 * for the first section not yet done. RunSectionChunkAsync reads that section's cursor, sends it
 * to that section's own enqueuer, and saves the new cursor and done flag in the same transaction.
 * Master sections fall through to a fixed set of special cases or to a lazily built spec table.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.LocalCore.CloudSync;

public sealed partial class BootstrapEnqueuer
{
    public const string CouriersSection              = "couriers";
    public const string CourierDispatchesSection     = "courier_dispatches";
    public const string CourierEntriesSection        = "courier_account_entries";
    public const string CourierSettlementsSection    = "courier_settlements";
    /// <summary>
    /// The four courier sections share one enqueuer, EnqueueCourierChunkAsync, which receives the
    /// section name to tell them apart. The list order sets where they fall in Sections.
    /// </summary>
    public static readonly IReadOnlyList<string> CourierSections = new[]
    {
        CouriersSection,
        CourierDispatchesSection,
        CourierEntriesSection,
        CourierSettlementsSection,
    };

    public const string SalesSection = "sales";

    private static readonly JsonSerializerOptions Json = new() { };

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Holds a day count that is never negative, because the constructor clamps it. Zero turns
    /// HistoryFloorUlid off.
    /// </summary>
    private readonly int _historyDays;

    public const string WasteReasonsSection = "waste_reasons";

    /// <summary>
    /// Section names from this list that have no special case in EnqueueMasterSectionAsync are
    /// looked up by the same string in MasterSpecs. "waste_reasons" here must stay equal to
    /// WasteReasonsSection so that its switch case matches.
    /// </summary>
    public static readonly IReadOnlyList<string> MasterSections = new[]
    {
        "branches",
        "terminals",
        "warehouses",
        "categories",
        "products",
        "customers",
        "payment_methods",
        "kasa_hesap",
        "staff",
        "unit_conversions",
    }.Concat(new[]
    {
        "tenant",
        "expenses",
        "restaurant_tables",
        "cancel_reasons",
        "ikram_reasons",
        "waste_reasons",
    }).ToList();
    /// <summary>
    /// Starts null and is filled on first read of MasterSpecs, then reused for the life of this
    /// instance.
    /// </summary>
    private IReadOnlyDictionary<string, MasterSectionSpec>? _masterSpecs;

    public const string DeliveryPaymentCorrectionsSection = "delivery_payment_corrections";
    public const string OnlineOrdersSection = "online_orders";
    public const int OnlineOrdersHistoryDays = 90;
    public const string RestaurantCheckReopensSection = "restaurant_check_reopens";
    public const string PatronUsersSection = "patron_users";
    public const string QuickRefundsSection = "quick_refunds";
    /// <summary>
    /// Sets the order in which RunNextChunkAsync and IsAllDoneAsync visit sections: master data,
    /// then snapshot-added sections, then history, couriers, and the remaining appended sections.
    /// It is an instance property, so it is built after every static field is set, including
    /// SnapshotAddedSections, which is declared further down.
    /// </summary>
    public IReadOnlyList<string> Sections { get; } = MasterSections
        .Concat(SnapshotAddedSections)
        .Concat(new[]
        {
            SalesSection, "returns", QuickRefundsSection, "shifts", "cari_hareket", "kasa_hareket", "stock_movements",
        })
        .Concat(CourierSections)
        .Append(DeliveryPaymentCorrectionsSection)
        .Append(OnlineOrdersSection)
        .Append(RestaurantCheckReopensSection)
        .Append(PatronUsersSection)
        .ToList();

    public const string PricesSection = "prices";
    public const string RecipesSection = "recipes";
    public const string ModifierGroupsSection = "modifier_groups";
    public const string ModifierOptionsSection = "modifier_options";
    /// <summary>
    /// These four sections run after the master sections and before the history sections inside
    /// Sections.
    /// </summary>
    public static readonly IReadOnlyList<string> SnapshotAddedSections = new[]
    {
        PricesSection, RecipesSection, ModifierGroupsSection, ModifierOptionsSection,
    };

    /// <summary>
    /// Maps history sections to snapshot entity types, so several sections can feed one type.
    /// Sales, returns and quick refunds all map to SaleHistory. Master and courier sections have no
    /// entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> SnapshotSectionMap =
        new Dictionary<string, string[]>
        {
            [SalesSection] = new[] { SnapshotEntityType.SaleHistory },
            ["returns"] = new[] { SnapshotEntityType.SaleHistory },
            [QuickRefundsSection] = new[] { SnapshotEntityType.SaleHistory },
            ["shifts"] = new[] { SnapshotEntityType.ShiftHistory },
            ["cari_hareket"] = new[] { SnapshotEntityType.CariHareketHistory },
            ["kasa_hareket"] = new[] { SnapshotEntityType.KasaHareketHistory },
            ["stock_movements"] = new[] { SnapshotEntityType.StockMovementHistory },
        };

    /// <summary>
    /// Lists the event types that belong to each snapshot entity type in SnapshotSectionMap.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> SnapshotEventTypes =
        new Dictionary<string, string[]>
        {
            [SnapshotEntityType.SaleHistory]           = new[] { SnapshotEventType.SaleCompleted, SnapshotEventType.SaleVoided, SnapshotEventType.SaleReturned },
            [SnapshotEntityType.ShiftHistory]          = new[] { SnapshotEventType.ShiftClosed },
            [SnapshotEntityType.CariHareketHistory]    = new[] { SnapshotEventType.CariAccountCreditRecorded, SnapshotEventType.CariAccountDebitRecorded, SnapshotEventType.CariAccountPaymentRecorded },
            [SnapshotEntityType.KasaHareketHistory]    = new[] { SnapshotEventType.CashRegisterCashInRecorded, SnapshotEventType.CashRegisterCashOutRecorded, SnapshotEventType.CashRegisterBorrowRecorded, SnapshotEventType.CashRegisterCashInRecorded },
            [SnapshotEntityType.StockMovementHistory]  = new[] { SnapshotEventType.ProductStockMovementRecorded },
        };

    /// <summary>
    /// These state strings are not used by the methods in this class.
    /// </summary>
    public const string SnapshotStatePending = "PENDING";
    public const string SnapshotStateSent = "SENT";
    public const string SnapshotStateFailed = "FAILED";

    public BootstrapEnqueuer(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, int historyDays = 0)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        // A negative historyDays, for example -5, is stored as 0, which disables the history
        // floor.
        _historyDays = Math.Max(0, historyDays);
    }

    internal string HistoryFloorUlid(DateTimeOffset now)
    {
        // With no history window, callers get an empty string in place of a floor.
        if (_historyDays <= 0) return string.Empty;
        // A ULID begins with a 10-character timestamp followed by 16 random characters. Keeping
        // the timestamp for now minus the window and padding the rest with '0' gives the lowest
        // ULID string for that moment. With a 30-day window, any ULID created at or after that
        // moment sorts at or above the result.
        return Ulid.NewUlid(now.AddDays(-_historyDays)).Substring(0, 10) + "0000000000000000";
    }

    /// <summary>Bitmemiş ilk section'dan chunkSize kadar satırı outbox'a yazar,
    /// cursor'ı ilerletir. Tüm section'lar bitmişse ("", 0, true) döner.</summary>
    public async Task<(string section, int processed, bool allDone)> RunNextChunkAsync(
        int chunkSize,
        CancellationToken ct)
    {
        // Only one chunk of one section runs per call, so a caller repeats this method until
        // allDone is true.
        foreach (var section in Sections)
        {
            if (await IsSectionDoneAsync(section, ct)) continue;
            var (processed, allDone) = await RunSectionChunkAsync(section, chunkSize, ct);
            // A finished section reports allDone only when every other section's row is also done,
            // which IsAllDoneAsync checks with one more query per section.
            var newAll = allDone && await IsAllDoneAsync(ct);
            return (section, processed, newAll);
        }
        // This point is reached only when every section in Sections reports done.
        return ("", 0, true);
    }

    /// <summary>
    /// Runs the sales section alone and skips the ordering that RunNextChunkAsync applies.
    /// </summary>
    public Task<(int processed, bool allDone)> RunSalesChunkAsync(int chunkSize, CancellationToken ct)
        => RunSectionChunkAsync(SalesSection, chunkSize, ct);

    /// <summary>
    /// Reports only the sales section's flag, not the whole bootstrap.
    /// </summary>
    public Task<bool> IsDoneAsync(CancellationToken ct)
        => IsSectionDoneAsync(SalesSection, ct);

    public async Task<bool> IsAllDoneAsync(CancellationToken ct)
    {
        // Stops at the first unfinished section, so an early unfinished section saves the
        // remaining queries.
        foreach (var section in Sections)
            if (!await IsSectionDoneAsync(section, ct)) return false;
        return true;
    }

    public async Task<bool> IsSectionDoneAsync(string section, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // A section that has never run has no row, so the scalar is null and the section counts as
        // not done.
        var v = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT done FROM cloud_bootstrap_state WHERE section=@S",
            new { S = section }, cancellationToken: ct));
        return v == 1;
    }

    /// <summary>Bootstrap state'i sıfırlayıp section'ın baştan başlamasını sağlar.
    /// section null ise tüm section'lar sıfırlanır.</summary>
    public async Task ResetAsync(string section, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The statement only updates existing rows, so a section that has never run stays without
        // a row until RunSectionChunkAsync inserts one. Passing null for section matches every row
        // through the @S IS NULL test.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE cloud_bootstrap_state SET cursor_value='', done=0, updated_at=@Now
              WHERE (@S IS NULL OR section=@S)",
            new { S = section, Now = _clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Asıl chunk worker'ı. Bir section için sıradaki chunk'ı outbox'a
    /// yazar, cursor ilerletir, gerekiyorsa done işaretler.</summary>
    public async Task<(int processed, bool allDone)> RunSectionChunkAsync(
        string section,
        int chunkSize,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The state read, the outbox writes made through tx, the cursor update and the snapshot
        // progress all commit or roll back together. A chunk is therefore never saved without its
        // cursor, or the cursor without its chunk.
        using var tx = conn.BeginTransaction();
        try
        {
            var state = await conn.QuerySingleOrDefaultAsync<BootstrapStateRow>(new CommandDefinition(
                "SELECT cursor_value AS Cursor, done AS Done FROM cloud_bootstrap_state WHERE section=@S",
                new { S = section }, tx, cancellationToken: ct));

            // On the first run of a section, the code creates its state row with an empty cursor
            // and not-done, so the following UPDATE has a row to change.
            if (state is null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO cloud_bootstrap_state (section, cursor_value, done, updated_at) VALUES (@S, '', 0, @Now)",
                    new { S = section, Now = _clock.GetUtcNow() }, tx, cancellationToken: ct));
                state = new BootstrapStateRow { Cursor = "", Done = 0 };
            }

            // The code commits even here, so the just-inserted row is never lost. An already
            // finished section returns at once with nothing processed.
            if (state.Done == 1)
            {
                tx.Commit();
                return (0, true);
            }

            var now = _clock.GetUtcNow();
            // Each branch returns a row count and the cursor after the last row it handled. For
            // recipes, check reopens and restaurant tables, a null cursor from the enqueuer is
            // replaced by the stored cursor. Any name not listed here goes to
            // EnqueueMasterSectionAsync.
            var (processed, newCursor) = section switch
            {
                SalesSection           => await RunBootstrapAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                "returns"           => await EnqueueReturnChunkAsync(conn, state.Cursor, chunkSize, tx, now, ct),
                QuickRefundsSection => await EnqueueQuickRefundChunkAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                "shifts"            => await EnqueueShiftEventsAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                "cari_hareket"      => await BootstrapCariHareketChunkAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                "kasa_hareket"      => await QueryPageKasaHareket(conn, tx, state.Cursor, chunkSize, now, ct),
                "stock_movements"   => await EnqueueMovementEventsAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                PricesSection       => await EnqueuePriceHistoryChunkAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                RecipesSection      => (await FirstRecipesChunkAsync(conn, state.Cursor, chunkSize, tx, now, ct)) is var (rn, rc) ? (rn, rc ?? state.Cursor) : default,
                ModifierGroupsSection  => await QueryPageModifier(conn, tx, "restaurant_modifier_groups", true, state.Cursor, chunkSize, now, ct),
                ModifierOptionsSection => await QueryPageModifier(conn, tx, "restaurant_modifier_options", false, state.Cursor, chunkSize, now, ct),
                CouriersSection or CourierDispatchesSection or CourierEntriesSection or CourierSettlementsSection
                    => await EnqueueCourierChunkAsync(conn, tx, section, state.Cursor, chunkSize, now, ct),
                DeliveryPaymentCorrectionsSection => await EnqueueDeliveryCorrectionChunkAsync(conn, tx, state.Cursor, chunkSize, now, ct),
                OnlineOrdersSection => await QueryPageOnline(conn, tx, state.Cursor, chunkSize, now, ct),
                RestaurantCheckReopensSection => (await NextCheckReopensChunkAsync(conn, state.Cursor, chunkSize, tx, now, ct)) is var (cn, cc) ? (cn, cc ?? state.Cursor) : default,
                PatronUsersSection => await QueryPagePatron(conn, tx, state.Cursor, chunkSize, ct),
                _                   => await EnqueueMasterSectionAsync(section, conn, tx, state.Cursor, chunkSize, now, ct),
            };

            // A short page marks the end. With chunkSize 500, 500 rows leave the section open,
            // while 120 rows close it. When the last page holds exactly 500 rows, one more call
            // returns 0 and closes it. chunkSize must be positive, or processed can never be below
            // it.
            var done = processed < chunkSize;
            // An empty chunk keeps the stored cursor, so a missing cursor from an enqueuer cannot
            // reset the position.
            var cursor = processed > 0 ? newCursor : state.Cursor;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cloud_bootstrap_state SET cursor_value=@Cursor, done=@Done, updated_at=@Now WHERE section=@S",
                new { Cursor = cursor, Done = done ? 1 : 0, Now = now, S = section }, tx, cancellationToken: ct));

            // Snapshot progress is updated inside the same transaction, using the count from this
            // chunk.
            await AdvanceSnapshotProgressAsync(conn, tx, section, processed, now, ct);

            tx.Commit();
            return (processed, done);
        }
        catch
        {
            // The rollback undoes the state row insert and any outbox rows from this chunk. The
            // exception is rethrown, so the caller sees the failure and the next call retries from
            // the old cursor.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private async Task<(int, string)> EnqueueMasterSectionAsync(
        string section, IDbConnection conn, IDbTransaction tx, string cursor, int chunkSize,
        DateTimeOffset now, CancellationToken ct)
    {
        // Master sections with their own query logic are handled by name first. "tenant" takes no
        // chunk size.
        switch (section)
        {
            case "tenant":
                return await EnqueueMasterSingletonsAsync(conn, tx, cursor, now, ct);
            case "expenses":
                return await EnqueueExpenseChunkAsync(conn, tx, cursor, chunkSize, now, ct);
            case "restaurant_tables":
                // As with recipes, a null cursor from the tables enqueuer keeps the incoming
                // cursor.
                return await NextTablesChunkAsync(conn, cursor, chunkSize, tx, now, ct) is var (tn, tc) ? (tn, tc ?? cursor) : default;
            case "cancel_reasons":
                return await EnqueueRestaurantMasterDataChunkAsync(conn, tx, "restaurant_cancel_reasons", "CANCEL", cursor, chunkSize, now, ct);
            case "ikram_reasons":
                return await EnqueueRestaurantMasterDataChunkAsync(conn, tx, "restaurant_ikram_reasons", "GIFT", cursor, chunkSize, now, ct);
            case WasteReasonsSection:
                return await EnqueueWasteReasonsAsync(conn, tx, cursor, chunkSize, now, ct);
        }

        // Sections with no special case use the shared spec-driven enqueuer.
        if (MasterSpecs.TryGetValue(section, out var spec))
            return await EnqueueMasterChunkAsync(conn, tx, spec, cursor, chunkSize, now, ct);

        // An unknown section returns zero rows, which is below any positive chunkSize.
        // RunSectionChunkAsync therefore marks it done on its first run.
        return (0, cursor);
    }

    // ─── Ortak yardımcılar ───────────────────────────────────────────────────

    private static DateTimeOffset ParseOrDefault(string? text, DateTimeOffset fallback)
        => string.IsNullOrEmpty(text) || !DateTimeOffset.TryParse(text, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
            ? fallback : dt.ToUniversalTime();

    private IReadOnlyDictionary<string, MasterSectionSpec> MasterSpecs
    {
        get
        {
            // Built once and cached in _masterSpecs. The lambdas read the instance's _dialect,
            // which is why this is an instance member and not static. The spec's first argument is
            // not always the section key: "customers" uses "cari_hesap" and "staff" uses "users".
            return _masterSpecs ??= new Dictionary<string, MasterSectionSpec>
            {
                ["branches"] = new MasterSectionSpec("branches", "Branch", "BranchUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.BranchAsync(c, t, _dialect, tenant, id, ct)),
                ["terminals"] = new MasterSectionSpec("terminals", "Terminal", "TerminalUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.TerminalAsync(c, t, _dialect, tenant, id, ct)),
                ["warehouses"] = new MasterSectionSpec("warehouses", "Warehouse", "WarehouseUpserted",
                    (c, t, tenant, id, ct) => DepoPayloads.WarehouseAsync(c, t, _dialect, tenant, id, ct)),
                ["categories"] = new MasterSectionSpec("categories", "Category", "CategoryUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.CategoryAsync(c, t, _dialect, tenant, id, ct)),
                ["products"] = new MasterSectionSpec("products", "Product", "ProductUpdated",
                    (c, t, tenant, id, ct) => MasterDataPayloads.ProductAsync(c, t, _dialect, tenant, id, ct)),
                ["customers"] = new MasterSectionSpec("cari_hesap", "Customer", "CustomerUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.CustomerAsync(c, t, _dialect, tenant, id, ct)),
                ["payment_methods"] = new MasterSectionSpec("odeme_yontemleri", "PaymentMethod", "PaymentMethodUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.PaymentMethodAsync(c, t, _dialect, tenant, id, ct)),
                ["kasa_hesap"] = new MasterSectionSpec("kasa_hesap", "KasaHesap", "KasaHesapUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.KasaHesapAsync(c, t, _dialect, tenant, id, ct)),
                ["staff"] = new MasterSectionSpec("users", "Staff", "StaffUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.StaffAsync(c, t, _dialect, tenant, id, ct)),
                ["unit_conversions"] = new MasterSectionSpec("product_unit_conversions", "UnitConversion", "UnitConversionUpserted",
                    (c, t, tenant, id, ct) => MasterDataPayloads.UnitConversionAsync(c, t, _dialect, tenant, id, ct, false)),
            };
        }
    }
}
