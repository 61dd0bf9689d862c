/*
 * Works out a terminal's fiscal-device compliance state and records the owner's signed
 * declarations, revocations and exemption requests, along with client and device events.
 * EvaluateAsync reads the terminal, tenant, device profile, exemptions and effective declaration,
 * then passes them through pure Derive* steps: technical state, regime, obligation, declaration
 * state, view and notice variant. Declaring or revoking takes two calls. CreateChallengeAsync puts
 * a short-lived challenge in an in-process dictionary, locked to the policy hashes. CompleteAsync
 * checks that challenge and the password, re-evaluates, and PersistDeclarationAsync writes the
 * event and declaration row in one transaction. Password failures are counted per user in a second
 * in-process dictionary.
 */
using System.Collections.Concurrent;
using System.Dynamic;
using System.Security.Claims;
using Dapper;
using Microsoft.Data.Sqlite;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Yazarkasa entegrasyonu yaptırmama beyanı, bildirim ve uyum olayları hizmeti.
///
/// Bildirim ve beyan metni aktif politikadan gelir; challenge politikanın hash'ine
/// kilitlenir ve onay anında yeniden karşılaştırılır. Beyan kaydı ile değişmez
/// olay zinciri terminal veritabanındaki tek transaction'da yazılır.
/// </summary>
public sealed class FiscalComplianceService
{
    /// <summary>
    /// Purpose values accepted by CreateChallengeAsync and stored on the challenge. CompleteAsync
    /// maps declare to the NO_INTEGRATION_BY_CHOICE record type and revoke to REVOCATION, and it
    /// also requires the stored purpose to match the caller's.
    /// </summary>
    public const string ChallengePurposeDeclare = "declare";
    public const string ChallengePurposeRevoke = "revoke";

    /// <summary>
    /// Shown to the user in a revoke challenge and stored as declaration_text of every revocation
    /// record. It is also part of the hashed body, so editing it changes the content hash of
    /// revocations written from then on.
    /// </summary>
    public const string RevocationText =
        "İşletme adına daha önce kaydedilen yazarkasa entegrasyonu yaptırmama beyanını geri alıyorum.";

    /// <summary>
    /// Checkbox wording paired with RevocationText; it is stored in checkbox_text and in the hashed
    /// body of revocation records.
    /// </summary>
    public const string RevocationCheckboxText =
        "Beyanın geri alınmasını işletme adına onaylıyorum.";

    /// <summary>
    /// Expiry is fixed when the challenge is created. CompleteAsync rejects a challenge whose
    /// ExpiresAt is at or before now, and PruneChallenges drops it on the next
    /// CreateChallengeAsync.
    /// </summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The window starts at a user's first failed password and is not extended by later failures.
    /// RegisterReauthFailure restarts it once 15 minutes have passed.
    /// </summary>
    private static readonly TimeSpan ReauthFailureWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Per-challenge limit: on the third wrong password the challenge is removed, so the user must
    /// open a new one even while the per-user lock is not yet active.
    /// </summary>
    private const int MaxPasswordAttempts = 3;
    /// <summary>
    /// Per-user limit. With five failures inside one window, IsReauthLocked returns true and
    /// CompleteAsync answers 429 before checking any password.
    /// </summary>
    private const int MaxReauthFailuresPerWindow = 5;
    /// <summary>
    /// Only sessions whose amr claim equals this value exactly (ordinal) count as owner sessions
    /// for declaring, revoking and requesting exemptions.
    /// </summary>
    private const string OwnerAuthMethod = "pwd";

    /// <summary>
    /// Shared projection for declaration rows; callers append their own WHERE/ORDER clauses.
    /// accepted_at is cast to text so ParseUtc can read it the same way on every dialect.
    /// </summary>
    private const string DeclarationSelect = """
SELECT id AS Id, idempotency_key AS IdempotencyKey, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId,
       user_id AS UserId, user_display_name AS UserDisplayName, user_roles AS UserRoles, auth_method AS AuthMethod,
       app_run_id AS AppRunId, event_id AS EventId, declaration_type AS DeclarationType, supersedes_id AS SupersedesId,
       policy_id AS PolicyId, policy_version AS PolicyVersion, notice_version AS NoticeVersion, notice_text AS NoticeText,
       declaration_text AS DeclarationText, checkbox_text AS CheckboxText, fiscal_configuration AS FiscalConfiguration,
       CAST(accepted_at AS TEXT) AS AcceptedAt, local_offset_minutes AS LocalOffsetMinutes, body AS Body,
       content_hash AS ContentHash, sync_status AS SyncStatus
  FROM fiscal_compliance_declarations
""";

    /// <summary>
    /// Used both by DeriveTechnicalState and ClassifyHealthTransition. Matching is ordinal and
    /// case-sensitive, so a status such as "unreachable" counts as neither failed nor healthy.
    /// </summary>
    private static readonly HashSet<string> FailedHealthStatuses = new(StringComparer.Ordinal)
    { "Unreachable", "NotReady" };

    /// <summary>
    /// A status in this set yields Connected and is the only kind of target that counts as a
    /// reconnection after a failed status.
    /// </summary>
    private static readonly HashSet<string> HealthyStatuses = new(StringComparer.Ordinal)
    { "Healthy", "Paired", "CloudActivated" };

    /// <summary>
    /// Providers mapped to the YnOkc document regime by DeriveRegime; ordinal match, so the
    /// provider string must be exactly one of these.
    /// </summary>
    private static readonly HashSet<string> YnOkcProviders = new(StringComparer.Ordinal)
    { "hugin-s1-pclink", "hugin-s1-cloud", "inpos-m530", "token-x30-tr", "token-x30-tr-wireless" };

    /// <summary>
    /// Providers mapped to the Gmoebys507 regime. A provider in neither set gets regime Unknown.
    /// </summary>
    private static readonly HashSet<string> Gmoebys507Providers = new(StringComparer.Ordinal)
    { "pavo-n86-rest", "odeal-d2d", "pluspay-cloud" };

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly FiscalCoordinator _coordinator;
    private readonly FiscalComplianceEventWriter _events;
    private readonly FiscalCompliancePolicyProvider _policies;
    private readonly AuthService _auth;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalComplianceService> _log;
    private readonly IConfiguration _config;
    private readonly FiscalComplianceSyncState? _syncState;
    private readonly FiscalCompliancePolicyHintHolder? _rollout;
    /// <summary>
    /// Open challenges keyed by their id. They live only in this instance's memory, so they
    /// disappear with it and a client must then request a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Challenge> _challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-user password-failure count and the time the current window began, read by
    /// IsReauthLocked and updated by RegisterReauthFailure.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Failures, DateTimeOffset WindowStart)> _reauthFailures = new(StringComparer.Ordinal);

    public FiscalComplianceService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator coordinator,
        FiscalComplianceEventWriter events,
        FiscalCompliancePolicyProvider policies,
        AuthService auth,
        TimeProvider clock,
        ILogger<FiscalComplianceService> log,
        IConfiguration config,
        FiscalComplianceSyncState? syncState = null,
        FiscalCompliancePolicyHintHolder? rollout = null)
    {
        // Both optional dependencies may be null: with no sync state the response's SyncState is
        // null, and with no rollout holder the rollout flag counts as off.
        _syncState = syncState;
        _rollout = rollout;
        _factory = factory;
        _dialect = dialect;
        _coordinator = coordinator;
        _events = events;
        _policies = policies;
        _auth = auth;
        _clock = clock;
        _log = log;
        _config = config;
    }

    // --------------------------------------------------------------- Erişim

    /// <summary>
    /// Beyanı vermeye yetkili kişi: kendi parolasıyla oturum açmış
    /// (<c>amr = pwd</c>) işletme yöneticisi. Kimlik/rol/terminal
    /// client'tan beklenmez, claim'den gelir.
    /// </summary>
    public static bool IsOwnerPasswordSession(ClaimsPrincipal user)
    {
        // A missing amr claim gives null, which never equals the method, so the session is
        // rejected even for a tenant administrator.
        return user.IsTenantAdministrator() && string.Equals(user.FindFirst("amr")?.Value, OwnerAuthMethod, StringComparison.Ordinal);
    }

    public bool IsNoticeEnabled()
    {
        // The configuration key is read as a nullable bool, so an absent key yields null and
        // leaves the decision to the central policy and rollout flag.
        return DecideNoticeEnabled(
            _config.GetValue<bool?>("FiscalCompliance:NoticeEnabled"),
            _policies.IsCentralActive,
            _rollout?.NoticeRolloutEnabled ?? false);
    }

    /// <summary>
    /// Rollout anahtarı: yapılandırmada değer varsa o geçerlidir; yoksa merkezi
    /// politika aktif VE rollout açık olmalıdır.
    /// </summary>
    internal static bool DecideNoticeEnabled(bool? configured, bool centralPolicyActive, bool rolloutEnabled)
    {
        // An explicit setting overrides everything. Example: configured false gives false even
        // with policy and rollout on. Null with policy active and rollout off gives false. Null
        // with both on gives true.
        return configured ?? (centralPolicyActive && rolloutEnabled);
    }

    // ------------------------------------------------------------- Okuma

    /// <summary>Oturumdaki kullanıcı için uyum durumunu değerlendirir.</summary>
    public async Task<FiscalComplianceStatusResponse> EvaluateAsync(
        ClaimsPrincipal user, string? appRunId, bool recordCheck, CancellationToken ct)
    {
        // Scope and owner flag come from the session claims, not from request input, so a caller
        // cannot evaluate another tenant or terminal this way.
        return await EvaluateAsync(AuthenticatedScope.From(user), IsOwnerPasswordSession(user), appRunId, recordCheck, ct);
    }

    /// <summary>
    /// Kullanıcı oturumu olmadan, arka plan işlerinden (ör. heartbeat özeti)
    /// çağrılan aynı değerlendirme.
    /// </summary>
    internal async Task<FiscalComplianceStatusResponse> EvaluateAsync(
        AuthenticatedScope scope, bool owner, string? appRunId, bool recordCheck, CancellationToken ct)
    {
        // One policy snapshot is used for the whole evaluation, so scope, supported providers and
        // version comparisons all refer to the same policy even if it changes meanwhile.
        ActiveFiscalCompliancePolicy policy = _policies.GetActive();
        DateTimeOffset now = _clock.GetUtcNow();

        using var conn = _factory.Create();
        conn.Open();
        // The terminal is looked up within the scope's tenant. No row gives null, which later
        // defaults the kind to POS and leaves the name empty.
        TerminalRow? terminal = await conn.QuerySingleOrDefaultAsync<TerminalRow>(new CommandDefinition(
            "SELECT name AS Name, terminal_kind AS Kind FROM terminals WHERE id=@Id AND tenant_id=@TenantId", new { Id = scope.TerminalId, scope.TenantId }, cancellationToken: ct));

        // Blank or missing kind is treated as a POS terminal. That keeps a terminal without a
        // recorded kind inside the compliance checks rather than marking it not applicable.
        string terminalKind = string.IsNullOrWhiteSpace(terminal?.Kind) ? "POS" : terminal.Kind.Trim();
        string? sector = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT industry_type FROM tenants WHERE id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        string? intent = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT integration_intent FROM fiscal_integration_settings WHERE tenant_id=@TenantId", new { scope.TenantId }, cancellationToken: ct));

        // The coordinator supplies fiscal mode, profile id and provider for this tenant, branch
        // and terminal; its FiscalMode drives the first checks in DeriveTechnicalState.
        FiscalDeviceDescription description = await _coordinator.DescribeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, null, ct);

        ProfileRow? profile = null;
        // The profile is read only when the description names one, and only within the same
        // tenant. A profile id whose row is missing leaves profile null, and health becomes
        // unknown.
        if (description.ProfileId is not null)
        {
            profile = await conn.QuerySingleOrDefaultAsync<ProfileRow>(new CommandDefinition(
                $"""
SELECT id AS Id, name AS Name, provider AS Provider, last_health_status AS HealthStatus,
       {_dialect.TimestampAsText("last_health_check_at")} AS LastHealthCheckAt
  FROM fiscal_device_profiles WHERE id=@Id AND tenant_id=@TenantId
""",
                new { Id = description.ProfileId, scope.TenantId }, cancellationToken: ct));
        }

        // Time of the newest completed fiscal receipt on this terminal. Rows with no device model,
        // or a model containing "mock" in any letter case, are skipped. With no match MAX returns
        // NULL, which ParseNullable turns into null.
        string? lastReceipt = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"""
SELECT {_dialect.TimestampAsText("MAX(finished_at)")} FROM fiscal_transactions
 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status='FiscalCompleted'
   AND device_model IS NOT NULL AND LOWER(device_model) NOT LIKE '%mock%'
""",
            new { scope.TenantId, TerminalId = scope.TerminalId }, cancellationToken: ct));

        // The profile's provider takes precedence over the coordinator's, so a stored profile
        // decides both the regime and the supported-provider check.
        string? provider = profile?.Provider ?? description.Provider;
        (string technical, string? stateDetail) = DeriveTechnicalState(terminalKind, description, profile, provider, policy.Policy);
        // Order matters: regime and view depend on the technical state, and the variant depends on
        // view, technical state and obligation.
        string regime = DeriveRegime(technical, provider);
        string obligation = await DeriveObligationAsync(conn, scope.TenantId, sector, policy.Policy, now, ct);
        // The effective declaration is looked up per tenant, not per terminal, so one owner
        // declaration covers every terminal of the tenant.
        DeclarationRow? latest = await LoadEffectiveDeclarationAsync(conn, scope.TenantId, ct);
        string declarationState = DeriveDeclarationState(latest, policy.Policy.PolicyVersion);
        string view = DeriveView(technical, obligation);
        string? variant = DeriveVariant(view, technical, obligation, policy.Policy);
        // Only the not_integrated variant offers a declaration. Unsupported devices, invalid
        // configuration, pending exemptions and a policy that does not offer integration all give
        // other variants and no declaration.
        bool declarationAvailable = variant == "not_integrated";
        // An outdated or revoked declaration still allows a new one; only a declaration recorded
        // under the active policy version blocks it.
        bool canDeclare = declarationAvailable && owner && declarationState != "RecordedCurrent";
        string? canDeclareReason = null;
        // When both apply, the missing owner session is reported. Example: a cashier seeing an
        // already declared terminal gets OWNER_PASSWORD_SESSION_REQUIRED, not ALREADY_DECLARED.
        if (declarationAvailable && !canDeclare)
        {
            canDeclareReason = !owner ? "OWNER_PASSWORD_SESSION_REQUIRED" : "ALREADY_DECLARED";
        }

        // Stored timestamps are text; ParseNullable turns blank values into null rather than
        // failing.
        var device = new ComplianceDeviceSummary(
            description.FiscalMode,
            provider,
            description.ProfileId,
            profile?.Name,
            profile?.HealthStatus,
            ParseNullable(profile?.LastHealthCheckAt),
            ParseNullable(lastReceipt),
            stateDetail);

        string? eventId = null;
        // Only callers asking for it write a check event; the internal re-evaluations in the
        // challenge and completion paths pass false and leave no trace.
        if (recordCheck)
        {
            // The marker combines core run, app run, user and the evaluated state. Repeating the
            // check with unchanged state produces the same marker string; any change, such as a
            // new policy version, produces a new one.
            string dedupe = string.Join('|', view, technical, obligation, declarationState, policy.Policy.PolicyVersion);
            RecordedComplianceEvent? gate = await _events.TryAppendAsync(new ComplianceEventDraft(
                scope.TenantId, scope.BranchId, scope.TerminalId, "FiscalComplianceChecked", scope.UserId, appRunId,
                $"checked:{CoreRunIdentity.Id}:{appRunId ?? "-"}:{scope.UserId}:{dedupe}",
                technical, obligation, declarationState, view, policy.Policy.PolicyVersion,
                DeviceSnapshot(device, terminalKind, regime),
                new { variant, sector, intent }), ct);
            // eventId stays null when the writer returns null instead of a recorded event.
            eventId = gate?.Id;
        }

        // CanRevoke and CanRequestExemption depend only on the view (plus the owner flag for
        // revoke); whether a revocable declaration exists is checked later in
        // CreateChallengeAsync. SyncState reads the clock again rather than reusing now.
        return new FiscalComplianceStatusResponse(
            View: view,
            TechnicalState: technical,
            DocumentRegime: regime,
            ObligationState: obligation,
            DeclarationState: declarationState,
            NoticeVariant: variant,
            NoticeEligible: variant is not null,
            DeclarationAvailable: declarationAvailable,
            CanDeclare: canDeclare,
            CanDeclareReason: canDeclareReason,
            CanRevoke: owner && view == "NotIntegrated",
            CanRequestExemption: view == "NotIntegrated",
            NoticeEnabled: IsNoticeEnabled(),
            Device: device,
            Terminal: new ComplianceTerminalSummary(scope.TerminalId, terminal?.Name, terminalKind),
            Sector: sector,
            IntegrationIntent: intent,
            Declaration: latest is null ? null : ToSummary(latest),
            Policy: PolicySummary(policy),
            RunId: CoreRunIdentity.Id,
            EvaluatedAtUtc: now,
            RecordedEventId: eventId,
            SyncState: _syncState?.Summary(_clock.GetUtcNow()));
    }

    /// <summary>
    /// Teknik durumu terminal türü, mali mod, profil, sağlayıcı ve son sağlık
    /// durumundan türetir.
    /// </summary>
    internal static (string State, string? Detail) DeriveTechnicalState(
        string terminalKind, FiscalDeviceDescription description, ProfileRow? profile, string? provider, FiscalCompliancePolicy policy)
    {
        // Checks run top to bottom and the first match wins. Example: fiscal mode "none" with a
        // mock provider returns NO_FISCAL_DEVICE, because the mode test comes before the mock
        // test. Terminals that do not sell are excluded before any device data is looked at.
        if (terminalKind is "PRICE_CHECK" or "MENU_SCREEN")
        {
            return ("NotApplicableForTerminal", "TERMINAL_DOES_NOT_SELL");
        }

        if (description.FiscalMode == "disabled")
        {
            return ("IntegrationDisabled", "INTEGRATION_DISABLED");
        }

        if (description.FiscalMode == "none")
        {
            return ("NotConfigured", "NO_FISCAL_DEVICE");
        }

        // Any provider containing "mock", in any letter case, is treated as no device at all,
        // matching how the receipt query ignores mock device models.
        if (provider is not null && provider.Contains("mock", StringComparison.OrdinalIgnoreCase))
        {
            return ("NotConfigured", "MOCK_DEVICE");
        }

        // A configured fiscal mode without a profile id or provider means the terminal points at
        // no usable device.
        if (description.ProfileId is null || provider is null)
        {
            return ("ConfigurationInvalid", "NO_DEVICE_FOR_TERMINAL");
        }

        // The provider must appear exactly (ordinal) in the active policy's list. A supported
        // provider with different letter casing is therefore reported as unsupported.
        if (!policy.SupportedProviders.Contains(provider, StringComparer.Ordinal))
        {
            return ("UnsupportedDevice", "PROVIDER_NOT_IN_POLICY");
        }

        // Health is taken only from the loaded profile. A profile that was never checked has a
        // null status and yields Unknown with NEVER_CHECKED.
        string? health = profile?.HealthStatus;
        if (health is null)
        {
            return ("Unknown", "NEVER_CHECKED");
        }

        if (HealthyStatuses.Contains(health))
        {
            return ("Connected", null);
        }

        if (FailedHealthStatuses.Contains(health))
        {
            // For the providers listed here a failed status is reported as ServiceUnavailable, and
            // for all other providers as Disconnected. The detail is the raw status upper-cased,
            // e.g. NotReady gives NOTREADY.
            bool service = provider is "odeal-d2d" or "pluspay-cloud" or "token-x30-tr-wireless" or "hugin-s1-cloud" or "inpos-m530" or "token-x30-tr";
            return (service ? "ServiceUnavailable" : "Disconnected", health.ToUpperInvariant());
        }

        // A status that is neither healthy nor failed (for example some other value the device
        // reports) is passed through as the detail with state Unknown.
        return ("Unknown", health);
    }

    /// <summary>Belge rejimi her fiziksel makine için değil, terminalin girdiği sağlayıcıya göre türetilir.</summary>
    internal static string DeriveRegime(string technical, string? provider)
    {
        // These three states mean no fiscal device applies, so no regime is reported even if a
        // provider is set.
        if (technical is "NotConfigured" or "IntegrationDisabled" or "NotApplicableForTerminal")
        {
            return "None";
        }

        // Reached by states that passed the configured-device checks, or by ConfigurationInvalid
        // where a provider may be missing.
        if (provider is null)
        {
            return "Unknown";
        }

        if (YnOkcProviders.Contains(provider))
        {
            return "YnOkc";
        }

        if (Gmoebys507Providers.Contains(provider))
        {
            return "Gmoebys507";
        }

        return "Unknown";
    }

    private async Task<string> DeriveObligationAsync(
        System.Data.IDbConnection conn, string tenantId, string? sector, FiscalCompliancePolicy policy, DateTimeOffset now, CancellationToken ct)
    {
        // Blank sector falls back to the policy's choice for unknown sectors; otherwise the
        // trimmed sector must be in the policy scope list by ordinal match.
        bool inScope = string.IsNullOrWhiteSpace(sector)
            ? policy.UnknownSectorInScope
            : policy.SectorScope.Contains(sector.Trim(), StringComparer.Ordinal);

        // All exemption rows of the tenant are read once and examined in memory by the three
        // passes below.
        var rows = (await conn.QueryAsync<ExemptionRow>(new CommandDefinition(
            $"""
SELECT exemption_type AS ExemptionType, verification_status AS VerificationStatus,
       {_dialect.TimestampAsText("valid_until")} AS ValidUntil
  FROM fiscal_compliance_exemptions WHERE tenant_id=@TenantId
""",
            new { TenantId = tenantId }, cancellationToken: ct))).ToList();

        // A verified, unexpired exemption wins before the scope check, so it is reported even for
        // an out-of-scope sector. A verified row with no valid_until never expires.
        foreach (ExemptionRow row in rows.Where(e => e.VerificationStatus == "Verified"))
        {
            // Expiry is inclusive: valid_until equal to now already counts as expired and is
            // skipped.
            if (ParseNullable(row.ValidUntil) is { } until && until <= now)
            {
                continue;
            }

            return ExemptionTypes.IsAlternativeSystem(row.ExemptionType)
                ? "AlternativeSystemVerified"
                : "ExemptionVerified";
        }

        // Out-of-scope tenants never see pending or expired exemption states; those are only
        // reported inside the policy scope.
        if (!inScope)
        {
            return "OutOfPolicyScope";
        }

        // The first pending row decides between alternative-system and exemption wording.
        ExemptionRow? pending = rows.FirstOrDefault(e => e.VerificationStatus == "Pending");
        if (pending is not null)
        {
            return ExemptionTypes.IsAlternativeSystem(pending.ExemptionType)
                ? "AlternativeSystemPending"
                : "ExemptionPending";
        }

        // Expired means an explicit Expired status or a verified row past valid_until. Example:
        // one verified row whose valid_until passed yesterday and no pending rows, in scope, gives
        // ExemptionExpired; with no exemption rows at all it gives InPolicyScope.
        bool expired = rows.Any(e => e.VerificationStatus == "Expired"
            || (e.VerificationStatus == "Verified"
                && ParseNullable(e.ValidUntil) is { } v && v <= now));
        return expired ? "ExemptionExpired" : "InPolicyScope";
    }

    /// <summary>Etkin beyan aktif politika sürümüne aitse güncel, değilse eski sayılır; geri alma kaydı Revoked olur.</summary>
    internal static string DeriveDeclarationState(DeclarationRow? latest, int activePolicyVersion)
    {
        // No effective declaration for the tenant, or every one superseded, yields None.
        if (latest is null)
        {
            return "None";
        }

        if (latest.DeclarationType == "REVOCATION")
        {
            return "Revoked";
        }

        // Versions are compared as numbers after widening; a declaration made under policy version
        // 3 while version 4 is active yields RecordedOutdated, which allows a new declaration.
        return latest.PolicyVersion == activePolicyVersion ? "RecordedCurrent" : "RecordedOutdated";
    }

    internal static string DeriveView(string technical, string obligation)
    {
        // The technical state decides first. Only NotConfigured, IntegrationDisabled,
        // ConfigurationInvalid and UnsupportedDevice fall to the obligation. Example:
        // NotConfigured with AlternativeSystemVerified gives AlternativeSystem; with
        // ExemptionPending it gives NotIntegrated.
        return technical switch
        {
            "NotApplicableForTerminal" => "NotApplicable",
            "Connected" => "IntegratedConnected",
            "Disconnected" or "ServiceUnavailable" => "IntegratedDisconnected",
            "Unknown" => "Unknown",
            _ => obligation switch
            {
                "ExemptionVerified" => "Exempt",
                "AlternativeSystemVerified" => "AlternativeSystem",
                _ => "NotIntegrated",
            },
        };
    }

    /// <summary>Bildirim varyantı. Null: bildirim gösterilmez.</summary>
    internal static string? DeriveVariant(string view, string technical, string obligation, FiscalCompliancePolicy policy)
    {
        // A disconnected device always gets the fault notice, whatever the obligation or policy
        // scope.
        if (view == "IntegratedDisconnected")
        {
            return "technical_fault";
        }

        if (view != "NotIntegrated")
        {
            return null;
        }

        // Out-of-scope tenants get no notice, even if the device is not integrated.
        if (obligation == "OutOfPolicyScope")
        {
            return null;
        }

        // Device problems take precedence over pending exemption states. Example:
        // UnsupportedDevice with ExemptionPending yields unsupported_device.
        if (technical == "UnsupportedDevice")
        {
            return "unsupported_device";
        }

        if (technical == "ConfigurationInvalid")
        {
            return "configuration_invalid";
        }

        if (obligation == "ExemptionPending")
        {
            return "exemption_pending";
        }

        if (obligation == "AlternativeSystemPending")
        {
            return "alternative_pending";
        }

        // Reached for NotConfigured or IntegrationDisabled with InPolicyScope or ExemptionExpired.
        // Only the not_integrated result lets EvaluateAsync offer a declaration.
        return policy.IntegrationOffered ? "not_integrated" : "service_not_offered";
    }

    // ---------------------------------------------- Yaşam döngüsü lisansı

    /// <summary>
    /// Lisans heartbeat'i için kişisel veri içermeyen uyum özeti: aynı
    /// değerlendirme, artı henüz senkronize edilmemiş olay ve beyan sayısı.
    /// </summary>
    public async Task<FiscalComplianceSummaryHeartbeat?> BuildHeartbeatSummaryAsync(string tenantId, string terminalId, CancellationToken ct)
    {
        // Branch and pending count are read on a short-lived connection that is closed before
        // EvaluateAsync opens its own.
        string branchId;
        long pending;
        using (var conn = _factory.Create())
        {
            conn.Open();
            var branch = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = terminalId, TenantId = tenantId }, cancellationToken: ct));
            // An unknown terminal or one without a branch gives no summary at all.
            if (string.IsNullOrEmpty(branch))
            {
                return null;
            }
            branchId = branch;

            // Pending compliance events for the terminal plus pending declarations written on it
            // give the count of records not yet synchronized.
            long localPending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"SELECT {_dialect.AsLong("COUNT(*)")} FROM fiscal_compliance_events WHERE terminal_id=@TerminalId AND sync_status='Pending'",
                new { TerminalId = terminalId }, cancellationToken: ct));
            long declarationPending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"""
SELECT {_dialect.AsLong("COUNT(*)")} FROM fiscal_compliance_declarations
 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND sync_status='Pending'
""",
                new { TenantId = tenantId, TerminalId = terminalId }, cancellationToken: ct));
            pending = localPending + declarationPending;
        }

        // The scope carries empty user id and display values and owner is false, so the evaluation
        // works without a session and writes no check event.
        var status = await EvaluateAsync(new AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, string.Empty), false, null, false, ct);

        // No user identity is included; the pending total is capped to int range, e.g. a long
        // count above int.MaxValue is reported as int.MaxValue.
        return new FiscalComplianceSummaryHeartbeat(
            status.View,
            status.TechnicalState,
            status.DeclarationState,
            status.Policy.PolicyVersion,
            status.Declaration?.PolicyVersion,
            status.Declaration?.AcceptedAtUtc,
            status.IntegrationIntent,
            (int)Math.Min(pending, int.MaxValue));
    }

    public ActiveFiscalCompliancePolicy GetPolicy() => _policies.GetActive();

    private static CompliancePolicySummary PolicySummary(ActiveFiscalCompliancePolicy policy)
    {
        // Combines policy identity and versions with the active snapshot's source, approval status
        // and content hash, so clients can tell which policy text they were shown.
        return new CompliancePolicySummary(policy.Policy.Id, policy.Policy.PolicyVersion, policy.Policy.NoticeVersion, policy.Source, policy.Policy.ApprovalStatus, policy.ContentHash);
    }

    // ------------------------------------------------ Challenge + re-auth

    public async Task<ComplianceResult<ComplianceChallengeResponse>> CreateChallengeAsync(
        ClaimsPrincipal user, string purpose, string? targetDeclarationId, string? appRunId, CancellationToken ct)
    {
        // Owner session and purpose are checked before any database access; an invalid purpose
        // returns 400 after a non-owner has already received 403.
        if (!IsOwnerPasswordSession(user))
        {
            return ComplianceResult<ComplianceChallengeResponse>.Fail(403, "FISCAL_COMPLIANCE_DECLARE_FORBIDDEN",
                "Beyanı yalnız işletme sahibi kendi parolasıyla açtığı oturumda verebilir.");
        }

        if (purpose is not (ChallengePurposeDeclare or ChallengePurposeRevoke))
        {
            return ComplianceResult<ComplianceChallengeResponse>.Fail(400, "FISCAL_COMPLIANCE_INVALID",
                "Geçersiz işlem türü. Beklenen: declare, revoke.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        ActiveFiscalCompliancePolicy policy = _policies.GetActive();

        // Bu ön kontrol kolaylık içindir; kesin kontrol onay anında
        // CompleteAsync'teki yeniden değerlendirmede ve transaction içinde yapılır.
        if (purpose == ChallengePurposeDeclare)
        {
            // Re-uses the full evaluation with no event written; both the not-applicable and the
            // already-recorded cases return 409 before a challenge is created.
            FiscalComplianceStatusResponse status = await EvaluateAsync(user, appRunId, false, ct);
            if (!status.DeclarationAvailable)
            {
                return ComplianceResult<ComplianceChallengeResponse>.Fail(409, "FISCAL_COMPLIANCE_DECLARATION_NOT_APPLICABLE",
                    "Bu kasanın mali durumu için entegrasyon yaptırmama beyanı uygun değil (cihaz bağlı, arızalı, desteklenmiyor ya da inceleme sürüyor).");
            }

            if (status.DeclarationState == "RecordedCurrent")
            {
                return ComplianceResult<ComplianceChallengeResponse>.Fail(409, "FISCAL_COMPLIANCE_DECLARATION_NOT_APPLICABLE",
                    "Bu politika sürümü için işletme beyanı zaten kayıtlı.");
            }
        }
        else
        {
            // Revoke: hedef beyanın hâlâ etkin (geçersiz kılınmamış) kayıt olup
            // olmadığına önceden bakılır; eski bir beyan için challenge verilmez.
            using var conn = _factory.Create();
            // A revoke challenge is issued only for the tenant's current effective declaration.
            // Passing the id of a superseded or unknown declaration returns 404, and a null target
            // id never matches.
            conn.Open();
            DeclarationRow? effective = await LoadEffectiveDeclarationAsync(conn, scope.TenantId, ct);
            if (effective is null || effective.Id != targetDeclarationId)
            {
                return ComplianceResult<ComplianceChallengeResponse>.Fail(404, "FISCAL_COMPLIANCE_NOT_FOUND",
                    "Geri alınacak geçerli bir beyan bulunamadı.");
            }

            if (effective.DeclarationType == "REVOCATION")
            {
                return ComplianceResult<ComplianceChallengeResponse>.Fail(409, "FISCAL_COMPLIANCE_ALREADY_REVOKED",
                    "Beyan zaten geri alınmış.");
            }
        }

        // Expired and used challenges are dropped before the new one is added, so the dictionary
        // is trimmed only when challenges are created.
        PruneChallenges();
        DateTimeOffset now = _clock.GetUtcNow();
        // The challenge records who, where and what it was created for, plus the notice and
        // declaration hashes of the policy at this moment; CompleteAsync compares every one of
        // these fields.
        var challenge = new Challenge(
            Ulid.NewUlid(now),
            purpose,
            scope.TenantId,
            scope.TerminalId,
            scope.UserId,
            targetDeclarationId,
            policy.NoticeHash,
            policy.DeclarationHash,
            now + ChallengeLifetime);
        _challenges[challenge.Id] = challenge;

        if (purpose == ChallengePurposeDeclare)
        {
            // Only declare challenges write a start event. The marker includes the challenge id,
            // so each challenge produces its own marker.
            await _events.TryAppendAsync(new ComplianceEventDraft(
                scope.TenantId, scope.BranchId, scope.TerminalId, "DeclarationStarted",
                scope.UserId, appRunId, $"challenge:{challenge.Id}", null, null, null, null,
                policy.Policy.PolicyVersion, null, new { challengeId = challenge.Id }), ct);
        }

        // Revoke challenges show fixed wording instead of the policy's declaration, so revocation
        // text does not change with policy versions.
        PolicyDeclaration declaration = purpose == ChallengePurposeDeclare
            ? policy.Policy.Declaration
            : new PolicyDeclaration([new PolicyBlock("paragraph", RevocationText, null)], RevocationCheckboxText);

        return ComplianceResult<ComplianceChallengeResponse>.Ok(new ComplianceChallengeResponse(
            challenge.Id,
            purpose,
            challenge.ExpiresAt,
            policy.Policy.PolicyVersion,
            policy.NoticeHash,
            policy.DeclarationHash,
            policy.Policy.Notice,
            declaration,
            targetDeclarationId));
    }

    public async Task<ComplianceResult<ComplianceDeclarationRecord>> AcceptDeclarationAsync(
        ClaimsPrincipal user, string? idempotencyKey, string? challengeId, string? password, bool accepted,
        string? noticeHash, string? declarationHash, string? appRunId, CancellationToken ct)
    {
        // Declarations have no target, so the challenge must also have been created without one.
        return await CompleteAsync(user, ChallengePurposeDeclare, idempotencyKey, challengeId, password, accepted,
            noticeHash, declarationHash, targetDeclarationId: null, appRunId, ct);
    }

    public async Task<ComplianceResult<ComplianceDeclarationRecord>> RevokeDeclarationAsync(
        ClaimsPrincipal user, string declarationId, string? idempotencyKey, string? challengeId, string? password, bool accepted,
        string? appRunId, CancellationToken ct)
    {
        // The declaration id from the request is compared with the challenge's target and, inside
        // the transaction, with the tenant's effective declaration.
        return await CompleteAsync(user, ChallengePurposeRevoke, idempotencyKey, challengeId, password, accepted,
            noticeHash: null, declarationHash: null, targetDeclarationId: declarationId, appRunId, ct);
    }

    private async Task<ComplianceResult<ComplianceDeclarationRecord>> CompleteAsync(
        ClaimsPrincipal user, string purpose, string? idempotencyKey, string? challengeId, string? password, bool accepted,
        string? noticeHash, string? declarationHash, string? targetDeclarationId, string? appRunId, CancellationToken ct)
    {
        if (!IsOwnerPasswordSession(user))
        {
            return ComplianceResult<ComplianceDeclarationRecord>.Fail(403, "FISCAL_COMPLIANCE_DECLARE_FORBIDDEN",
                "Beyanı yalnız işletme sahibi kendi parolasıyla açtığı oturumda verebilir.");
        }

        idempotencyKey = idempotencyKey?.Trim();
        // Keys are trimmed before both the length check and the lookup, so " k " and "k" are the
        // same key. Empty or over 100 characters is rejected.
        if (string.IsNullOrEmpty(idempotencyKey) || idempotencyKey.Length > 100)
        {
            return ComplianceResult<ComplianceDeclarationRecord>.Fail(400, "FISCAL_COMPLIANCE_IDEMPOTENCY_KEY_REQUIRED",
                "Idempotency-Key başlığı zorunludur.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        string expectedType = purpose == ChallengePurposeDeclare ? "NO_INTEGRATION_BY_CHOICE" : "REVOCATION";

        using (var conn = _factory.Create())
        {
            conn.Open();
            // The idempotency lookup runs before the challenge check, because a successful request
            // removes its challenge. A repeated request with the same key therefore gets the
            // stored record back instead of a challenge error.
            ComplianceDeclarationRecord? existing = await FindByIdempotencyKeyAsync(conn, scope.TenantId, idempotencyKey, ct);
            if (existing is not null)
            {
                // A key reused by another user or for the other record type is a conflict; the
                // same user repeating the same type gets the existing record with 200.
                return existing.UserId == scope.UserId && existing.DeclarationType == expectedType
                    ? ComplianceResult<ComplianceDeclarationRecord>.Ok(existing)
                    : Fail(409, "FISCAL_COMPLIANCE_IDEMPOTENCY_CONFLICT", "Bu Idempotency-Key başka bir kayıt için kullanılmış.");
            }
        }

        // Every field the challenge locked must match the current session and request. Any
        // mismatch, an unknown id or expiry gives the same 400, so the response does not reveal
        // which check failed.
        if (string.IsNullOrEmpty(challengeId)
            || !_challenges.TryGetValue(challengeId, out Challenge? challenge)
            || challenge.Purpose != purpose
            || challenge.TenantId != scope.TenantId
            || challenge.UserId != scope.UserId
            || challenge.TerminalId != scope.TerminalId
            || challenge.TargetDeclarationId != targetDeclarationId
            || challenge.ExpiresAt <= _clock.GetUtcNow())
        {
            return Fail(400, "FISCAL_COMPLIANCE_CHALLENGE_INVALID", "Doğrulama süresi doldu ya da geçersiz. Beyan ekranını yeniden açın.");
        }

        if (challenge.Used)
        {
            return Fail(409, "FISCAL_COMPLIANCE_CHALLENGE_USED", "Bu doğrulama zaten kullanıldı.");
        }

        // The accepted flag is checked after the challenge, so a missing tick does not consume or
        // remove the challenge and the user can retry with it.
        if (!accepted)
        {
            return Fail(400, "FISCAL_COMPLIANCE_NOT_ACCEPTED", "Onay kutusu işaretlenmeden beyan kaydedilemez.");
        }

        // Challenge'ın kilitlendiği ve istemcinin gönderdiği hash'ler aktif
        // politikayla karşılaştırılır.
        ActiveFiscalCompliancePolicy policy = _policies.GetActive();
        // Only declarations compare hashes. Both the locked hashes and the client's must equal the
        // active policy, so a policy change after the challenge was opened, or text edited on the
        // client, is caught. The challenge is removed, forcing a new one with the new text.
        if (purpose == ChallengePurposeDeclare
            && (challenge.NoticeHash != policy.NoticeHash
                || challenge.DeclarationHash != policy.DeclarationHash
                || noticeHash != policy.NoticeHash
                || declarationHash != policy.DeclarationHash))
        {
            _challenges.TryRemove(challenge.Id, out _);
            return Fail(409, "FISCAL_COMPLIANCE_POLICY_CHANGED", "Bildirim metni güncellendi. Lütfen yeni metni okuyup yeniden onaylayın.");
        }

        // The lock is checked before password verification, so a locked user's attempts are not
        // checked against the password store and do not add failures.
        if (IsReauthLocked(scope.UserId))
        {
            return Fail(429, "FISCAL_COMPLIANCE_REAUTH_LOCKED", "Çok fazla hatalı parola denemesi. Lütfen 15 dakika sonra yeniden deneyin.");
        }

        bool passwordOk = await _auth.VerifyPasswordForUserAsync(scope.TenantId, scope.UserId, password, ct);
        if (!passwordOk)
        {
            // A wrong password counts against both the user's window and this challenge. Example:
            // the third failure on one challenge removes it even if the user has only three
            // failures in the window.
            RegisterReauthFailure(scope.UserId);
            int failures = challenge.RegisterFailure();
            if (failures >= MaxPasswordAttempts)
            {
                _challenges.TryRemove(challenge.Id, out _);
            }

            // The marker includes the failure count, so each failed attempt on a challenge gets
            // its own marker and rejected event.
            await _events.TryAppendAsync(new ComplianceEventDraft(
                scope.TenantId, scope.BranchId, scope.TerminalId, "DeclarationRejected",
                scope.UserId, appRunId, $"rejected:{challenge.Id}:{failures}", null, null, null, null,
                policy.Policy.PolicyVersion, null, new { challengeId = challenge.Id, purpose, reason = "REAUTH_FAILED", failures }), ct);
            return Fail(403, "FISCAL_COMPLIANCE_REAUTH_FAILED", "Parola doğrulanamadı.");
        }

        // A correct password clears the user's failure history immediately, resetting the lock
        // window.
        _reauthFailures.TryRemove(scope.UserId, out _);
        // Two concurrent requests can pass the earlier Used check; the atomic consume lets only
        // one proceed and the other gets the same 409.
        if (!challenge.TryConsume())
        {
            return Fail(409, "FISCAL_COMPLIANCE_CHALLENGE_USED", "Bu doğrulama zaten kullanıldı.");
        }

        // The challenge is removed before re-evaluation and persistence, so if those fail the user
        // must open a new challenge.
        _challenges.TryRemove(challenge.Id, out _);

        if (purpose == ChallengePurposeDeclare)
        {
            // Challenge açıldıktan sonra mali durum değişmiş olabilir; yeniden değerlendirilir.
            FiscalComplianceStatusResponse current = await EvaluateAsync(user, appRunId, false, ct);
            if (!current.DeclarationAvailable)
            {
                return Fail(409, "FISCAL_COMPLIANCE_DECLARATION_NOT_APPLICABLE",
                    "Mali durum değişti; entegrasyon yaptırmama beyanı artık uygun değil.");
            }

            return await PersistDeclarationAsync(user, scope, policy, expectedType, idempotencyKey, appRunId, null, current, ct);
        }

        // Revocations are not gated on the current state; the evaluation is only used to snapshot
        // the configuration stored with the record.
        FiscalComplianceStatusResponse revocationConfiguration = await EvaluateAsync(user, appRunId, false, ct);
        return await PersistDeclarationAsync(user, scope, policy, expectedType, idempotencyKey, appRunId, targetDeclarationId, revocationConfiguration, ct);
    }

    private async Task<ComplianceResult<ComplianceDeclarationRecord>> PersistDeclarationAsync(
        ClaimsPrincipal user, AuthenticatedScope scope, ActiveFiscalCompliancePolicy policy, string type,
        string idempotencyKey, string? appRunId, string? supersedesId, FiscalComplianceStatusResponse configuration, CancellationToken ct)
    {
        // Roles are sorted ordinally before joining, so the same role set always yields the same
        // string and the same body hash, whatever order the claims arrived in.
        string roles = string.Join(',', user.FindAll("role").Select(c => c.Value).Order(StringComparer.Ordinal));
        string authMethod = user.FindFirst("amr")?.Value ?? "unknown";
        bool revocation = type == "REVOCATION";
        string declarationText = revocation ? RevocationText : policy.DeclarationText;
        string checkboxText = revocation ? RevocationCheckboxText : policy.Policy.Declaration.CheckboxText;
        // The canonical serializer turns the evaluated state into a fixed JSON text. It is stored
        // both as its own column and inside the hashed body.
        string fiscalConfiguration = FiscalComplianceCanonicalJson.Serialize(new
        {
            view = configuration.View,
            technicalState = configuration.TechnicalState,
            documentRegime = configuration.DocumentRegime,
            obligationState = configuration.ObligationState,
            fiscalMode = configuration.Device.FiscalMode,
            provider = configuration.Device.Provider,
            deviceProfileId = configuration.Device.ProfileId,
            healthStatus = configuration.Device.HealthStatus,
            terminalKind = configuration.Terminal.Kind,
            sector = configuration.Sector,
            integrationIntent = configuration.IntegrationIntent,
        });

        // Serileştirme hataları TransactionRetry içinde yeniden denenir. Aynı
        // anahtarla eşzamanlı iki istek UNIQUE ihlaline düşerse işlem baştan
        // denenir; ikinci tur mevcut kaydı döndürür.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
                {
                    using var conn = _factory.Create();
                    conn.Open();
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        // Locking the tenant row puts concurrent declaration writes for the same
                        // tenant in order, so the effective-declaration read and the insert below
                        // see a stable latest record. The lock clause comes from the dialect.
                        await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                            $"SELECT id FROM tenants WHERE id=@TenantId{_dialect.RowLockSuffix}", new { scope.TenantId }, transaction: tx, cancellationToken: ct));

                        // Aynı anahtarla yarışan başka bir istek kaydını bu arada yazmış olabilir.
                        ComplianceDeclarationRecord? repeatedInTx = await FindByIdempotencyKeyAsync(conn, scope.TenantId, idempotencyKey, ct, tx);
                        // Checked again inside the lock because a concurrent request with the same
                        // key may have committed after the earlier lookup; identity and type
                        // decide between replay and conflict as before.
                        if (repeatedInTx is not null)
                        {
                            TransactionRetry.SafeRollback(tx);
                            return repeatedInTx.UserId == scope.UserId && repeatedInTx.DeclarationType == type
                                ? ComplianceResult<ComplianceDeclarationRecord>.Ok(repeatedInTx)
                                : Fail(409, "FISCAL_COMPLIANCE_IDEMPOTENCY_CONFLICT",
                                    "Bu Idempotency-Key başka bir kayıt için kullanılmış.");
                        }

                        DeclarationRow? latest = await LoadEffectiveDeclarationAsync(conn, scope.TenantId, ct, tx);
                        // A revocation must still target the current effective declaration. If
                        // another revocation or declaration was committed in between, the
                        // transaction is rolled back with 409.
                        if (revocation && latest?.Id != supersedesId)
                        {
                            TransactionRetry.SafeRollback(tx);
                            return Fail(409, "FISCAL_COMPLIANCE_ALREADY_REVOKED", "Beyan bu arada değişti; geri alınacak geçerli beyan bulunamadı.");
                        }

                        // A new declaration supersedes whatever is effective now, including a
                        // revocation, which hides it from LoadEffectiveDeclarationAsync. Example:
                        // declaration A, revocation R of A, then declaration B supersedes R, so B
                        // becomes effective.
                        string? supersedes = revocation ? supersedesId : latest?.Id;

                        // Display name prefers the full name and falls back to the username; if
                        // the user row is missing the user id is stored instead.
                        string? displayName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                            "SELECT COALESCE(full_name, username) FROM users WHERE id=@Id AND tenant_id=@TenantId", new { Id = scope.UserId, scope.TenantId }, transaction: tx, cancellationToken: ct));

                        // The record id and the event id are both new ULIDs from the same instant;
                        // the event id is set on the event so the declaration row points to it.
                        // The local offset is recorded separately because acceptance time is
                        // stored in UTC.
                        DateTimeOffset now = _clock.GetUtcNow().ToUniversalTime();
                        string id = Ulid.NewUlid(now);
                        int offset = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;
                        string eventId = Ulid.NewUlid(now);

                        // The body is the canonical record of what was accepted: who, where, which
                        // policy texts and hashes, the configuration snapshot and time.
                        // contentHash is the SHA-256 hex of exactly this text, so any field change
                        // gives a different hash.
                        string body = FiscalComplianceCanonicalJson.Serialize(new
                        {
                            bodyVersion = 1,
                            id,
                            type,
                            supersedesId = supersedes,
                            tenantId = scope.TenantId,
                            branchId = scope.BranchId,
                            terminalId = scope.TerminalId,
                            userId = scope.UserId,
                            userDisplayName = displayName ?? scope.UserId,
                            userRoles = roles,
                            authMethod,
                            appRunId,
                            eventId,
                            policyId = policy.Policy.Id,
                            policyVersion = policy.Policy.PolicyVersion,
                            noticeVersion = policy.Policy.NoticeVersion,
                            noticeHash = policy.NoticeHash,
                            declarationHash = policy.DeclarationHash,
                            noticeText = policy.NoticeText,
                            declarationText,
                            checkboxText,
                            fiscalConfiguration,
                            acceptedAtUtc = FiscalComplianceEventWriter.FormatUtc(now),
                            localOffsetMinutes = offset,
                        });
                        string contentHash = FiscalComplianceCanonicalJson.Sha256Hex(body);

                        // The event is appended on the same connection and transaction before the
                        // declaration row, so both commit together or neither does. Its marker is
                        // tied to the idempotency key.
                        await _events.AppendAsync(conn, tx, new ComplianceEventDraft(
                            scope.TenantId, scope.BranchId, scope.TerminalId,
                            revocation ? "DeclarationRevoked" : "DeclarationAccepted",
                            scope.UserId, appRunId, $"declaration:{idempotencyKey}",
                            configuration.TechnicalState, configuration.ObligationState,
                            revocation ? "Revoked" : "RecordedCurrent", configuration.View,
                            policy.Policy.PolicyVersion, null, new { declarationId = id, contentHash, supersedesId = supersedes }, EventId: eventId), ct);

                        // Rows start with sync_status Pending, which the heartbeat summary counts
                        // until something else changes the status. Versions and offset are widened
                        // to long for the column types.
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
INSERT INTO fiscal_compliance_declarations
 (id, idempotency_key, tenant_id, branch_id, terminal_id, user_id, user_display_name, user_roles,
  auth_method, app_run_id, event_id, declaration_type, supersedes_id, policy_id, policy_version,
  notice_version, notice_text, declaration_text, checkbox_text, fiscal_configuration, accepted_at,
  local_offset_minutes, body, content_hash, sync_status)
VALUES
 (@Id, @IdempotencyKey, @TenantId, @BranchId, @TerminalId, @UserId, @DisplayName, @Roles,
  @AuthMethod, @AppRunId, @EventId, @Type, @SupersedesId, @PolicyId, @PolicyVersion,
  @NoticeVersion, @NoticeText, @DeclarationText, @CheckboxText, @FiscalConfiguration, @AcceptedAt,
  @Offset, @Body, @ContentHash, 'Pending')
""",
                            new
                            {
                                Id = id,
                                IdempotencyKey = idempotencyKey,
                                scope.TenantId,
                                scope.BranchId,
                                scope.TerminalId,
                                scope.UserId,
                                DisplayName = displayName ?? scope.UserId,
                                Roles = roles,
                                AuthMethod = authMethod,
                                AppRunId = appRunId,
                                EventId = eventId,
                                Type = type,
                                SupersedesId = supersedes,
                                PolicyId = policy.Policy.Id,
                                PolicyVersion = (long)policy.Policy.PolicyVersion,
                                NoticeVersion = (long)policy.Policy.NoticeVersion,
                                NoticeText = policy.NoticeText,
                                DeclarationText = declarationText,
                                CheckboxText = checkboxText,
                                FiscalConfiguration = fiscalConfiguration,
                                AcceptedAt = now,
                                Offset = (long)offset,
                                Body = body,
                                ContentHash = contentHash,
                            }, transaction: tx, cancellationToken: ct));

                        // Commit happens before the log line and the read-back, so the record is
                        // durable even if logging or the re-read fails.
                        tx.Commit();

                        _log.LogInformation("LC_FCC_DECLARATION_RECORDED: tür={Type} beyan={DeclarationId} kullanıcı={UserId} politika=v{PolicyVersion}",
                            type, id, scope.UserId, policy.Policy.PolicyVersion);

                        // Read back by key outside the transaction so the caller gets the same
                        // record shape as a replayed request.
                        ComplianceDeclarationRecord? created = await FindByIdempotencyKeyAsync(conn, scope.TenantId, idempotencyKey, ct);
                        return ComplianceResult<ComplianceDeclarationRecord>.Ok(created!);
                    }
                    catch
                    {
                        // Any failure rolls back before rethrowing, so the retry helpers and the
                        // unique-key loop always start from a clean transaction.
                        TransactionRetry.SafeRollback(tx);
                        throw;
                    }
                }, ct);
                return result;
            }
            catch (Exception ex) when (attempt < 6
                && TransactionRetry.IsUniqueKeyViolation(ex))
            {
                continue;
            }
        }
    }

    public async Task<ComplianceDeclarationSummary?> GetLatestAsync(ClaimsPrincipal user, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        using var conn = _factory.Create();
        conn.Open();
        // Returns the tenant's effective declaration, which may be a revocation, or null if none
        // exists.
        DeclarationRow? row = await LoadEffectiveDeclarationAsync(conn, scope.TenantId, ct);
        return row is null ? null : ToSummary(row);
    }

    public async Task<IReadOnlyList<ComplianceDeclarationRecord>> GetHistoryAsync(
        ClaimsPrincipal user, int limit, int offset, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        using var conn = _factory.Create();
        conn.Open();
        // Newest first with id as tiebreaker. Limit is clamped to 1..100 and offset floored at 0;
        // e.g. limit 0 becomes 1 and limit 500 becomes 100.
        IEnumerable<DeclarationRow> rows = await conn.QueryAsync<DeclarationRow>(new CommandDefinition(
            $"{DeclarationSelect} WHERE tenant_id=@TenantId ORDER BY accepted_at DESC, id DESC LIMIT @Limit OFFSET @Offset",
            new { scope.TenantId, Limit = (long)Math.Clamp(limit, 1, 100), Offset = (long)Math.Max(0, offset) }, cancellationToken: ct));
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// ÖKC muafiyeti / alternatif mali sistem talebi. Kayıt doğrulanana kadar
    /// Pending durumunda kalır; bu yol doğrulanmış muafiyet üretmez.
    /// </summary>
    public async Task<ComplianceResult<object>> RequestExemptionAsync(
        ClaimsPrincipal user, string? idempotencyKey, string? exemptionType, string? legalBasis, string? documentReference,
        string? note, string? appRunId, CancellationToken ct)
    {
        if (!IsOwnerPasswordSession(user))
        {
            return ComplianceResult<object>.Fail(403, "FISCAL_COMPLIANCE_DECLARE_FORBIDDEN",
                "Muafiyet / alternatif mali sistem talebini yalnız işletme sahibi kendi parolasıyla açtığı oturumda verebilir.");
        }

        idempotencyKey = idempotencyKey?.Trim();
        if (string.IsNullOrEmpty(idempotencyKey) || idempotencyKey.Length > 100)
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_IDEMPOTENCY_KEY_REQUIRED", "Idempotency-Key başlığı zorunludur.");
        }

        // The type must be one of the known exemption types; null is rejected before the lookup.
        if (exemptionType is null || !ExemptionTypes.All.Contains(exemptionType))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_INVALID",
                "Geçersiz talep türü. Beklenen: EARCHIVE_483_M6, GMOEBYS_507, KDV_OKC_MUAFIYET, OTHER.");
        }

        // Null fields are allowed; only strings longer than 500, 200 or 1000 characters fail.
        if (TooLong(legalBasis, 500) || TooLong(documentReference, 200) || TooLong(note, 1000))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_INVALID", "Alanlar çok uzun.");
        }

        // Aynı Idempotency-Key ile daha önce kaydedilmiş bir talep varsa, yetki
        // hatası yerine önceki kayıt cevap olarak verilir.
        FiscalComplianceStatusResponse status = await EvaluateAsync(user, appRunId, false, ct);
        // The existence check only runs when the view no longer allows requests, so a replayed key
        // still gets a successful answer after the state has changed, instead of 409.
        if (!status.CanRequestExemption && !await ExemptionExistsAsync(user, idempotencyKey, ct))
        {
            return ComplianceResult<object>.Fail(409, "FISCAL_COMPLIANCE_DECLARATION_NOT_APPLICABLE",
                "Muafiyet / alternatif mali sistem talebi yalnız mali cihaz entegrasyonu olmayan kasada verilebilir.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = _clock.GetUtcNow();
        // The id is derived from tenant and key, so the same key always addresses the same
        // exemption row. That row id is what makes the request idempotent.
        string id = Ulid.Derive("fiscal-compliance-exemption", $"{scope.TenantId}:{idempotencyKey}");
        ActiveFiscalCompliancePolicy policy = _policies.GetActive();

        // Eşzamanlı aynı talep UNIQUE ihlaline düşerse işlem baştan denenir.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var result = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
                {
                    using var conn = _factory.Create();
                    conn.Open();
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        // The lookup inside the transaction separates three cases: no row
                        // (insert), same type (replay without writing), different type (conflict).
                        string? existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                            "SELECT exemption_type FROM fiscal_compliance_exemptions WHERE id=@Id AND tenant_id=@TenantId", new { Id = id, scope.TenantId }, transaction: tx, cancellationToken: ct));
                        if (existing is not null && existing != exemptionType)
                        {
                            TransactionRetry.SafeRollback(tx);
                            return ComplianceResult<object>.Fail(409, "FISCAL_COMPLIANCE_IDEMPOTENCY_CONFLICT", "Bu Idempotency-Key başka bir talep için kullanılmış.");
                        }

                        if (existing is null)
                        {
                            // The request event is written first in the same transaction and its
                            // id is stored on the exemption row, linking the two records.
                            RecordedComplianceEvent gate = await _events.AppendAsync(conn, tx, new ComplianceEventDraft(
                                scope.TenantId, scope.BranchId, scope.TerminalId, "ExemptionRequested", scope.UserId, appRunId,
                                $"exemption:{id}", null, null, null, null, policy.Policy.PolicyVersion, null,
                                new { exemptionId = id, type = exemptionType, legalBasis, documentReference }), ct);

                            // New requests start as Pending from a local source; they count toward
                            // ExemptionPending or AlternativeSystemPending in
                            // DeriveObligationAsync but never as verified. Blank text fields are
                            // stored as null.
                            await conn.ExecuteAsync(new CommandDefinition(
                                """
INSERT INTO fiscal_compliance_exemptions
 (id, tenant_id, branch_id, exemption_type, legal_basis, document_reference, note,
  verification_status, source, requested_by_user_id, requested_at, event_id, updated_at)
VALUES
 (@Id, @TenantId, @BranchId, @Type, @LegalBasis, @DocumentReference, @Note,
  'Pending', 'local_request', @UserId, @Now, @EventId, @Now)
""",
                                new
                                {
                                    Id = id,
                                    scope.TenantId,
                                    scope.BranchId,
                                    Type = exemptionType,
                                    LegalBasis = Trim(legalBasis),
                                    DocumentReference = Trim(documentReference),
                                    Note = Trim(note),
                                    scope.UserId,
                                    Now = now,
                                    EventId = gate.Id,
                                }, transaction: tx, cancellationToken: ct));
                        }

                        tx.Commit();
                        // A replay returns the same id and Pending status even if the stored row's
                        // status has since changed.
                        return ComplianceResult<object>.Ok(new { exemptionId = id, verificationStatus = "Pending" });
                    }
                    catch
                    {
                        TransactionRetry.SafeRollback(tx);
                        throw;
                    }
                }, ct);
                return result;
            }
            catch (Exception ex) when (attempt < 6
                && TransactionRetry.IsUniqueKeyViolation(ex))
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Must derive the id exactly as RequestExemptionAsync does, or replays after a state change
    /// would be refused.
    /// </summary>
    private async Task<bool> ExemptionExistsAsync(ClaimsPrincipal user, string idempotencyKey, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        string id = Ulid.Derive("fiscal-compliance-exemption", $"{scope.TenantId}:{idempotencyKey}");
        using var conn = _factory.Create();
        conn.Open();
        long count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(1) FROM fiscal_compliance_exemptions WHERE id=@Id AND tenant_id=@TenantId", new { Id = id, scope.TenantId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Entegrasyon talebi: doğrulama istemez, yalnız bir niyet olayı yazar.
    /// </summary>
    public async Task<ComplianceResult<object>> RequestIntegrationAsync(ClaimsPrincipal user, string? idempotencyKey, string? note, string? appRunId, CancellationToken ct)
    {
        if (TooLong(note, 500))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_INVALID", "Not çok uzun.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // A blank or over-long key falls back to a marker built from core run, app run and user,
        // so repeated requests in the same run share one marker; a valid key is trimmed and used
        // directly.
        string dedupe = string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey!.Length > 100
            ? $"integration-request:{CoreRunIdentity.Id}:{appRunId ?? "-"}:{scope.UserId}"
            : $"integration-request:{idempotencyKey.Trim()}";

        RecordedComplianceEvent recorded = await _events.AppendAsync(new ComplianceEventDraft(
            scope.TenantId, scope.BranchId, scope.TerminalId, "IntegrationRequested", scope.UserId, appRunId,
            dedupe, null, null, null, null, _policies.GetActive().Policy.PolicyVersion, null, new { note = Trim(note) }), ct);

        // The duplicate flag from the writer is passed through so the client can tell a repeat
        // from a new event.
        return ComplianceResult<object>.Ok(new { eventId = recorded.Id, duplicate = recorded.Duplicate });
    }

    /// <summary>
    /// İstemciden yalnız izin verilen olay türleri
    /// (<see cref="ComplianceEventTypes.ClientWritable"/>) yazılabilir; olay
    /// terminalin kendi kapsamına yazılır.
    /// </summary>
    public async Task<ComplianceResult<object>> RecordClientEventAsync(
        ClaimsPrincipal user, string clientEventId, string eventType, string? variant, string? action, string? appRunId, CancellationToken ct)
    {
        // Only types in the client-writable set are accepted; null is rejected explicitly before
        // the set lookup.
        if (eventType is null || !ComplianceEventTypes.ClientWritable.Contains(eventType))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_EVENT_TYPE_NOT_ALLOWED", "Bu olay türü istemciden yazılamaz.");
        }

        // The client's event id must be a valid ULID because it becomes part of the marker for
        // non-notice events.
        if (!Ulid.IsValid(clientEventId))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_INVALID", "eventId geçerli bir ULID olmalıdır.");
        }

        if (TooLong(variant, 40) || TooLong(action, 40))
        {
            return ComplianceResult<object>.Fail(400, "FISCAL_COMPLIANCE_INVALID", "Alanlar çok uzun.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);

        // NoticePresented aynı çalışma, kullanıcı ve varyant için bir kez
        // sayılır; diğer olaylar istemcinin olay kimliğiyle tekilleştirilir.
        string marker = eventType == "NoticePresented" && appRunId is not null
            ? $"presented:{appRunId}:{scope.UserId}:{variant ?? "-"}"
            : $"client:{clientEventId}";

        RecordedComplianceEvent recorded = await _events.AppendAsync(new ComplianceEventDraft(
            scope.TenantId, scope.BranchId, scope.TerminalId, eventType, scope.UserId, appRunId, marker,
            null, null, null, null, _policies.GetActive().Policy.PolicyVersion, null,
            new { clientEventId, variant = Trim(variant), action = Trim(action) }), ct);

        return ComplianceResult<object>.Ok(new { eventId = recorded.Id, seq = recorded.Seq, duplicate = recorded.Duplicate });
    }

    // --------------------------------------------- Sağlık geçiş sinyali

    /// <summary>
    /// Mali cihazın sağlık durumu sağlıklıdan başarısıza (ya da tersine)
    /// geçtiğinde uyum olayı yazar. Hata fırlatmaz; yazılamayan olay loglanır.
    /// </summary>
    public async Task RecordDeviceHealthTransitionAsync(
        string tenantId, string? terminalId, string profileId, string? provider, string? previousStatus, string currentStatus, CancellationToken ct)
    {
        // Only real transitions produce an event. Unchanged statuses and events with no terminal
        // are ignored before any database access.
        string? type = ClassifyHealthTransition(previousStatus, currentStatus);
        if (type is null || string.IsNullOrWhiteSpace(terminalId))
        {
            return;
        }

        try
        {
            string? branchId;
            using (var conn = _factory.Create())
            {
                conn.Open();
                // The branch comes from the terminal row within the tenant; a terminal not found
                // in the tenant is skipped silently.
                branchId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId",
                    new { Id = terminalId, TenantId = tenantId }, cancellationToken: ct));
            }

            if (string.IsNullOrEmpty(branchId))
            {
                return;
            }

            // Writes the event with technical state Disconnected or Connected; no user or app run
            // is attached because the caller is a device health check.
            await _events.TryAppendAsync(new ComplianceEventDraft(
                tenantId, branchId, terminalId, type, null, null, null,
                type == "DeviceDisconnected" ? "Disconnected" : "Connected",
                null, null, null, _policies.GetActive().Policy.PolicyVersion,
                new { profileId, provider, from = previousStatus, to = currentStatus }, null), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Olay yazılamazsa sağlık kontrolü akışı bozulmaz; yalnız uyarı loglanır.
            _log.LogWarning(ex, "LC_FCC_EVENT_WRITE_FAILED: tür={EventType} profil={ProfileId}", type, profileId);
        }
    }

    /// <summary>Saf sınıflandırma; HTTP/IO'dan bağımsız.</summary>
    internal static string? ClassifyHealthTransition(string? previous, string current)
    {
        // A null previous status counts as not failed, so the first failed status seen for a
        // device produces a disconnect event.
        bool wasFailed = previous is not null && FailedHealthStatuses.Contains(previous);
        bool isFailed = FailedHealthStatuses.Contains(current);

        // Examples: null to Unreachable gives DeviceDisconnected; NotReady to Unreachable gives
        // nothing because both are failed.
        if (isFailed && !wasFailed)
        {
            return "DeviceDisconnected";
        }

        // A recovery needs a healthy target: Unreachable to Healthy gives DeviceReconnected, but
        // Unreachable to any status outside the healthy set gives null.
        if (!isFailed && wasFailed && HealthyStatuses.Contains(current))
        {
            return "DeviceReconnected";
        }

        return null;
    }

    // --------------------------------------------- Denetim izi + dışa aktarma

    /// <summary>
    /// Terminalin uyum olay zincirini, zincir doğrulama sonucuyla birlikte döndürür.
    /// </summary>
    public async Task<object> GetAuditAsync(ClaimsPrincipal user, string? terminalId, long afterSeq, int limit, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // Without a terminal id the session's own terminal is used; otherwise the trimmed id,
        // always within the session's tenant.
        string target = string.IsNullOrWhiteSpace(terminalId) ? scope.TerminalId : terminalId.Trim();

        using var conn = _factory.Create();
        conn.Open();
        // The whole chain is verified, not only the page returned, so the verification result
        // describes the terminal's full history.
        ComplianceChainVerification verification = await _events.VerifyChainAsync(conn, scope.TenantId, target, ct);
        // Paged by sequence: rows after afterSeq (negative treated as 0) in ascending order, 1 to
        // 500 per page. A client continues from the last seq it received.
        IEnumerable<AuditEventRow> events = await conn.QueryAsync<AuditEventRow>(new CommandDefinition(
            $"""
SELECT id AS Id, seq AS Seq, event_type AS EventType, user_id AS UserId, app_run_id AS AppRunId,
       {_dialect.TimestampAsText("occurred_at")} AS OccurredAt, technical_state AS TechnicalState,
       compliance_view AS ComplianceView, declaration_state AS DeclarationState, body AS Body,
       integrity_hash AS IntegrityHash, sync_status AS SyncStatus
  FROM fiscal_compliance_events
 WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND seq > @AfterSeq
 ORDER BY seq LIMIT @Limit
""",
            new { scope.TenantId, TerminalId = target, AfterSeq = Math.Max(0, afterSeq), Limit = (long)Math.Clamp(limit, 1, 500) }, cancellationToken: ct));

        return new
        {
            terminalId = target,
            verification,
            events = events.Select(e => new
            {
                id = e.Id,
                seq = e.Seq,
                type = e.EventType,
                userId = e.UserId,
                appRunId = e.AppRunId,
                occurredAtUtc = ParseNullable(e.OccurredAt),
                technicalState = e.TechnicalState,
                complianceView = e.ComplianceView,
                declarationState = e.DeclarationState,
                body = e.Body,
                integrityHash = e.IntegrityHash,
                syncStatus = e.SyncStatus,
            }),
        };
    }

    /// <summary>Kullanıcı tarafı dışa aktarma: <c>drabeno-fiscal-compliance-export/1</c>.</summary>
    public async Task<object> ExportAsync(ClaimsPrincipal user, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        ActiveFiscalCompliancePolicy policy = _policies.GetActive();

        using var conn = _factory.Create();
        conn.Open();
        // Every terminal of the tenant that has compliance events gets its own chain, in terminal
        // id order.
        IEnumerable<string> terminalIds = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT terminal_id FROM fiscal_compliance_events WHERE tenant_id=@TenantId ORDER BY terminal_id",
            new { TenantId = scope.TenantId }, cancellationToken: ct));

        var chains = new List<object>();
        foreach (string terminal in terminalIds.ToList())
        {
            ComplianceChainVerification verification = await _events.VerifyChainAsync(conn, scope.TenantId, terminal, ct);
            // Export rows carry previous and integrity hashes, so a reader can recompute the chain
            // with the canonicalization formula stated in the export.
            IEnumerable<ExportEventRow> events = await conn.QueryAsync<ExportEventRow>(new CommandDefinition(
                "SELECT seq AS Seq, body AS Body, prev_hash AS PrevHash, integrity_hash AS IntegrityHash, server_receipt AS ServerReceipt\r\n  FROM fiscal_compliance_events WHERE tenant_id=@TenantId AND terminal_id=@TerminalId ORDER BY seq",
                new { scope.TenantId, TerminalId = terminal }, cancellationToken: ct));

            chains.Add(new
            {
                terminalId = terminal,
                verification,
                events,
            });
        }

        // Declarations are exported oldest first, each with its stored body so the content hash
        // can be recomputed.
        IEnumerable<DeclarationRow> declarations = await conn.QueryAsync<DeclarationRow>(new CommandDefinition(
            $"{DeclarationSelect} WHERE tenant_id=@TenantId ORDER BY accepted_at, id",
            new { TenantId = scope.TenantId }, cancellationToken: ct));

        // Exemptions are returned as dynamic rows using their column names directly, with
        // requested_at converted to text by the dialect.
        IEnumerable<dynamic> exemptions = await conn.QueryAsync(new CommandDefinition(
            $"""
SELECT id, exemption_type, legal_basis, document_reference, note, verification_status, source,
       requested_by_user_id, {_dialect.TimestampAsText("requested_at")} AS requested_at, event_id
  FROM fiscal_compliance_exemptions WHERE tenant_id=@TenantId ORDER BY requested_at, id
""",
            new { TenantId = scope.TenantId }, cancellationToken: ct));

        return new
        {
            format = "drabeno-fiscal-compliance-export/1",
            exportedAtUtc = _clock.GetUtcNow(),
            tenantId = scope.TenantId,
            canonicalization = "SHA-256(prevHash + \"\\n\" + body)",
            genesisHash = "0000000000000000000000000000000000000000000000000000000000000000",
            policy = PolicySummary(policy),
            chains,
            declarations = declarations.Select(d => new { declaration = ToRecord(d), body = d.Body }),
            exemptions,
        };
    }

    // ------------------------------------------------------------- Ortak

    private static async Task<DeclarationRow?> LoadEffectiveDeclarationAsync(System.Data.IDbConnection conn, string tenantId, CancellationToken ct, System.Data.IDbTransaction? tx = null)
    {
        // Effective means not named as supersedes_id by any other declaration of the tenant; among
        // the rest the newest accepted_at, then highest id, wins. Example: A, then B superseding
        // A, then revocation R superseding B gives R.
        return await conn.QueryFirstOrDefaultAsync<DeclarationRow>(new CommandDefinition(
            $"""
{DeclarationSelect} WHERE tenant_id=@TenantId
   AND id NOT IN (SELECT supersedes_id FROM fiscal_compliance_declarations
                   WHERE tenant_id=@TenantId AND supersedes_id IS NOT NULL)
 ORDER BY accepted_at DESC, id DESC LIMIT 1
""",
            new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
    }

    private static async Task<ComplianceDeclarationRecord?> FindByIdempotencyKeyAsync(
        System.Data.IDbConnection conn, string tenantId, string key, CancellationToken ct, System.Data.IDbTransaction? tx = null)
    {
        // Keys are looked up per tenant, so the same key used by two tenants refers to different
        // records.
        DeclarationRow? row = await conn.QuerySingleOrDefaultAsync<DeclarationRow>(new CommandDefinition(
            $"{DeclarationSelect} WHERE tenant_id=@TenantId AND idempotency_key=@Key",
            new { TenantId = tenantId, Key = key }, transaction: tx, cancellationToken: ct));
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// Versions are narrowed back to int and the stored acceptance text is parsed as UTC.
    /// </summary>
    private static ComplianceDeclarationSummary ToSummary(DeclarationRow row) =>
        new(
            row.Id,
            row.DeclarationType,
            row.UserDisplayName,
            FiscalComplianceEventWriter.ParseUtc(row.AcceptedAt),
            (int)row.PolicyVersion,
            row.TerminalId,
            row.SyncStatus);

    /// <summary>
    /// Full record shape used for history, replays and export; the hashed body is not included
    /// here, and the export adds it separately.
    /// </summary>
    private static ComplianceDeclarationRecord ToRecord(DeclarationRow row) =>
        new(
            row.Id,
            row.DeclarationType,
            row.SupersedesId,
            row.TenantId,
            row.BranchId,
            row.TerminalId,
            row.UserId,
            row.UserDisplayName,
            row.UserRoles,
            row.AuthMethod,
            row.AppRunId,
            row.EventId,
            row.PolicyId,
            (int)row.PolicyVersion,
            (int)row.NoticeVersion,
            row.NoticeText,
            row.DeclarationText,
            row.CheckboxText,
            row.FiscalConfiguration,
            FiscalComplianceEventWriter.ParseUtc(row.AcceptedAt),
            (int)row.LocalOffsetMinutes,
            row.ContentHash,
            row.SyncStatus);

    /// <summary>Uyum olayına eklenen cihaz anlık görüntüsü.</summary>
    private static object DeviceSnapshot(ComplianceDeviceSummary device, string terminalKind, string regime) => new
    {
        fiscalMode = device.FiscalMode,
        provider = device.Provider,
        profileId = device.ProfileId,
        healthStatus = device.HealthStatus,
        lastHealthCheckAtUtc = device.LastHealthCheckAtUtc is { } ch ? FiscalComplianceEventWriter.FormatUtc(ch) : null,
        lastRealReceiptAtUtc = device.LastRealReceiptAtUtc is { } rr ? FiscalComplianceEventWriter.FormatUtc(rr) : null,
        detail = device.Detail,
        terminalKind,
        regime,
    };

    private static DateTimeOffset? ParseNullable(string? text)
    {
        // Blank or whitespace text gives null instead of reaching the parser.
        return string.IsNullOrWhiteSpace(text) ? null : FiscalComplianceEventWriter.ParseUtc(text);
    }

    private static bool TooLong(string? value, int max)
    {
        // Null is never too long; only strings longer than max fail.
        return value is not null && value.Length > max;
    }

    private static string? Trim(string? value)
    {
        // Whitespace-only input becomes null, so it is stored as absent rather than as an empty
        // string.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void PruneChallenges()
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // Removing entries while enumerating a ConcurrentDictionary is allowed; challenges that
        // expire exactly now are dropped too.
        foreach ((string key, Challenge challenge) in _challenges)
        {
            if (challenge.ExpiresAt <= now || challenge.Used)
            {
                _challenges.TryRemove(key, out _);
            }
        }

        // If more than 256 live challenges remain after pruning, all are dropped, including
        // unexpired ones, so open declaration screens then get the challenge-invalid error and
        // must start over.
        if (_challenges.Count > 256)
        {
            _challenges.Clear();
        }
    }

    private bool IsReauthLocked(string userId)
    {
        // Locked only while the window is still open and the count has reached five. Example: five
        // failures starting at 10:00 lock until 10:15, when the elapsed time reaches the window
        // and the lock lifts.
        return _reauthFailures.TryGetValue(userId, out (int Failures, DateTimeOffset WindowStart) entry)
            && _clock.GetUtcNow() - entry.WindowStart < ReauthFailureWindow
            && entry.Failures >= MaxReauthFailuresPerWindow;
    }

    private void RegisterReauthFailure(string userId)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // Inside the window the count grows and the start is kept. Once the window has passed, the
        // next failure restarts at one. Example: failures at 10:00 and 10:16 give a count of 1
        // starting 10:16.
        _reauthFailures.AddOrUpdate(userId,
            _ => (1, now),
            (_, entry) => now - entry.WindowStart >= ReauthFailureWindow ? (1, now) : (entry.Failures + 1, entry.WindowStart));
    }

    /// <summary>Beyan sonuçları için hata kısayolu.</summary>
    internal static ComplianceResult<ComplianceDeclarationRecord> Fail(int statusCode, string code, string message) =>
        ComplianceResult<ComplianceDeclarationRecord>.Fail(statusCode, code, message);

    // --------------------------------------------------- Veri projeksiyonları

    internal sealed class TerminalRow
    {
        public string? Name { get; set; }
        public string Kind { get; set; }
    }

    /// <summary>
    /// Device profile fields; LastHealthCheckAt is dialect-formatted text parsed later.
    /// </summary>
    internal sealed class ProfileRow
    {
        public string Id { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Provider { get; set; }
        public string? HealthStatus { get; set; }
        public string? LastHealthCheckAt { get; set; }
    }

    /// <summary>
    /// Exemption fields used by DeriveObligationAsync; ValidUntil is text and may be null, meaning
    /// no end date.
    /// </summary>
    private sealed class ExemptionRow
    {
        public string ExemptionType { get; set; } = string.Empty;
        public string VerificationStatus { get; set; } = string.Empty;
        public string? ValidUntil { get; set; }
    }

    /// <summary>
    /// Mapped from DeclarationSelect aliases; PolicyVersion, NoticeVersion and LocalOffsetMinutes
    /// are long to match database integer types and are narrowed when converted to records.
    /// </summary>
    internal sealed class DeclarationRow
    {
        public string Id { get; set; } = string.Empty;
        public string IdempotencyKey { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string TerminalId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserDisplayName { get; set; } = string.Empty;
        public string UserRoles { get; set; } = string.Empty;
        public string AuthMethod { get; set; } = string.Empty;
        public string? AppRunId { get; set; }
        public string EventId { get; set; } = string.Empty;
        public string DeclarationType { get; set; } = string.Empty;
        public string? SupersedesId { get; set; }
        public string PolicyId { get; set; } = string.Empty;
        public long PolicyVersion { get; set; }
        public long NoticeVersion { get; set; }
        public string NoticeText { get; set; } = string.Empty;
        public string DeclarationText { get; set; } = string.Empty;
        public string CheckboxText { get; set; } = string.Empty;
        public string FiscalConfiguration { get; set; } = string.Empty;
        public string? AcceptedAt { get; set; }
        public long LocalOffsetMinutes { get; set; }
        public string Body { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public string SyncStatus { get; set; } = string.Empty;
    }

    private sealed class Challenge
    {
        /// <summary>
        /// Counter of failed passwords, changed only through Interlocked.
        /// </summary>
        private int _failures;
        /// <summary>
        /// 0 while open, 1 once consumed; set only by TryConsume.
        /// </summary>
        private int _used;

        public Challenge(string id, string purpose, string tenantId, string terminalId, string userId, string? targetDeclarationId, string noticeHash, string declarationHash, DateTimeOffset expiresAt)
        {
            Id = id;
            Purpose = purpose;
            TenantId = tenantId;
            TerminalId = terminalId;
            UserId = userId;
            TargetDeclarationId = targetDeclarationId;
            NoticeHash = noticeHash;
            DeclarationHash = declarationHash;
            ExpiresAt = expiresAt;
        }

        public string Id { get; }
        public string Purpose { get; }
        public string TenantId { get; }
        public string TerminalId { get; }
        public string UserId { get; }
        public string? TargetDeclarationId { get; }
        public string NoticeHash { get; }
        public string DeclarationHash { get; }
        public DateTimeOffset ExpiresAt { get; }

        /// <summary>
        /// Volatile read so a consume made on another thread is seen by the early Used check in
        /// CompleteAsync.
        /// </summary>
        public bool Used => Volatile.Read(ref _used) == 1;

        /// <summary>
        /// Returns the new count atomically, so concurrent wrong passwords each see a distinct
        /// number for the limit check and event marker.
        /// </summary>
        public int RegisterFailure() => Interlocked.Increment(ref _failures);

        /// <summary>Yalnız ilk çağrı kazanır; eşzamanlı ikinci çağrı reddedilir.</summary>
        public bool TryConsume() => Interlocked.CompareExchange(ref _used, 1, 0) == 0;
    }

    /// <summary>
    /// Columns returned by GetAuditAsync; OccurredAt is text parsed into UTC for the response.
    /// </summary>
    private sealed class AuditEventRow
    {
        public string Id { get; set; } = string.Empty;
        public long Seq { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string? AppRunId { get; set; }
        public string? OccurredAt { get; set; }
        public string? TechnicalState { get; set; }
        public string? ComplianceView { get; set; }
        public string? DeclarationState { get; set; }
        public string Body { get; set; } = string.Empty;
        public string IntegrityHash { get; set; } = string.Empty;
        public string SyncStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Export columns; ServerReceipt may be null.
    /// </summary>
    private sealed class ExportEventRow
    {
        public long Seq { get; set; }
        public string Body { get; set; } = string.Empty;
        public string PrevHash { get; set; } = string.Empty;
        public string IntegrityHash { get; set; } = string.Empty;
        public string? ServerReceipt { get; set; }
    }
}
