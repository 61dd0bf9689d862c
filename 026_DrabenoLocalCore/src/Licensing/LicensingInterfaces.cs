/*
 * Declares the licensing contracts: installation identity, local state and audit storage, the
 * license server provider, state evaluation, signed document verification, the policy layer,
 * refresh, device credentials, provisioning grants, update reporting, service unlock verification,
 * registration resync and a monotonic clock. The heartbeat loop shows one order of use. It ensures
 * the installation, reads state by its InstallationId, sends a heartbeat through the provider, and
 * hands successful results to the refresh service.
 */
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Licensing;

/// <summary>Bu kurulumun kalıcı kimliği (<see cref="InstallationIdentityService"/>).</summary>
public interface IInstallationIdentityService
{
    /// <summary>
    /// Called at the start of every heartbeat round. Its InstallationId is the key that the
    /// repository and the provider are queried with.
    /// </summary>
    Task<InstallationRecord> EnsureInstallationAsync(CancellationToken ct);
}

/// <summary>Yerel lisans durumu, olayları, bildirim geçmişi ve servis erişim denetimi (<see cref="LicenseRepository"/>).</summary>
public interface ILicenseRepository
{
    /// <summary>
    /// Nullable because an installation may have no stored state yet. The heartbeat then sends
    /// defaults in its place.
    /// </summary>
    Task<LocalLicenseStateRecord?> GetStateAsync(string installationId, CancellationToken ct);

    /// <summary>
    /// Takes the current time and both day counts from the caller instead of reading a clock
    /// itself.
    /// </summary>
    Task<LocalLicenseStateRecord> CreateTrialAsync(string installationId, DateTimeOffset now, int trialDays, int graceDays, CancellationToken ct);

    Task<LocalLicenseStateRecord> SaveAsync(LocalLicenseStateRecord state, CancellationToken ct);

    Task InsertEventAsync(string installationId, string eventType, string? oldStatus, string? newStatus,
        string? reasonCode, string? description, string? metadataJson, string? createdBy, DateTimeOffset now,
        CancellationToken ct);

    Task<NotificationHistoryRow?> GetNotificationAsync(string installationId, string notificationKey, CancellationToken ct);

    Task UpsertNotificationAsync(string installationId, string notificationKey, string licenseStatus,
        int? remainingDays, DateTimeOffset now, DateTimeOffset? dismissedUntilUtc,
        DateTimeOffset? acknowledgedAtUtc, CancellationToken ct);

    Task<bool> ServiceUnlockTokenUsedAsync(string tokenId, CancellationToken ct);

    Task InsertServiceUnlockAuditAsync(ServiceUnlockAuditRow row, CancellationToken ct);
}

/// <summary>Lisans sunucusu ile konuşan taraf (<see cref="HttpLicenseProvider"/>, <see cref="LocalMockLicenseProvider"/>).</summary>
public interface ILicenseProvider
{
    Task<LicenseProviderResult> RegisterInstallationAsync(InstallationRegistration registration, CancellationToken ct);

    Task<LicenseProviderResult> RefreshLicenseAsync(string installationId, CancellationToken ct);

    Task<LicenseProviderResult> SendHeartbeatAsync(string installationId, HeartbeatPayload payload, CancellationToken ct);
}

/// <summary>Saklanan lisans durumundan yetki değerlendirmesi (<see cref="LicenseEvaluationService"/>).</summary>
public interface ILicenseEvaluationService
{
    LicenseEvaluation Evaluate(LocalLicenseStateRecord state, DateTimeOffset now);

    /// <summary>
    /// Takes the last known local time, the current time and a tolerance from the caller, with no
    /// stored state.
    /// </summary>
    bool IsClockRollback(DateTimeOffset lastKnownLocalTimeUtc, DateTimeOffset now, TimeSpan tolerance);
}

/// <summary>Sunucudan gelen imzalı lisans belgesinin doğrulanması (<see cref="LicenseDocumentVerifier"/>).</summary>
public interface ILicenseDocumentVerifier
{
    /// <summary>
    /// VerifyEnvelope takes the same inputs plus an explicit key id. Both receive the installation
    /// id and the currently stored document version alongside the document and its signature.
    /// </summary>
    LicenseDocumentVerification Verify(string documentJson, string signatureBase64, string installationId,
        long currentDocumentVersion, DateTimeOffset now);

    LicenseDocumentVerification VerifyEnvelope(string documentJson, string signatureBase64, string keyId,
        string installationId, long currentDocumentVersion, DateTimeOffset now);
}

/// <summary>Tek kaynaklı lisans kararı (<see cref="LicensePolicyService"/>).</summary>
public interface ILicensePolicyService
{
    /// <summary>
    /// These getters sit beside InvalidateCache, which clears what they have cached.
    /// </summary>
    Task<LicenseEvaluation> GetEvaluationAsync(CancellationToken ct);

    Task<ModuleEntitlementSnapshot> GetModuleSnapshotAsync(CancellationToken ct);

    Task<LicenseOperationalState> GetOperationalStateAsync(CancellationToken ct);

    Task<LicenseDocumentFacts> GetDocumentFactsAsync(CancellationToken ct);

    void InvalidateCache();

    /// <summary>
    /// The result of this check is the value AuditDenialAsync receives, so a denial audit follows a
    /// failed check for the same permission.
    /// </summary>
    Task<LicensePolicyCheckResult> CheckAsync(LicensePermission permission, CancellationToken ct);

    Task AuditDenialAsync(LicensePermission permission, HttpContext http, LicensePolicyCheckResult result, CancellationToken ct);

    /// <summary>
    /// Module denials are audited by module key and reason code, not through a
    /// LicensePolicyCheckResult.
    /// </summary>
    Task AuditModuleDenialAsync(string moduleKey, HttpContext http, string reasonCode, CancellationToken ct);
}

/// <summary>Lisans durumunu sağlayıcıdan yeniler (<see cref="LicenseRefreshService"/>).</summary>
public interface ILicenseRefreshService
{
    Task<LocalLicenseStateRecord?> RefreshOnceAsync(CancellationToken ct);

    /// <summary>
    /// The heartbeat service passes its successful SendHeartbeatAsync results here, so a heartbeat
    /// response is applied through the same path as a refresh.
    /// </summary>
    Task<LocalLicenseStateRecord?> ApplyProviderResultAsync(LicenseProviderResult providerResult, CancellationToken ct);
}

/// <summary>Merkezi sunucunun verdiği cihaz kimlik bilgisi (<see cref="DeviceCredentialStore"/>).</summary>
public interface IDeviceCredentialStore
{
    Task<DeviceCredential?> LoadAsync(CancellationToken ct);

    Task SaveAsync(DeviceCredential credential, CancellationToken ct);

    Task ClearAsync(CancellationToken ct);
}

/// <summary>Patron provisioning izni (<see cref="HttpLicenseProvider"/>, <see cref="NullProvisioningGrantSource"/>).</summary>
public interface IProvisioningGrantSource
{
    Task<ProvisioningGrantResult> RequestAsync(string posTenantId, string patronInstallationId, CancellationToken ct);
}

/// <summary>Güncelleme komutunun sonucunu merkeze bildirir (<see cref="HttpLicenseProvider"/>).</summary>
public interface IUpdateOutcomeReporter
{
    Task ReportUpdateOutcomeAsync(Guid commandId, string status, string? reasonCode, string? detail, CancellationToken ct);
}

public interface IServiceAccessTokenVerifier
{
    /// <summary>
    /// Takes the token text and its signature separately. It also takes the installation id and the
    /// permission the token must match, and the time to check against.
    /// </summary>
    ServiceUnlockTokenVerificationResult Verify(string tokenJson, string signatureBase64, string expectedInstallationId,
        string requestedPermission, DateTimeOffset now);
}

public interface ILicenseRegistrationResync
{
    Task RequestAsync(string reason, CancellationToken ct);
}

/// <summary>Geri alınamayan saat tabanı (<see cref="MonotonicClock"/>).</summary>
public interface IMonotonicClock
{
    DateTimeOffset MonotonicFloorUtc { get; }

    /// <summary>
    /// Takes a time the caller trusts. MonotonicFloorUtc is the value read back from this contract.
    /// </summary>
    void Anchor(DateTimeOffset trustedNowUtc);
}
