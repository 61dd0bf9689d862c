/*
 * Answers license questions for the running installation from one cached tuple: evaluation, module
 * entitlement snapshot, operational state and document facts. The tuple is rebuilt at most once
 * per 15-second window, under a semaphore with a second check inside it. It comes from the stored
 * license state, an optional offline lease and offline-degradation rules. CheckAsync reads
 * permissions from the cached evaluation. The two audit methods write audit_logs rows for denials.
 * Repeats are suppressed by an in-memory map keyed per tenant, user, subject and reason.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Security;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Policy enforcement service.
///
/// Single source of truth for "is the requested operation allowed?" (see
/// <see cref="LicensePermission"/>).
///
/// Caches the canonical evaluation for a short window (15s) so per-request
/// callers don't hit the database every time. Call
/// <see cref="InvalidateCache"/> after writing a new license state (e.g.
/// install, renewal sync, manual override).
///
/// Every denial also writes an <c>audit_logs</c> row (deduplicated per
/// user and reason for a short window) so remote support has a
/// post-mortem trail.
/// </summary>
public sealed class LicensePolicyService : ILicensePolicyService
{
    /// <summary>
    /// The check is a strict less-than. A tuple stamped at 12:00:00 is reused for a read at
    /// 12:00:14.9, but a read at 12:00:15 rebuilds it.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A denial with the same key inside this window writes no row. The purge drops only entries
    /// strictly older than this.
    /// </summary>
    private static readonly TimeSpan AuditDedupeWindow = TimeSpan.FromSeconds(60);

    private readonly IInstallationIdentityService _identity;
    private readonly ILicenseRepository _repository;
    private readonly ILicenseEvaluationService _evaluationService;
    private readonly IDbConnectionFactory _dbFactory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly IMonotonicClock _monotonic;
    private readonly LicenseOperationalOptions _operationalOptions;
    /// <summary>
    /// When this is null, entitlements never come from a lease and always fall through to the
    /// stored-state or trial-bootstrap snapshot.
    /// </summary>
    private readonly ILeaseEntitlementService? _leaseEntitlement;
    /// <summary>
    /// Maps each dedupe key to the time its last audit row was written. It persists across calls on
    /// this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentDenialAudits = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises rebuilds so that callers missing the cache at the same moment compute the tuple
    /// once. Cache hits never take it.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    // Cached evaluation, entitlement snapshot, operational state and document
    // facts; shares the evaluation TTL.
    private (LicenseEvaluation Eval, ModuleEntitlementSnapshot Snapshot, LicenseOperationalState Operational, LicenseDocumentFacts Facts, DateTimeOffset Now)? _cache;

    public LicensePolicyService(
        IInstallationIdentityService identity,
        ILicenseRepository repository,
        ILicenseEvaluationService evaluationService,
        IDbConnectionFactory dbFactory,
        SqlDialect dialect,
        TimeProvider clock,
        IMonotonicClock monotonic,
        LicenseOperationalOptions operationalOptions,
        ILeaseEntitlementService? leaseEntitlement = null)
    {
        _identity = identity;
        _repository = repository;
        _evaluationService = evaluationService;
        _dbFactory = dbFactory;
        _dialect = dialect;
        _clock = clock;
        _monotonic = monotonic;
        _operationalOptions = operationalOptions;
        _leaseEntitlement = leaseEntitlement;
    }

    /// <summary>
    /// Each getter rebuilds if the cache is stale and returns one field of the tuple. Calls inside
    /// the same window share one rebuild.
    /// </summary>
    public async Task<LicenseEvaluation> GetEvaluationAsync(CancellationToken ct)
    {
        var current = await GetCachedAsync(ct).ConfigureAwait(false);
        return current.Eval;
    }

    public async Task<ModuleEntitlementSnapshot> GetModuleSnapshotAsync(CancellationToken ct)
    {
        var current = await GetCachedAsync(ct).ConfigureAwait(false);
        return current.Snapshot;
    }

    public async Task<LicenseOperationalState> GetOperationalStateAsync(CancellationToken ct)
    {
        var current = await GetCachedAsync(ct).ConfigureAwait(false);
        return current.Operational;
    }

    public async Task<LicenseDocumentFacts> GetDocumentFactsAsync(CancellationToken ct)
    {
        var current = await GetCachedAsync(ct).ConfigureAwait(false);
        return current.Facts;
    }

    /// <summary>
    /// Takes no lock; the next read finds no tuple and rebuilds.
    /// </summary>
    public void InvalidateCache()
    {
        _cache = null;
    }

    private async Task<(LicenseEvaluation Eval, ModuleEntitlementSnapshot Snapshot, LicenseOperationalState Operational, LicenseDocumentFacts Facts)> GetCachedAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var cached = _cache;
        // Fast path without the lock, so fresh reads never wait on a rebuild.
        if (cached is not null && now - cached.Value.Now < CacheTtl)
        {
            return (cached.Value.Eval, cached.Value.Snapshot, cached.Value.Operational, cached.Value.Facts);
        }

        await _cacheLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-checked after the wait: another caller may have rebuilt meanwhile, and this
            // avoids a second round of database work.
            now = _clock.GetUtcNow();
            cached = _cache;
            if (cached is not null && now - cached.Value.Now < CacheTtl)
            {
                return (cached.Value.Eval, cached.Value.Snapshot, cached.Value.Operational, cached.Value.Facts);
            }

            // With no stored license state yet, the installation is treated
            // as Trial/operational so a freshly-installed register is not
            // hard-blocked.
            var installation = await _identity.EnsureInstallationAsync(ct).ConfigureAwait(false);
            // A null state selects the trial fallback in each of the following steps.
            var state = await _repository.GetStateAsync(installation.InstallationId, ct).ConfigureAwait(false);

            var evaluation = state is null ? UnknownInstallationFallback(now) : _evaluationService.Evaluate(state, now);

            // A missing state means always operational. Otherwise the gate also uses the monotonic
            // floor, and the fiscal lock time is added from the signed state.
            var operational = state is null
                ? LicenseOperationalState.Operational(now)
                : LicenseOperationalGate.Evaluate(state, evaluation, now, _monotonic.MonotonicFloorUtc, _operationalOptions) with
                {
                    // Fiscal lock surfaced from signed state.
                    FiscalLockAtUtc = LicenseFiscalLock.Read(state)?.EffectiveAtUtc
                };

            // Grace + offline stage surfacing (admin banner).
            evaluation = ApplyOfflineDegradation(evaluation, operational);

            // The offline lease is the primary entitlement source.
            ModuleEntitlementSnapshot? snapshot = null;
            // This runs after degradation. An offline-restricted evaluation keeps IsOperational
            // true, so the lease is still consulted; a non-operational one skips it.
            if (_leaseEntitlement is not null && evaluation.IsOperational)
            {
                snapshot = await _leaseEntitlement.TryResolveAsync(installation.InstallationId, now, ct).ConfigureAwait(false);
            }

            if (snapshot is not null)
            {
                // A resolved lease snapshot is completed with edition modules from the stored
                // state.
                snapshot = ModuleEntitlementResolver.CompleteLeaseWithEditionModules(snapshot, state, now);
            }

            // With no lease snapshot, a missing state gives the legacy default modules tagged
            // TrialBootstrap. A stored state goes through the resolver instead.
            snapshot ??= state is null
                ? new ModuleEntitlementSnapshot(
                    ModuleRegistry.LegacyDefaultModules.ToHashSet(StringComparer.Ordinal),
                    ModuleEntitlementSource.TrialBootstrap,
                    now)
                : ModuleEntitlementResolver.Resolve(state, evaluation, now);
            // The sales-only restriction applies on every path, lease included.
            snapshot = ModuleEntitlementResolver.ApplySalesOnlyRestriction(snapshot, evaluation);

            // Document facts come from the stored license document
            // (never client input).
            var facts = LicenseDocumentFacts.Read(state?.LicenseDocumentJson);

            // The stamp is the time taken inside the lock, so the TTL counts from the rebuild.
            _cache = (evaluation, snapshot, operational, facts, now);
            return (evaluation, snapshot, operational, facts);
        }
        finally
        {
            // Released in finally, so a throwing repository or resolver cannot leave later callers
            // blocked.
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Allowed results carry only the status; denials reuse the evaluation's message.
    /// </summary>
    public async Task<LicensePolicyCheckResult> CheckAsync(LicensePermission permission, CancellationToken ct)
    {
        var evaluation = await GetEvaluationAsync(ct).ConfigureAwait(false);
        return evaluation.Has(permission)
            ? LicensePolicyCheckResult.Allowed(evaluation.Status)
            : LicensePolicyCheckResult.Denied(permission, evaluation);
    }

    /// <summary>
    /// Records the permission, reason, status, request path and method. The permission name is the
    /// dedupe discriminator.
    /// </summary>
    public Task AuditDenialAsync(LicensePermission permission, HttpContext http, LicensePolicyCheckResult result, CancellationToken ct)
    {
        var newValueJson = JsonSerializer.Serialize(new
        {
            permission = permission.ToString(),
            reasonCode = result.ReasonCode,
            status = result.Status.ToString(),
            path = http.Request.Path.ToString(),
            method = http.Request.Method
        });

        return WriteDenialAuditAsync(http, permission.ToString(), result.ReasonCode,
            "license.operation_denied", "License", permission.ToString(), newValueJson, ct);
    }

    public Task AuditModuleDenialAsync(string moduleKey, HttpContext http, string reasonCode, CancellationToken ct)
    {
        var newValueJson = JsonSerializer.Serialize(new
        {
            module = moduleKey,
            reasonCode,
            path = http.Request.Path.ToString(),
            method = http.Request.Method
        });

        // The module: prefix keeps module keys apart from permission names in the dedupe key, e.g.
        // t1:u1:module:reports:CODE.
        return WriteDenialAuditAsync(http, $"module:{moduleKey}", reasonCode,
            "license.module_denied", "Module", moduleKey, newValueJson, ct);
    }

    private async Task WriteDenialAuditAsync(
        HttpContext http,
        string dedupeDiscriminator,
        string reasonCode,
        string action,
        string entityType,
        string entityId,
        string newValueJson,
        CancellationToken ct)
    {
        // Skip anonymous targets — no scope to attribute the row to.
        if (http.User.Identity?.IsAuthenticated != true)
        {
            // Anonymous callers never produce a row or a dedupe entry.
            return;
        }

        string tenantId;
        string branchId;
        string terminalId;
        string userId;
        try
        {
            var scope = AuthenticatedScope.From(http.User);
            tenantId = scope.TenantId;
            branchId = scope.BranchId;
            terminalId = scope.TerminalId;
            userId = scope.UserId;
        }
        catch (InvalidOperationException)
        {
            // If the principal lacks the claims AuthenticatedScope.From needs, it throws this and
            // the audit is skipped silently.
            return;
        }

        // A different reason code for the same user and subject counts as a new denial and is
        // written.
        var dedupeKey = $"{tenantId}:{userId}:{dedupeDiscriminator}:{reasonCode}";
        var now = _clock.GetUtcNow();
        if (_recentDenialAudits.TryGetValue(dedupeKey, out var lastWrittenAt) &&
            now - lastWrittenAt < AuditDedupeWindow)
        {
            return;
        }

        // The timestamp is stored before the insert, so if the insert throws, repeats are still
        // suppressed until the window passes.
        _recentDenialAudits[dedupeKey] = now;
        // Purges on every written row, which keeps the map from growing with stale keys.
        PurgeExpiredDedupeEntries(now);

        using var conn = _dbFactory.Create();
        conn.Open();

        // On Postgres the JSON text is cast to jsonb; other dialects bind it as plain text.
        var newValueCast = _dialect == SqlDialect.Postgres
            ? "CAST(@NewValue AS jsonb)"
            : "@NewValue";

        // The row id is a ULID built from the same timestamp as created_at. The correlation id is
        // the request's trace identifier.
        await conn.ExecuteAsync(new CommandDefinition(
            $@"INSERT INTO audit_logs
 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, correlation_id, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId, {newValueCast}, @CorrelationId, @Now)",
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = tenantId,
                BranchId = branchId,
                TerminalId = terminalId,
                UserId = userId,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                NewValue = newValueJson,
                CorrelationId = http.TraceIdentifier,
                Now = now
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// An entry exactly 60 seconds old survives the purge, but the dedupe check already lets that
    /// key write again.
    /// </summary>
    private void PurgeExpiredDedupeEntries(DateTimeOffset now)
    {
        foreach (var entry in _recentDenialAudits)
        {
            if (now - entry.Value > AuditDedupeWindow)
            {
                _recentDenialAudits.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// Applies offline degradation: a register restricted for being offline
    /// too long keeps selling but loses management features, with a clear
    /// banner notice; the warning stage only adds the notice.
    /// </summary>
    public static LicenseEvaluation ApplyOfflineDegradation(LicenseEvaluation evaluation, LicenseOperationalState operational)
    {
        // Non-operational results pass through unchanged, so degradation never reopens a blocked
        // register.
        if (!operational.IsOperational || !evaluation.IsOperational)
        {
            return evaluation;
        }

        // Only Restricted and Warning statuses carry offline stages; Active, Trial and others are
        // returned as they are.
        if (evaluation.Status is not (LicenseStatus.Restricted or LicenseStatus.Warning))
        {
            return evaluation;
        }

        // When OfflineDays is null, days is null and the messages use the wording without a day
        // count.
        var days = operational.OfflineDays?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Selling and returns stay open and management features close, and a Warning status
        // becomes Restricted.
        if (operational.OfflineRestricted)
        {
            var reason = days is null
                ? "Kasa uzun süredir internete bağlanıp lisansını doğrulayamadı."
                : $"Kasa {days} gündür internete bağlanıp lisansını doğrulayamadı.";
            // The hard-lock sentence is appended only when a hard-lock time is set, using the
            // local-date format below.
            var hard = operational.OfflineHardLockAtUtc is { } hardAt ? $" {FormatDate(hardAt)} tarihinde kasa tamamen kilitlenir." : string.Empty;
            var notice = $"{reason} Satış yapmaya devam edebilirsiniz; yönetim ekranları kasa internete bağlanana kadar kapalıdır.{hard}";
            // Sale and return stay open; every management flag is cleared; the warning countdown
            // is nulled because restriction replaces it.
            return evaluation with
            {
                Status = LicenseStatus.Restricted,
                IsOperational = true,
                CanStartSale = true,
                CanCreateReturn = true,
                CanModifyProducts = false,
                CanModifyStock = false,
                CanViewReports = false,
                CanExportData = false,
                CanCreateUserBackup = false,
                CanUsePatronApp = false,
                ReasonCode = "LICENSE_OFFLINE_RESTRICTED",
                UserMessage = notice,
                OfflineDays = operational.OfflineDays,
                OfflineWarningDaysLeft = null,
                OfflineNotice = notice
            };
        }

        // The warning stage leaves every permission flag and the status as they were and adds only
        // the offline fields and notice.
        if (operational.OfflineWarningDaysLeft is { } left)
        {
            var warn = days is null
                ? "Kasa uzun süredir internete bağlanamadı."
                : $"Kasa {days} gündür internete bağlanamadı.";
            return evaluation with
            {
                OfflineDays = operational.OfflineDays,
                OfflineWarningDaysLeft = left,
                OfflineNotice = $"{warn} {left.ToString(System.Globalization.CultureInfo.InvariantCulture)} gün içinde bağlanmazsa yönetim ekranları kapanır."
            };
        }

        // No offline stage applies, so the evaluation is returned unchanged.
        return evaluation;
    }

    /// <summary>
    /// Converts to the machine's local time zone and prints two-digit day and month with a
    /// four-digit year.
    /// </summary>
    internal static string FormatDate(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.Local).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    // Fallback evaluation for an installation with no stored license state:
    // Trial with every operation allowed.
    private static LicenseEvaluation UnknownInstallationFallback(DateTimeOffset now)
    {
        // Every permission is open and all end dates are null, so nothing in the fallback expires.
        return new LicenseEvaluation(
            Status: LicenseStatus.Trial,
            IsOperational: true,
            CanStartSale: true,
            CanCreateReturn: true,
            CanViewReports: true,
            CanModifyProducts: true,
            CanModifyStock: true,
            CanExportData: true,
            CanCreateUserBackup: true,
            CanUsePatronApp: true,
            TrialEndsAt: null,
            LicenseEndsAt: null,
            GraceEndsAt: null,
            RemainingDays: null,
            ReasonCode: "LICENSE_TRIAL_ACTIVE",
            UserMessage: "Lisans durumu henüz başlatılıyor.",
            EvaluatedAtUtc: now);
    }
}
