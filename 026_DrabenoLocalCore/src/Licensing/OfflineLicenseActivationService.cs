/*
 * Sets up a store either by activating a new company or by joining this machine to an existing
 * one, and keeps a small license record and a terminal config file beside the database.
 * ActivateAsync first checks the request. In one serializable transaction it then creates the
 * company, a branch, a warehouse, a terminal, roles, the admin user and the default lookup data,
 * and queues master-data events for the cloud outbox. Only after the commit does it write
 * activation.json and terminal.override.json and optionally ask for re-registration.
 * JoinExistingTenantAsync adds or reuses a terminal row on a shared database. GetStatusAsync and
 * SetLicenseTypeAsync read or rewrite the same activation.json that activation writes.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Isopoh.Cryptography.Argon2;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Warehouses;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Implements ILicenseActivationService with no network call. The database is the source of truth
/// for whether the store is activated, and activation.json adds the license details.
/// </summary>
public sealed class OfflineLicenseActivationService : ILicenseActivationService
{
    /// <summary>
    /// Opens a new connection for each public call; the using blocks dispose every connection
    /// before the method returns.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    // Hangi SQL diyalektiyle yazilacak; eski imza bunu faktorun gercek turunden turetir.
    private readonly SqlDialect _dialect;
    private readonly IAppDataPaths _paths;
    /// <summary>
    /// All timestamps come from this clock, so one activation stamps every row it creates with the
    /// same instant.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly IConfiguration _config;
    // Istege bagli: aktivasyon ya da kasa katilimi tamamlaninca yeniden kayit talebi.
    private readonly ILicenseRegistrationResync? _registrationResync;

    /// <summary>
    /// Uses the configured Terminal:MachineFingerprint when it is non-empty and otherwise the OS
    /// machine name. Activation stores it and joining looks it up, so a machine can find its own
    /// terminal row again only if both calls resolve the same value.
    /// </summary>
    private string MachineFingerprint => _config["Terminal:MachineFingerprint"] is { Length: > 0 } f ? f : Environment.MachineName;

    /// <summary>
    /// Convenience constructor that picks the Postgres dialect only for a
    /// PostgresConnectionFactory, uses SQLite for any other factory, and passes no resync hook.
    /// </summary>
    public OfflineLicenseActivationService(IDbConnectionFactory factory, IAppDataPaths paths, TimeProvider clock, IConfiguration config)
        : this(factory, factory is PostgresConnectionFactory ? SqlDialect.Postgres : SqlDialect.Sqlite, paths, clock, config)
    {
    }

    // activation.json uzerinde okuma-degistirme-yazma yapan islemler icin surec ici senkronizasyon.
    private readonly SemaphoreSlim _activationRecordLock = new(1, 1);

    /// <summary>
    /// Main constructor. A null registrationResync just skips the re-registration request after
    /// activation or join.
    /// </summary>
    public OfflineLicenseActivationService(IDbConnectionFactory factory, SqlDialect dialect, IAppDataPaths paths, TimeProvider clock, IConfiguration config, ILicenseRegistrationResync? registrationResync = null)
    {
        _factory = factory;
        _dialect = dialect;
        _paths = paths;
        _clock = clock;
        _config = config;
        _registrationResync = registrationResync;
    }

    /// <summary>
    /// Reports activation state. No live tenant means not activated. Otherwise the license file's
    /// fields win, and the database fills in what it can when the file is absent or unreadable.
    /// </summary>
    public async Task<ActivationStatus> GetStatusAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM tenants WHERE deleted_at IS NULL", cancellationToken: ct));
        // Zero non-deleted tenants means the setup has never been activated, so every detail is
        // null.
        if (total == 0)
        {
            return new ActivationStatus(false, null, null, null, null, null, null, null, null, null);
        }

        // A missing, unreadable or malformed file gives null here and leads to the database
        // fallback below.
        var record = TryReadActivationRecord();
        if (record is not null)
        {
            return new ActivationStatus(true, record.CompanyName, record.ActivatedAtUtc, record.LicenseType,
                record.Phone, record.TaxNumber, record.City, record.Email, record.ContactName, record.TerminalName);
        }

        // Lisans JSON'u kayitli degilse bile kiraci profil bilgisini DB'den tamamla.
        var profile = await conn.QueryFirstOrDefaultAsync<TenantProfileRow>(new CommandDefinition(
            "SELECT name, tax_number, telefon, eposta, il FROM tenants WHERE deleted_at IS NULL ORDER BY created_at LIMIT 1",
            cancellationToken: ct));
        // The terminal name is looked up only when Terminal:Id is configured, for example by the
        // override file that activation or join writes.
        string? dbTerminalName = null;
        var configTerminalId = _config["Terminal:Id"];
        if (!string.IsNullOrEmpty(configTerminalId))
        {
            dbTerminalName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM terminals WHERE id=@Id", new { Id = configTerminalId }, cancellationToken: ct));
        }
        // The fallback has no activation time, license type or contact name, because only
        // activation.json stores them.
        return new ActivationStatus(true,
            NullIfBlank(profile?.name),
            null, null,
            NullIfBlank(profile?.telefon),
            NullIfBlank(profile?.tax_number),
            NullIfBlank(profile?.il),
            NullIfBlank(profile?.eposta),
            null,
            NullIfBlank(dbTerminalName));
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims everything else, so "  Ankara
    /// " is stored as "Ankara".
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Creates the whole first-time setup in one transaction. Validation errors and a second
    /// activation both throw InvalidOperationException before anything is written.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.CompanyName))
            throw new InvalidOperationException("Firma adı zorunludur.");

        // Only digits count, so "0 212 555 01 02" gives 02125550102, which has 11 digits and
        // passes. Ten, eleven or twelve digits are accepted.
        var phoneDigits = new string((request.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        if (phoneDigits.Length is not (10 or 11 or 12))
            throw new InvalidOperationException("Geçerli bir telefon numarası zorunludur.");
        // A 10-digit tax number or an 11-digit identity number passes after non-digits are
        // removed. The value stored later is the trimmed original text, not this digit-only
        // string.
        var taxDigits = new string((request.TaxNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        if (taxDigits.Length is not (10 or 11))
            throw new InvalidOperationException("Geçerli bir VKN (10 hane) veya TC (11 hane) zorunludur.");
        if (string.IsNullOrWhiteSpace(request.BranchName))
            throw new InvalidOperationException("Şube adı zorunludur.");
        if (string.IsNullOrWhiteSpace(request.TerminalName))
            throw new InvalidOperationException("Terminal adı zorunludur.");
        if (string.IsNullOrWhiteSpace(request.AdminUsername))
            throw new InvalidOperationException("Yönetici kullanıcı adı zorunludur.");
        if (string.IsNullOrWhiteSpace(request.AdminFullName))
            throw new InvalidOperationException("Yönetici adı soyadı zorunludur.");
        // The password must have at least 8 characters; it is checked before hashing.
        if (string.IsNullOrWhiteSpace(request.AdminPassword) || request.AdminPassword.Length < 8)
            throw new InvalidOperationException("Yönetici şifresi en az 8 karakter olmalıdır.");

        // Sektor ve sektore bagli alanlar (terazi, manav reyonu, masa sayisi) burada denetlenir.
        if (!IndustryTypes.IsValid(request.IndustryType))
            throw new InvalidOperationException("Sektör seçimi zorunludur.");
        // Each sector requires its own extra answers. Other valid sectors need none, and the flags
        // they send are stored as given.
        switch (request.IndustryType)
        {
            case "greengrocer" or "butcher" or "kuruyemis":
                if (request.HasBarcodeScale is null)
                    throw new InvalidOperationException("Barkodlu terazi durumu zorunludur.");
                break;
            // For mixed stores the scale question is required only when there is a greengrocer
            // department.
            case "mixed":
                if (request.HasGreengrocerDepartment is null)
                    throw new InvalidOperationException("Manav reyonu durumu zorunludur.");
                if (request.HasGreengrocerDepartment == true && request.HasBarcodeScale is null)
                    throw new InvalidOperationException("Barkodlu terazi durumu zorunludur.");
                break;
            case "restaurant":
                // The table count must be between 1 and 500 inclusive; null also fails this
                // pattern.
                if (request.RestaurantTableCount is not (>= 1 and <= 500))
                    throw new InvalidOperationException("Masa sayısı 1 ile 500 arasında olmalıdır.");
                break;
        }

        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation covers the tenant count check below, so the check and the inserts
        // run as one unit.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // Marks whether the commit has happened. If the file writes or the resync call throw after
        // the commit, the catch must not roll back a finished transaction.
        var committed = false;
        try
        {
            var total = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM tenants WHERE deleted_at IS NULL", transaction: tx, cancellationToken: ct));
            // Activation is one-time only. Any live tenant blocks it, and no rows are written.
            if (total > 0)
                throw new InvalidOperationException("Bu kurulum zaten etkinleştirilmiş. Yeniden etkinleştirme yapılamaz.");

            // One timestamp is shared by every created_at, updated_at and event in this
            // activation.
            var now = _clock.GetUtcNow();
            var tenantId = Ulid.NewUlid();
            var branchId = Ulid.NewUlid();
            var warehouseId = Ulid.NewUlid();
            var terminalId = Ulid.NewUlid();
            var roleId = Ulid.NewUlid();
            var userId = Ulid.NewUlid();

            // The boolean flags are stored as 1, 0 or NULL: true becomes 1, false becomes 0 and an
            // unanswered question stays NULL.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO tenants (id, name, tax_number, telefon, eposta, il, industry_type, industry_configured_at,
                                      has_barcode_scale, has_greengrocer_department, restaurant_table_count,
                                      created_at, updated_at)
                VALUES (@Id, @Name, @TaxNumber, @Phone, @Email, @City, @IndustryType, @Now,
                        @HasBarcodeScale, @HasGreengrocerDepartment, @RestaurantTableCount,
                        @Now, @Now)
                """,
                new
                {
                    Id = tenantId,
                    Name = request.CompanyName,
                    IndustryType = request.IndustryType,
                    Now = now,
                    TaxNumber = NullIfBlank(request.TaxNumber),
                    Phone = NullIfBlank(request.Phone),
                    Email = NullIfBlank(request.Email),
                    City = NullIfBlank(request.City),
                    HasBarcodeScale = request.HasBarcodeScale is null ? (int?)null : (request.HasBarcodeScale.Value ? 1 : 0),
                    HasGreengrocerDepartment = request.HasGreengrocerDepartment is null ? (int?)null : (request.HasGreengrocerDepartment.Value ? 1 : 0),
                    request.RestaurantTableCount,
                }, transaction: tx, cancellationToken: ct));

            // The first branch always gets code MERKEZ and allows negative stock.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branches (id, tenant_id, code, name, negative_stock_mode, created_at, updated_at)
                VALUES (@Id, @TenantId, 'MERKEZ', @Name, 'ALLOW', @Now, @Now)
                """,
                new { Id = branchId, TenantId = tenantId, Name = request.BranchName, Now = now },
                transaction: tx, cancellationToken: ct));

            // Each new tenant gets one default warehouse under the first branch, with code ANA.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO warehouses (id, tenant_id, branch_id, code, name, is_default, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, 'ANA', 'Ana Depo', 1, @Now, @Now)
                """,
                new { Id = warehouseId, TenantId = tenantId, BranchId = branchId, Now = now },
                transaction: tx, cancellationToken: ct));

            // The activating machine becomes terminal KASA1, marked active and primary, and stores
            // the resolved machine fingerprint.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO terminals (id, tenant_id, branch_id, code, name, machine_fingerprint, activated_at, is_active, is_primary, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, 'KASA1', @Name, @Fingerprint, @Now, 1, 1, @Now, @Now)
                """,
                new { Id = terminalId, TenantId = tenantId, BranchId = branchId, Name = request.TerminalName, Fingerprint = MachineFingerprint, Now = now },
                transaction: tx, cancellationToken: ct));

            // Restoranda secilen masa sayisi kadar masa onceden olusturulur.
            if (request.IndustryType == "restaurant" && request.RestaurantTableCount is { } plannedTableCount)
            {
                // This runs inside the same transaction, so a failure here also rolls back the
                // tenant.
                await RestaurantTableProvisioner.EnsureTablesAsync(conn, tx, tenantId, branchId, plannedTableCount, now, ct);
            }

            // The system owner role is created with is_system set to 1. The admin user is tied to
            // it further down.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO roles (id, tenant_id, code, name, is_system, created_at, updated_at)
                VALUES (@Id, @TenantId, 'SUPER_ADMIN', @Name, 1, @Now, @Now)
                """,
                new { Id = roleId, TenantId = tenantId, Name = "İşletme Sahibi (Tam Yetki)", Now = now },
                transaction: tx, cancellationToken: ct));

            // The owner role holds the single wildcard permission '*' and no list of separate
            // permissions.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO role_permissions (role_id, permission) VALUES (@RoleId, '*')",
                new { RoleId = roleId }, transaction: tx, cancellationToken: ct));

            // Seçilen sektöre göre önerilen rol şablonları da kurulur.
            var activationContext = RoleSuggestions.Context.ForActivation(request.IndustryType);
            // Only templates that RoleSuggestions marks as suggested for this sector are created.
            // They are stored as non-system roles with their own permission rows.
            foreach (var template in RoleTemplates.All.Where(t => Drabeno.LocalCore.Auth.RoleSuggestions.Evaluate(t, activationContext).Suggested))
            {
                var templateRoleId = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO roles (id, tenant_id, code, name, is_system, created_at, updated_at) VALUES (@Id, @TenantId, @Code, @Name, 0, @Now, @Now)",
                    new { Id = templateRoleId, TenantId = tenantId, template.Code, template.Name, Now = now },
                    transaction: tx, cancellationToken: ct));
                foreach (var permission in Permissions.ForStoredRole(template.Permissions))
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO role_permissions (role_id, permission) VALUES (@RoleId, @Permission)",
                        new { RoleId = templateRoleId, Permission = permission }, transaction: tx, cancellationToken: ct));
            }

            // Only the Argon2 hash is stored; the plain password is never written.
            var hash = Argon2.Hash(request.AdminPassword);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO users (id, tenant_id, username, full_name, password_hash, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @Username, @FullName, @PasswordHash, 1, @Now, @Now)
                """,
                new { Id = userId, TenantId = tenantId, Username = request.AdminUsername.Trim(), FullName = request.AdminFullName, PasswordHash = hash, Now = now },
                transaction: tx, cancellationToken: ct));

            // The admin's owner role applies to the new branch.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO user_roles (user_id, role_id, branch_id) VALUES (@UserId, @RoleId, @BranchId)",
                new { UserId = userId, RoleId = roleId, BranchId = branchId },
                transaction: tx, cancellationToken: ct));

            // The returned id may be null. In that case no product event is emitted further down.
            var miscProductId = await MiscProductSeed.EnsureForTenantAsync(conn, tx, tenantId, now, ct);

            // Baslangic odeme yontemleri.
            var seededPaymentMethodIds = new List<string>(SystemPaymentMethods.Length);
            // Each seeded id is kept so that an outbox event can be built for it after all
            // inserts.
            foreach (var (kod, ad, sira, giderVisible, cariVisible) in SystemPaymentMethods)
            {
                var pmId = Ulid.NewUlid();
                seededPaymentMethodIds.Add(pmId);
                // The code fills both kod and davranis_sinifi. Every method is system-defined,
                // active, and visible at the till and for refunds; the expense and account flags
                // come from the table.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO odeme_yontemleri
                     (id, tenant_id, kod, ad, sistem_tanimli, davranis_sinifi, aktif, sira,
                      pos_visible, iade_visible, gider_visible, cari_visible, created_at, updated_at)
                    VALUES
                     (@Id, @TenantId, @Kod, @Ad, 1, @Kod, 1, @Sira, 1, 1, @GiderVisible, @CariVisible, @Now, @Now)
                    """,
                    new { Id = pmId, TenantId = tenantId, Kod = kod, Ad = ad, Sira = sira, GiderVisible = giderVisible, CariVisible = cariVisible, Now = now },
                    transaction: tx, cancellationToken: ct));
            }
            // Label templates are seeded with the tenant's id and the same timestamp inside the
            // transaction.
            await SystemLabelTemplateCatalog.EnsureForTenantAsync(conn, tx, tenantId, now, ct);

            // Varsayilan iptal ve ikram sebepleri.
            var defaultCancelReasons = new[] { "Müşteri istemedi", "Yanlış girildi", "Stokta yok", "İkram / İyi niyet", "Sipariş değişti" };
            // sort_order follows the array index starting at 0, so "Müşteri istemedi" comes first.
            for (var i = 0; i < defaultCancelReasons.Length; i++)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_cancel_reasons (id, tenant_id, label, sort_order, is_active, created_at, updated_at)
                    VALUES (@Id, @TenantId, @Label, @SortOrder, 1, @Now, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now), TenantId = tenantId, Label = defaultCancelReasons[i], SortOrder = i, Now = now },
                    transaction: tx, cancellationToken: ct));
            }

            // Complimentary reasons are ordered the same way, starting at 0.
            var defaultIkramReasons = new[] { "İşletme ikramı", "Müşteri memnuniyeti", "Personel", "Şikâyet telafisi" };
            for (var i = 0; i < defaultIkramReasons.Length; i++)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_ikram_reasons (id, tenant_id, label, sort_order, is_active, created_at, updated_at)
                    VALUES (@Id, @TenantId, @Label, @SortOrder, 1, @Now, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now), TenantId = tenantId, Label = defaultIkramReasons[i], SortOrder = i, Now = now },
                    transaction: tx, cancellationToken: ct));
            }

            // Waste reasons are seeded here, and their events are emitted after the other seed
            // events.
            await StockWasteReasons.EnsureSystemDefaultsAsync(conn, tx, tenantId, now, ct);

            // Each tuple holds the display name (ad) and the type code (tur); sira follows the
            // index from 0.
            var defaultOdenmezKisiler = new[] { ("İşletme sahibi", "SAHIP"), ("Personel yemeği", "PERSONEL") };
            // The inserts in this loop store these entries with their order.
            for (var i = 0; i < defaultOdenmezKisiler.Length; i++)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO odenmez_kisiler (id, tenant_id, ad, tur, aktif, sira, created_at, updated_at)
                VALUES (@Id, @TenantId, @Ad, @Tur, 1, @Sira, @Now, @Now)
                """,
                    new { Id = Ulid.NewUlid(now), TenantId = tenantId, Ad = defaultOdenmezKisiler[i].Item1, Tur = defaultOdenmezKisiler[i].Item2, Sira = i, Now = now },
                    transaction: tx, cancellationToken: ct));
            }

            // Payloads are read back within the transaction after all inserts, so each event
            // carries the stored row and its version. The order is tenant, branch, terminal,
            // staff, payment methods, product, waste reasons.
            var tp = await MasterDataPayloads.TenantProfileAsync(conn, tx, _dialect, tenantId, ct);
            await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                "Tenant", tenantId, "TenantProfileUpserted", tp, now, ct);
            var brb = await MasterDataPayloads.BranchAsync(conn, tx, _dialect, tenantId, branchId, ct);
            await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                "Branch", branchId, "BranchUpserted", brb, now, ct);
            var ter = await MasterDataPayloads.TerminalAsync(conn, tx, _dialect, tenantId, terminalId, ct);
            await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                "Terminal", terminalId, "TerminalUpserted", ter, now, ct);
            // Ilk kurucu kullanici da ayni sekilde merkeze iletilir.
            var staffPl = await MasterDataPayloads.StaffAsync(conn, tx, _dialect, tenantId, userId, ct);
            await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                "Staff", userId, "StaffUpserted", staffPl, now, ct);

            // One PaymentMethodUpserted event is emitted for each seeded method, in table order.
            foreach (var pmId in seededPaymentMethodIds)
            {
                var pmPl = await MasterDataPayloads.PaymentMethodAsync(conn, tx, _dialect, tenantId, pmId, ct);
                await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                    "PaymentMethod", pmId, "PaymentMethodUpserted", pmPl, now, ct);
            }

            if (miscProductId is not null)
            {
                var mpPl = await MasterDataPayloads.ProductAsync(conn, tx, _dialect, tenantId, miscProductId, ct);
                await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                    "Product", miscProductId, "ProductCreated", mpPl, now, ct);
            }

            await StockWasteReasonEvents.EmitAllForTenantAsync(conn, tx, _dialect, tenantId, branchId, terminalId, userId, now, ct);

            // The database commits before any file is written. A failed file write after this
            // point throws but leaves the database activated.
            tx.Commit();
            committed = true;
            // The license record is written only for a fresh activation. Joining a terminal never
            // creates it.
            WriteActivationRecord(request, tenantId, branchId, terminalId, now);
            WriteTerminalConfigOverride(tenantId, terminalId);
            // Re-registration is requested last, and its failure also surfaces as an exception
            // even though the setup is complete.
            if (_registrationResync is not null)
                await _registrationResync.RequestAsync("aktivasyon tamamlandı", ct);
            return new ActivationResult(tenantId, branchId, warehouseId, terminalId, userId);
        }
        catch
        {
            // Rolls back only work that was not committed, then rethrows the original exception.
            if (!committed)
                tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Joins this machine to the oldest live tenant in the shared database by creating a terminal,
    /// or by reusing one already registered with the same fingerprint.
    /// </summary>
    public async Task<JoinTerminalResult> JoinExistingTenantAsync(JoinTerminalRequest request, CancellationToken ct)
    {
        // Paylasilan veritabanindaki mevcut kurulumu (tenant+sube) kullanir; yalnizca bu
        // masaustune ozel yeni bir terminal kaydi olusturur.
        if (string.IsNullOrWhiteSpace(request.TerminalName))
            throw new InvalidOperationException("Terminal adı zorunludur.");

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var committed = false;
        try
        {
            // The oldest live tenant is used. An empty database means activation has to run first.
            var tenantId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM tenants WHERE deleted_at IS NULL ORDER BY created_at LIMIT 1", transaction: tx, cancellationToken: ct));
            if (string.IsNullOrEmpty(tenantId))
                throw new InvalidOperationException("Bu veritabanında etkin bir kurulum bulunamadı. Önce sunucuda kurulum (aktivasyon) yapın.");

            // Ayni 'machine_fingerprint' ile zaten kayitli, aktif bir terminal varsa
            // yeni bir tane olusturmak yerine onu kullan.
            var fingerprint = MachineFingerprint;
            // Looks for an active, non-deleted terminal of this tenant with this fingerprint. The
            // oldest match wins.
            var existing = await conn.QueryFirstOrDefaultAsync<ExistingTerminalRow>(new CommandDefinition(
                """
                SELECT id, branch_id, code FROM terminals
                 WHERE tenant_id=@TenantId AND machine_fingerprint=@Fingerprint
                   AND is_active=1 AND deleted_at IS NULL
                 ORDER BY created_at LIMIT 1
                """,
                new { TenantId = tenantId, Fingerprint = fingerprint }, transaction: tx, cancellationToken: ct));
            // Rejoining writes no rows and emits no event. It only rewrites the override file and
            // skips the resync request.
            if (existing is not null)
            {
                tx.Commit();
                committed = true;
                WriteTerminalConfigOverride(tenantId, existing.id);
                return new JoinTerminalResult(tenantId, existing.branch_id, existing.id, existing.code, AlreadyJoined: true);
            }

            // With no BranchId the oldest live branch is chosen. With a BranchId only that branch,
            // if live, can match; otherwise the call throws.
            var branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT id FROM branches
                 WHERE tenant_id=@TenantId AND deleted_at IS NULL
                   AND (@BranchId IS NULL OR id=@BranchId)
                 ORDER BY created_at LIMIT 1
                """,
                new { TenantId = tenantId, request.BranchId }, transaction: tx, cancellationToken: ct));
            if (string.IsNullOrEmpty(branchId))
                throw new InvalidOperationException("Geçerli bir şube bulunamadı.");

            // Counts every terminal row of the branch, with no deleted or active filter, to choose
            // the next automatic number.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM terminals WHERE branch_id=@BranchId",
                new { BranchId = branchId }, transaction: tx, cancellationToken: ct));

            // Kullanıcı kodu el ile girdiyse onu kullan (2-10 karakter, sadece büyük harf/rakam),
            // girmediyse KASA{sayi+1}.
            string code;
            // A requested code is trimmed and upper-cased first, so " k01 " is checked as "K01".
            var requestedCode = request.Code?.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(requestedCode))
            {
                // After upper-casing, the code must be 2 to 10 letters A-Z or digits; Turkish
                // letters and punctuation fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(requestedCode, "^[A-Z0-9]{2,10}$"))
                    throw new InvalidOperationException("Terminal kodu 2-10 karakter olmalı ve yalnızca büyük harf (A-Z) ile rakam (0-9) içermelidir. Örnek: POS, K01, PKT.");
                // A code that is already taken in the branch is rejected, not renumbered.
                var codeTaken = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM terminals WHERE branch_id=@BranchId AND code=@Code",
                    new { BranchId = branchId, Code = requestedCode }, transaction: tx, cancellationToken: ct));
                if (codeTaken > 0)
                    throw new InvalidOperationException($"\"{requestedCode}\" terminal kodu bu mağazada zaten kullanılıyor. Farklı bir terminal kodu girin.");
                code = requestedCode;
            }
            else
            {
                // Automatic codes start at count+1 and go up until one is free. With KASA1 and
                // KASA2 present, count is 2 and KASA3 is tried; if a terminal already uses KASA3,
                // the result is KASA4.
                var nextNumber = count + 1;
                code = $"KASA{nextNumber}";
                while (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM terminals WHERE branch_id=@BranchId AND code=@Code",
                    new { BranchId = branchId, Code = code }, transaction: tx, cancellationToken: ct)) > 0)
                    code = $"KASA{++nextNumber}";
            }

            var now = _clock.GetUtcNow();
            var terminalId = Ulid.NewUlid();
            // Joined terminals set no is_primary value, unlike the activation insert.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO terminals (id, tenant_id, branch_id, code, name, machine_fingerprint, activated_at, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @Code, @Name, @Fingerprint, @Now, 1, @Now, @Now)
                """,
                new { Id = terminalId, TenantId = tenantId, BranchId = branchId, Code = code, Name = request.TerminalName, Fingerprint = fingerprint, Now = now },
                transaction: tx, cancellationToken: ct));

            // Only a TerminalUpserted event is queued, because the tenant and branch already exist
            // centrally.
            var terminalPayload = await MasterDataPayloads.TerminalAsync(conn, tx, _dialect, tenantId, terminalId, ct);
            await EmitSeedEventAsync(conn, tx, tenantId, branchId, terminalId,
                "Terminal", terminalId, "TerminalUpserted", terminalPayload, now, ct);

            // The commit comes before the override file, so the config can only point at a
            // terminal row that exists.
            tx.Commit();
            committed = true;
            WriteTerminalConfigOverride(tenantId, terminalId);
            if (_registrationResync is not null)
                await _registrationResync.RequestAsync("kasa katılımı tamamlandı", ct);
            return new JoinTerminalResult(tenantId, branchId, terminalId, code, AlreadyJoined: false);
        }
        catch
        {
            if (!committed)
                tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Queues one master-data event through the outbox in the caller's transaction. A null payload
    /// means the row could not be built, so nothing is queued and no error is raised.
    /// </summary>
    private Task EmitSeedEventAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string branchId, string terminalId,
        string aggregateType, string aggregateId, string eventType, (object Payload, long Version)? built,
        DateTimeOffset now, CancellationToken ct)
    {
        if (built is null)
            return Task.CompletedTask;
        return MasterDataEvents.EmitAsync(conn, tx, _dialect, tenantId, branchId, terminalId,
            aggregateType, aggregateId, eventType, built.Value.Version, built.Value.Payload, now, ct, 1);
    }

    /// <summary>
    /// Writes the license record after activation. The license type defaults to Standart, the time
    /// uses the round-trip "O" format, and optional text fields are trimmed or stored as null.
    /// </summary>
    private void WriteActivationRecord(ActivationRequest request, string tenantId, string branchId,
        string terminalId, DateTimeOffset now)
    {
        Directory.CreateDirectory(_paths.LicenseDirectory);
        var record = new ActivationRecord(tenantId, request.CompanyName, branchId, terminalId,
            string.IsNullOrWhiteSpace(request.LicenseType) ? "Standart" : request.LicenseType,
            now.ToString("O"), Environment.MachineName, "Offline",
            (request.Phone ?? string.Empty).Trim(), (request.TaxNumber ?? string.Empty).Trim(),
            string.IsNullOrWhiteSpace(request.City) ? null : request.City.Trim(),
            string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim(),
            string.IsNullOrWhiteSpace(request.AdminFullName) ? null : request.AdminFullName.Trim(),
            string.IsNullOrWhiteSpace(request.TerminalName) ? null : request.TerminalName.Trim());
        // A plain overwrite; this path is reached only once per setup, after the activation
        // commit.
        var path = Path.Combine(_paths.LicenseDirectory, "activation.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(record, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Points this process's configuration at the new terminal and tenant by writing Terminal:Id
    /// and Terminal:TenantId to the override file.
    /// </summary>
    private void WriteTerminalConfigOverride(string tenantId, string terminalId)
    {
        Directory.CreateDirectory(_paths.ConfigDirectory);
        var json = JsonSerializer.Serialize(new { Terminal = new { Id = terminalId, TenantId = tenantId } }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(_paths.ConfigDirectory, "terminal.override.json"), json);
        // The new terminal is in force when the call answers, not only after the file watcher's reload.
        (_config as IConfigurationRoot)?.Reload();
    }

    // Lisans tipi degisikligi: okuma-degistirme-yazma; kayittaki diger alanlar aynen korunur.
    public async Task<LicenseTypeChange> SetLicenseTypeAsync(string licenseType, CancellationToken ct)
    {
        // Rejects any type that LicenseTypes.Normalize cannot map before the lock is taken or any
        // file is touched.
        var normalized = LicenseTypes.Normalize(licenseType)
            ?? throw new ArgumentException("Lisans türü 'Standart' ya da 'Premium' olmalıdır.", nameof(licenseType));

        // Serializes read-modify-write calls on activation.json within this process so that two
        // changes cannot overwrite each other.
        await _activationRecordLock.WaitAsync(ct);
        try
        {
            var path = Path.Combine(_paths.LicenseDirectory, "activation.json");
            // A missing file, invalid JSON, or JSON that is not an object all become
            // LicenseTypeRecordMissingException. Read I/O errors are not caught here.
            if (!File.Exists(path))
                throw new LicenseTypeRecordMissingException();

            JsonObject record;
            try
            {
                var json = await File.ReadAllTextAsync(path, ct);
                record = JsonNode.Parse(json) as JsonObject ?? throw new LicenseTypeRecordMissingException();
            }
            catch (JsonException)
            {
                throw new LicenseTypeRecordMissingException();
            }

            // A missing, non-string or unknown stored type counts as Standart.
            var previous = LicenseTypes.Normalize(record["LicenseType"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null)
                ?? "Standart";
            // Setting the current type again returns right away without writing the file.
            if (string.Equals(previous, normalized, StringComparison.Ordinal))
                return new LicenseTypeChange(previous, normalized);

            // Only LicenseType changes; every other property of the JSON object is written back as
            // read.
            record["LicenseType"] = normalized;
            // Writes to a .tmp file and then moves it over the record, so readers get either the
            // old file or the new whole file.
            var tempPath = path + ".tmp";
            await File.WriteAllTextAsync(tempPath, record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
            File.Move(tempPath, path, overwrite: true);
            return new LicenseTypeChange(previous, normalized);
        }
        finally
        {
            _activationRecordLock.Release();
        }
    }

    /// <summary>
    /// Returns null when the file is absent, unreadable, denied, or not valid JSON. A JSON null
    /// literal also yields null.
    /// </summary>
    private ActivationRecord? TryReadActivationRecord()
    {
        try
        {
            var path = Path.Combine(_paths.LicenseDirectory, "activation.json");
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ActivationRecord>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Seed data for payment methods. Each tuple gives the code, display name, sort order, and
    /// whether the method is visible for expenses and for account (cari) use.
    /// </summary>
    private static readonly (string Kod, string Ad, int Sira, bool GiderVisible, bool CariVisible)[] SystemPaymentMethods =
    {
        ("CASH", "Nakit", 1, true, true),
        ("CARD", "Kredi Kartı", 2, true, true),
        ("CREDIT", "Veresiye", 3, false, true),
        ("GIFT", "Hediye Çeki", 4, false, false),
        ("MEAL_CARD", "Yemek Kartı", 5, false, false),
        ("IKRAM", "Ödenmez", 6, false, false),
    };

    /// <summary>
    /// Property names match the column names, so Dapper maps the columns straight onto the
    /// constructor parameters.
    /// </summary>
    private sealed record TenantProfileRow(string name, string tax_number, string telefon, string eposta, string il);
    /// <summary>
    /// Holds the reused terminal's id, branch and code for the rejoin result.
    /// </summary>
    private sealed record ExistingTerminalRow(string id, string branch_id, string code);

    /// <summary>
    /// The shape of activation.json. The optional parameters let files that lack those properties
    /// still deserialize with these defaults.
    /// </summary>
    private sealed record ActivationRecord(string TenantId, string CompanyName, string BranchId, string TerminalId, string LicenseType, string ActivatedAtUtc,
        string DeviceId, string ActivationMethod, string Phone = "", string TaxNumber = "", string? City = null, string? Email = null,
        string? ContactName = null, string? TerminalName = null);
}
