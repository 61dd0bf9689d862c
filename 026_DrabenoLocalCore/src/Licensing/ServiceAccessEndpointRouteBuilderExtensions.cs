/*
 * Maps the service-access HTTP endpoints, through which a signed token lets a technician run a
 * limited operation on this installation. Validate and physical-backup both take the token JSON,
 * its signature and a requested permission, and verify them against the installation id from
 * EnsureInstallationAsync and the current TimeProvider time. Physical-backup then requires a
 * technician and a reason, refuses tokens already recorded, runs one of three operations and
 * writes an audit row; rejections along the way are audited as REJECTED. The audit endpoint,
 * behind the audit.view policy, lists those rows for the installation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Licensing;

public static class ServiceAccessEndpointRouteBuilderExtensions
{
    public static void MapServiceAccessEndpoints(this IEndpointRouteBuilder app)
    {
        // Both POST routes allow anonymous callers; the handlers' token verification decides
        // access and answers 403 when it fails.
        app.MapPost("/service-access/validate", ValidateAsync).AllowAnonymous();
        app.MapPost("/service-access/physical-backup", PhysicalBackupAsync).AllowAnonymous();
        app.MapGet("/service-access/audit", AuditHistoryAsync).RequireAuthorization("audit.view");
    }

    /// <summary>
    /// Returns 200 with valid=true, or 403 with the verifier's reason code; nothing is audited or
    /// run here.
    /// </summary>
    private static async Task<IResult> ValidateAsync(
        ServiceAccessValidateRequest request,
        IServiceAccessTokenVerifier verifier,
        IInstallationIdentityService identity,
        TimeProvider clock,
        CancellationToken ct)
    {
        var installation = await identity.EnsureInstallationAsync(ct);
        var result = verifier.Verify(request.TokenJson, request.Signature, installation.InstallationId, request.RequestedPermission, clock.GetUtcNow());
        return result.IsValid
            ? Results.Ok(new { valid = true })
            : Results.Json(new { valid = false, reason = result.ReasonCode }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Steps run in a fixed order: verify, check the required fields, check reuse, run the
    /// operation, then record ACCEPTED, so a token the repository reports as used is stopped before
    /// anything runs.
    /// </summary>
    private static async Task<IResult> PhysicalBackupAsync(
        ServiceAccessBackupRequest request,
        IServiceAccessTokenVerifier verifier,
        IInstallationIdentityService identity,
        ILicenseRepository repo,
        ILicensePolicyService policy,
        IBackupService backupService,
        IDbConnectionFactory dbFactory,
        TimeProvider clock,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        var installation = await identity.EnsureInstallationAsync(ct);
        var now = clock.GetUtcNow();
        var verification = verifier.Verify(
            request.TokenJson,
            request.Signature,
            installation.InstallationId,
            request.RequestedPermission,
            now);

        // A rejected token is audited with the placeholder id "unknown", which TryAuditAsync
        // replaces with a fresh ULID.
        if (!verification.IsValid || verification.Payload is null)
        {
            await TryAuditAsync(repo, installation.InstallationId, "unknown", request, null, "REJECTED", now, ct);
            return Results.Json(new { reason = verification.ReasonCode }, statusCode: StatusCodes.Status403Forbidden);
        }

        // Denetim satırı teknisyeni ve gerekçeyi gerektirir.
        if (string.IsNullOrWhiteSpace(request.TechnicianIdentifier) || string.IsNullOrWhiteSpace(request.Reason))
        {
            // This 400 follows a valid token but writes no audit row.
            return Results.Json(new { reason = "SERVICE_ACCESS_REASON_REQUIRED" }, statusCode: StatusCodes.Status400BadRequest);
        }

        // A token that already has an audit row does not run its operation again.
        if (await repo.ServiceUnlockTokenUsedAsync(verification.Payload.TokenId, ct))
        {
            return Results.Json(new { reason = "SERVICE_ACCESS_TOKEN_ALREADY_USED" }, statusCode: StatusCodes.Status409Conflict);
        }

        // Only the PhysicalBackupExport branch sets this, through the callback; for the other
        // permissions it stays null in the audit row.
        string? backupFileHash = null;
        object payload;
        try
        {
            // The permission that was checked by the verifier picks the operation; any other value
            // throws here and ends in the catch below as a 500.
            payload = request.RequestedPermission switch
            {
                "PhysicalBackupExport" => await RunPhysicalBackupAsync(backupService, ct, h => backupFileHash = h),
                "DatabaseIntegrityCheck" => await RunIntegrityCheckAsync(dbFactory, ct),
                "LicenseDiagnostic" => await RunDiagnosticAsync(policy, installation, ct),
                _ => throw new InvalidOperationException($"'{request.RequestedPermission}' izni bu görevde uygulanmamıştır.")
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fiziksel servis erişimi işlemi başarısız oldu (permission={Permission}).", request.RequestedPermission);
            // The failure row carries the real token id, REJECTED and no backup hash; the client
            // sees only a generic reason code, with the details in the log.
            await TryAuditAsync(repo, installation.InstallationId, verification.Payload.TokenId, request, null, "REJECTED", now, ct);
            return Results.Json(new { reason = "SERVICE_ACCESS_OPERATION_FAILED" }, statusCode: StatusCodes.Status500InternalServerError);
        }

        try
        {
            // The details JSON holds the backup path only for PhysicalBackupExport; for other
            // permissions the cast yields null, giving {"Path":null}.
            await repo.InsertServiceUnlockAuditAsync(new ServiceUnlockAuditRow(
                Ulid.NewUlid(now),
                installation.InstallationId,
                verification.Payload.TokenId,
                request.RequestedPermission,
                request.TechnicianIdentifier,
                request.Reason,
                backupFileHash,
                "ACCEPTED",
                JsonSerializer.Serialize(new { Path = (payload as PhysicalBackupOutcome)?.Path }),
                now), ct);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the insert is answered as a reused token; the
            // operation has already run by then and its payload is not returned.
            return Results.Json(new { reason = "SERVICE_ACCESS_TOKEN_ALREADY_USED" }, statusCode: StatusCodes.Status409Conflict);
        }
        return Results.Ok(payload);
    }

    /// <summary>
    /// The "unknown" token id becomes a fresh ULID, a missing technician or reason is stored as
    /// "unknown", and details are null. Only InvalidOperationException is swallowed; other
    /// exceptions reach the caller.
    /// </summary>
    private static async Task TryAuditAsync(ILicenseRepository repo, string installationId, string tokenId, ServiceAccessBackupRequest request, string? backupFileHash, string result, DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            await repo.InsertServiceUnlockAuditAsync(new ServiceUnlockAuditRow(
                Ulid.NewUlid(now), installationId, tokenId == "unknown" ? Ulid.NewUlid(now) : tokenId, request.RequestedPermission,
                request.TechnicianIdentifier ?? "unknown", request.Reason ?? "unknown", backupFileHash, result, null, now), ct);
        }
        catch (InvalidOperationException)
        {
            // Reddedilen denemenin denetim kaydı yazılamazsa yanıt yine de döndürülür.
        }
    }

    /// <summary>
    /// If no path comes back or the file is absent, the hash is null; otherwise it is the SHA-256
    /// of the file as 64 lowercase hex characters. The callback runs in both cases, before the
    /// outcome is returned.
    /// </summary>
    private static async Task<PhysicalBackupOutcome> RunPhysicalBackupAsync(IBackupService backupService, CancellationToken ct, Action<string?> onHashComputed)
    {
        var path = await backupService.CreateBackupAsync("service-access-physical-backup", ct);
        string? hash = null;
        if (path is not null && File.Exists(path))
        {
            await using var stream = File.OpenRead(path);
            var digest = await SHA256.HashDataAsync(stream, ct);
            hash = Convert.ToHexString(digest).ToLowerInvariant();
        }
        onHashComputed(hash);
        return new PhysicalBackupOutcome(path, hash);
    }

    private static async Task<object> RunIntegrityCheckAsync(IDbConnectionFactory dbFactory, CancellationToken ct)
    {
        using var conn = dbFactory.Create();
        conn.Open();
        var isSqlite = conn.GetType().Name.Contains("Sqlite", StringComparison.OrdinalIgnoreCase);
        var sql = isSqlite ? "PRAGMA integrity_check;" : "SELECT 'ok';";
        var result = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, cancellationToken: ct));
        return new { healthy = string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase), result };
    }

    private static async Task<object> RunDiagnosticAsync(ILicensePolicyService policy, InstallationRecord installation, CancellationToken ct)
    {
        // Returns the policy evaluation together with the installation id and both version fields.
        var eval = await policy.GetEvaluationAsync(ct);
        return new { Evaluation = eval, installation.InstallationId, installation.ApplicationVersion, installation.LocalCoreVersion };
    }

    private static async Task<IResult> AuditHistoryAsync(
        IDbConnectionFactory dbFactory,
        IInstallationIdentityService identity,
        CancellationToken ct)
    {
        // Rows are limited to this installation and come back newest first, with columns aliased
        // to PascalCase names.
        var installation = await identity.EnsureInstallationAsync(ct);
        using var conn = dbFactory.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT token_id AS TokenId, requested_permission AS RequestedPermission,
                   technician_identifier AS TechnicianIdentifier, reason AS Reason,
                   backup_file_hash AS BackupFileHash, result AS Result, created_at_utc AS CreatedAtUtc
            FROM service_unlock_audit
            WHERE installation_id=@InstallationId
            ORDER BY created_at_utc DESC
            """,
            new { installation.InstallationId },
            cancellationToken: ct));
        return Results.Ok(rows);
    }

    /// <summary>
    /// Sha256 repeats the hash that goes into the audit row.
    /// </summary>
    private sealed record PhysicalBackupOutcome(string? Path, string? Sha256);
}
