/*
 * Reads and writes one installation's local license state, plus its event log, notification
 * history and service-unlock audit rows, through Dapper. Each call opens its own connection from
 * the factory. Reads select timestamp and flag columns through dialect expressions into private
 * rows of strings and longs, which ToRecord and ToNotificationRecord turn into domain records with
 * times parsed as UTC. CreateTrialAsync returns an existing state row or inserts a new trial.
 * SaveAsync then updates that row under a row_version check, so each save must start from the
 * record last read or returned. Notification upserts count repeated showings, and the unlock audit
 * reports a unique-constraint failure as an already-used token.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Dapper tabanlı salt-yerel lisans deposu (PostgreSQL + SQLite). Zaman değerleri
/// metin olarak okunur; okumada invariant kültürle UTC olarak parse edilir.
/// </summary>
public sealed class LicenseRepository : ILicenseRepository
{
    /// <summary>
    /// Source of connections. Each method creates, opens and disposes its own connection, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the SQL fragments that render timestamp columns as text and boolean columns as
    /// integers, so StateRow and NotificationRow can take plain strings and longs for them.
    /// </summary>
    private readonly SqlDialect _dialect;

    /// <summary>
    /// Keeps both dependencies as given; the constructor does no null checks.
    /// </summary>
    public LicenseRepository(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    // PostgreSQL şeması TIMESTAMPTZ kullanır; salt-metin (TEXT) beklenen kod yolları için
    // okuma aliaslarını sağlayıcıya göre türet (SQLite zaten düz metin alanlar).
    private string StateColumns => string.Join(", ",
        "id AS Id", "installation_id AS InstallationId", "status AS Status", "source AS Source",
        $"{_dialect.TimestampAsText("trial_started_at_utc")} AS TrialStartedAtUtc",
        $"{_dialect.TimestampAsText("trial_ends_at_utc")} AS TrialEndsAtUtc",
        $"{_dialect.TimestampAsText("license_started_at_utc")} AS LicenseStartedAtUtc",
        $"{_dialect.TimestampAsText("license_ends_at_utc")} AS LicenseEndsAtUtc",
        $"{_dialect.TimestampAsText("grace_ends_at_utc")} AS GraceEndsAtUtc",
        $"{_dialect.BoolAsInt("is_perpetual")} AS IsPerpetualValue",
        "license_document_json AS LicenseDocumentJson", "license_document_signature AS LicenseDocumentSignature",
        "license_document_version AS LicenseDocumentVersion",
        $"{_dialect.TimestampAsText("last_successful_validation_at_utc")} AS LastSuccessfulValidationAtUtc",
        $"{_dialect.TimestampAsText("last_provider_check_at_utc")} AS LastProviderCheckAtUtc",
        $"{_dialect.TimestampAsText("last_known_server_time_utc")} AS LastKnownServerTimeUtc",
        $"{_dialect.TimestampAsText("last_known_local_time_utc")} AS LastKnownLocalTimeUtc",
        $"{_dialect.TimestampAsText("created_at_utc")} AS CreatedAtUtc",
        $"{_dialect.TimestampAsText("updated_at_utc")} AS UpdatedAtUtc",
        "row_version AS RowVersion",
        $"{_dialect.TimestampAsText("offline_allowed_until_utc")} AS OfflineAllowedUntilUtc",
        $"{_dialect.TimestampAsText("highest_observed_utc")} AS HighestObservedUtc",
        $"{_dialect.BoolAsInt("first_validation_completed")} AS FirstValidationCompletedValue",
        $"{_dialect.TimestampAsText("offline_restricted_after_utc")} AS OfflineRestrictedAfterUtc");

    /// <summary>
    /// Returns null when no row has this installation id. QuerySingleOrDefault throws if more than
    /// one row matches.
    /// </summary>
    public async Task<LocalLicenseStateRecord?> GetStateAsync(string installationId, CancellationToken ct)
    {
        // The connection is opened synchronously before the asynchronous query runs; the same
        // pattern repeats in every method below.
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<StateRow>(new CommandDefinition(
            "SELECT " + StateColumns + " FROM local_license_state WHERE installation_id=@InstallationId",
            new { InstallationId = installationId }, cancellationToken: ct));
        // ToRecord throws if a stored status or timestamp cannot be parsed.
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// Idempotent per installation id: a second call with the same id returns the stored state and
    /// writes nothing. On that path trialDays and graceDays are ignored.
    /// </summary>
    public async Task<LocalLicenseStateRecord> CreateTrialAsync(string installationId, DateTimeOffset now,
        int trialDays, int graceDays, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Aynı kurulum için mevcut kayıt varsa onu döndür.
        var existingRow = await conn.QuerySingleOrDefaultAsync<StateRow>(new CommandDefinition(
            "SELECT " + StateColumns + " FROM local_license_state WHERE installation_id=@InstallationId",
            new { InstallationId = installationId }, cancellationToken: ct));
        // An existing row is returned as stored. Its trial dates are not recomputed from the new
        // day counts.
        if (existingRow is not null)
        {
            return ToRecord(existingRow);
        }

        // A new installation id on a database that already had a trial (changed fingerprint or host
        // name) continues that trial instead of starting a fresh one.
        var firstTrial = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"SELECT MIN({_dialect.TimestampAsText("trial_started_at_utc")}) FROM local_license_state", cancellationToken: ct));
        // MIN runs over every row in the table, not just this installation's. It gives null only
        // when the table is empty or no row has a trial start. For example, if an earlier row
        // started its trial 10 days ago and trialDays is 14, the new row's trial ends 4 days from
        // now.
        var trialStart = firstTrial is null ? now : DateTimeOffset.Parse(firstTrial, System.Globalization.CultureInfo.InvariantCulture);
        // Grace is counted from the trial end, not from now. For example, 14 trial days and 3
        // grace days give a trial end 14 days after the start and a grace end 17 days after it.
        var trialEndsAt = trialStart.AddDays(trialDays);
        // Only the trial window may come from an earlier row. Every check and observation time,
        // including HighestObservedUtc, is set to now. RowVersion starts at 1, which SaveAsync
        // then expects as the current version.
        var record = new LocalLicenseStateRecord(
            Id: Ulid.NewUlid(),
            InstallationId: installationId,
            Status: LicenseStatus.Trial,
            Source: "LocalMock",
            TrialStartedAtUtc: trialStart,
            TrialEndsAtUtc: trialEndsAt,
            LicenseStartedAtUtc: null,
            LicenseEndsAtUtc: null,
            GraceEndsAtUtc: trialEndsAt.AddDays(graceDays),
            IsPerpetual: false,
            LicenseDocumentJson: null,
            LicenseDocumentSignature: null,
            LicenseDocumentVersion: 0,
            LastSuccessfulValidationAtUtc: now,
            LastProviderCheckAtUtc: now,
            LastKnownServerTimeUtc: now,
            LastKnownLocalTimeUtc: now,
            CreatedAtUtc: now,
            UpdatedAtUtc: now,
            RowVersion: 1,
            OfflineAllowedUntilUtc: null,
            HighestObservedUtc: now,
            FirstValidationCompleted: false,
            OfflineRestrictedAfterUtc: null);

        // Parameters come from ToParams, so each @name here must match a property name there.
        // Status is written upper-case.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO local_license_state
             (id, installation_id, status, source, trial_started_at_utc, trial_ends_at_utc,
              license_started_at_utc, license_ends_at_utc, grace_ends_at_utc, is_perpetual,
              license_document_json, license_document_signature, license_document_version,
              last_successful_validation_at_utc, last_provider_check_at_utc,
              last_known_server_time_utc, last_known_local_time_utc,
              created_at_utc, updated_at_utc, row_version,
              offline_allowed_until_utc, highest_observed_utc, first_validation_completed,
              offline_restricted_after_utc)
            VALUES
             (@Id, @InstallationId, @Status, @Source, @TrialStartedAtUtc, @TrialEndsAtUtc,
              @LicenseStartedAtUtc, @LicenseEndsAtUtc, @GraceEndsAtUtc, @IsPerpetual,
              @LicenseDocumentJson, @LicenseDocumentSignature, @LicenseDocumentVersion,
              @LastSuccessfulValidationAtUtc, @LastProviderCheckAtUtc,
              @LastKnownServerTimeUtc, @LastKnownLocalTimeUtc,
              @CreatedAtUtc, @UpdatedAtUtc, @RowVersion,
              @OfflineAllowedUntilUtc, @HighestObservedUtc, @FirstValidationCompleted,
              @OfflineRestrictedAfterUtc)
            """,
            ToParams(record),
            cancellationToken: ct));

        // The record built above is returned as is; the inserted row is not read back.
        return record;
    }

    /// <summary>
    /// Optimistic concurrency on row_version. For example, a state with RowVersion 3 is written as
    /// 4 only where the stored row still has 3. If another save already moved it to 4, no row
    /// matches and the method throws. The returned record carries 4 and must be used for the next
    /// save. Id, installation_id and created_at_utc are never changed here, and updated_at_utc is
    /// taken from the caller rather than set by this method.
    /// </summary>
    public async Task<LocalLicenseStateRecord> SaveAsync(LocalLicenseStateRecord state, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // The incremented copy is what gets written and returned. The caller's record still holds
        // the old version, which is used only in the WHERE clause.
        var next = state with { RowVersion = state.RowVersion + 1 };
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE local_license_state SET
             status=@Status, source=@Source, trial_started_at_utc=@TrialStartedAtUtc,
             trial_ends_at_utc=@TrialEndsAtUtc, license_started_at_utc=@LicenseStartedAtUtc,
             license_ends_at_utc=@LicenseEndsAtUtc, grace_ends_at_utc=@GraceEndsAtUtc,
             is_perpetual=@IsPerpetual, license_document_json=@LicenseDocumentJson,
             license_document_signature=@LicenseDocumentSignature,
             license_document_version=@LicenseDocumentVersion,
             last_successful_validation_at_utc=@LastSuccessfulValidationAtUtc,
             last_provider_check_at_utc=@LastProviderCheckAtUtc,
             last_known_server_time_utc=@LastKnownServerTimeUtc,
             last_known_local_time_utc=@LastKnownLocalTimeUtc,
             offline_allowed_until_utc=@OfflineAllowedUntilUtc,
             highest_observed_utc=@HighestObservedUtc,
             first_validation_completed=@FirstValidationCompleted,
             offline_restricted_after_utc=@OfflineRestrictedAfterUtc,
             updated_at_utc=@UpdatedAtUtc, row_version=@RowVersion
            WHERE installation_id=@InstallationId AND row_version=@ExpectedRowVersion
            """,
            new
            {
                Status = next.Status.ToString().ToUpperInvariant(),
                next.Source,
                next.TrialStartedAtUtc,
                next.TrialEndsAtUtc,
                next.LicenseStartedAtUtc,
                next.LicenseEndsAtUtc,
                next.GraceEndsAtUtc,
                next.IsPerpetual,
                next.LicenseDocumentJson,
                next.LicenseDocumentSignature,
                next.LicenseDocumentVersion,
                next.LastSuccessfulValidationAtUtc,
                next.LastProviderCheckAtUtc,
                next.LastKnownServerTimeUtc,
                next.LastKnownLocalTimeUtc,
                next.OfflineAllowedUntilUtc,
                next.HighestObservedUtc,
                next.FirstValidationCompleted,
                next.OfflineRestrictedAfterUtc,
                next.UpdatedAtUtc,
                next.RowVersion,
                next.InstallationId,
                ExpectedRowVersion = state.RowVersion,
            },
            cancellationToken: ct));

        // Zero rows affected covers two cases: a version mismatch, and no row for this
        // installation at all. Both raise the same error.
        if (affected == 0)
        {
            throw new InvalidOperationException(
                $"Lisans durumu güncellenemedi: eşzamanlı değişiklik (installation_id={state.InstallationId}).");
        }

        return next;
    }

    /// <summary>
    /// Appends one event row with a fresh ULID id. Nothing is validated or read back, and the
    /// status values are stored exactly as the caller passes them.
    /// </summary>
    public async Task InsertEventAsync(string installationId, string eventType, string? oldStatus, string? newStatus,
        string? reasonCode, string? description, string? metadataJson, string? createdBy, DateTimeOffset now,
        CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO license_events
             (id, installation_id, event_type, old_status, new_status, reason_code, description,
              metadata_json, created_by, created_at_utc)
            VALUES
             (@Id, @InstallationId, @EventType, @OldStatus, @NewStatus, @ReasonCode, @Description,
              @MetadataJson, @CreatedBy, @Now)
            """,
            new
            {
                Id = Ulid.NewUlid(),
                InstallationId = installationId,
                EventType = eventType,
                OldStatus = oldStatus,
                NewStatus = newStatus,
                ReasonCode = reasonCode,
                Description = description,
                MetadataJson = metadataJson,
                CreatedBy = createdBy,
                Now = now,
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when this installation has no history row for the key. The four timestamp
    /// columns are read as text and parsed as UTC.
    /// </summary>
    public async Task<NotificationHistoryRow?> GetNotificationAsync(string installationId,
        string notificationKey, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<NotificationRow>(new CommandDefinition(
            $"""
            SELECT id AS Id, installation_id AS InstallationId, notification_key AS NotificationKey,
                   license_status AS LicenseStatus, remaining_days AS RemainingDays,
                   {_dialect.TimestampAsText("first_shown_at_utc")} AS FirstShownAtUtc,
                   {_dialect.TimestampAsText("last_shown_at_utc")} AS LastShownAtUtc,
                   show_count AS ShowCount,
                   {_dialect.TimestampAsText("dismissed_until_utc")} AS DismissedUntilUtc,
                   {_dialect.TimestampAsText("acknowledged_at_utc")} AS AcknowledgedAtUtc
            FROM license_notification_history
            WHERE installation_id=@InstallationId AND notification_key=@NotificationKey
            """,
            new { InstallationId = installationId, NotificationKey = notificationKey }, cancellationToken: ct));
        // First and last shown times are required; dismissed and acknowledged times may be null.
        return row is null ? null : ToNotificationRecord(row);
    }

    /// <summary>
    /// Looks the row up first, then either inserts or updates it. Dismissed and acknowledged times
    /// are always overwritten with the arguments, so passing null clears an earlier value.
    /// </summary>
    public async Task UpsertNotificationAsync(string installationId, string notificationKey, string licenseStatus,
        int? remainingDays, DateTimeOffset now, DateTimeOffset? dismissedUntilUtc,
        DateTimeOffset? acknowledgedAtUtc, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only the id and current count are needed to decide between insert and update.
        var existing = await conn.QuerySingleOrDefaultAsync<NotificationLookupRow>(new CommandDefinition(
            "SELECT id AS Id, show_count AS ShowCount FROM license_notification_history WHERE installation_id=@InstallationId AND notification_key=@NotificationKey",
            new { InstallationId = installationId, NotificationKey = notificationKey }, cancellationToken: ct));

        if (existing is null)
        {
            // A first showing starts show_count at 1 and stamps now as first shown, last shown,
            // created and updated.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO license_notification_history
                 (id, installation_id, notification_key, license_status, remaining_days,
                  first_shown_at_utc, last_shown_at_utc, show_count, dismissed_until_utc,
                  acknowledged_at_utc, created_at_utc, updated_at_utc)
                VALUES
                 (@Id, @InstallationId, @NotificationKey, @LicenseStatus, @RemainingDays,
                  @Now, @Now, 1, @DismissedUntilUtc, @AcknowledgedAtUtc, @Now, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(),
                    InstallationId = installationId,
                    NotificationKey = notificationKey,
                    LicenseStatus = licenseStatus,
                    RemainingDays = remainingDays,
                    Now = now,
                    DismissedUntilUtc = dismissedUntilUtc,
                    AcknowledgedAtUtc = acknowledgedAtUtc,
                },
                cancellationToken: ct));
        }
        else
        {
            // A repeat showing leaves first_shown_at_utc and created_at_utc alone. It sets the
            // count to the value read above plus one, so for example 4 becomes 5.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE license_notification_history SET
                 license_status=@LicenseStatus, remaining_days=@RemainingDays, last_shown_at_utc=@Now,
                 show_count=@ShowCount, dismissed_until_utc=@DismissedUntilUtc,
                 acknowledged_at_utc=@AcknowledgedAtUtc, updated_at_utc=@Now
                WHERE id=@Id
                """,
                new
                {
                    LicenseStatus = licenseStatus,
                    RemainingDays = remainingDays,
                    Now = now,
                    ShowCount = existing.ShowCount + 1,
                    DismissedUntilUtc = dismissedUntilUtc,
                    AcknowledgedAtUtc = acknowledgedAtUtc,
                    Id = existing.Id,
                },
                cancellationToken: ct));
        }
    }

    /// <summary>
    /// True when any audit row has this token id, whatever its installation or result. The count is
    /// read as a long before the comparison.
    /// </summary>
    public async Task<bool> ServiceUnlockTokenUsedAsync(string tokenId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM service_unlock_audit WHERE token_id=@TokenId",
            new { TokenId = tokenId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// The row's property names must match the @ parameters below. A unique-constraint failure is
    /// rethrown as an InvalidOperationException that keeps the driver exception as its inner
    /// exception; any other error propagates unchanged.
    /// </summary>
    public async Task InsertServiceUnlockAuditAsync(ServiceUnlockAuditRow row, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        try
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO service_unlock_audit
                 (id, installation_id, token_id, requested_permission, technician_identifier,
                  reason, backup_file_hash, result, metadata_json, created_at_utc)
                VALUES
                 (@Id, @InstallationId, @TokenId, @RequestedPermission, @TechnicianIdentifier,
                  @Reason, @BackupFileHash, @Result, @MetadataJson, @CreatedAtUtc)
                """,
                row, cancellationToken: ct));
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            throw new InvalidOperationException("Bu servis erişim tokenı zaten kullanılmış.", ex);
        }
    }

    /// <summary>
    /// Checks the exception by type name, so neither driver's exception type has to be referenced.
    /// The message must also contain "unique" in any case. A wrapped exception, or any other type,
    /// returns false.
    /// </summary>
    private static bool IsUniqueViolation(Exception ex)
    {
        // Sürücü-bağımsız: SQLite/PostgreSQL benzersizlik ihlali hatalarını yakala.
        var name = ex.GetType().Name;
        return (name is "SqliteException" or "PostgresException") &&
               ex.Message.Contains("unique", StringComparison.OrdinalIgnoreCase);
    }

    // ---- Dönüşüm yardımcıları ----

    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// A null column stays null. Any non-null text is passed to ParseTimestamp, which throws on
    /// text it cannot parse.
    /// </summary>
    private static DateTimeOffset? ParseTimestampOrNull(string? value) =>
        value is null ? null : ParseTimestamp(value);

    /// <summary>
    /// Arguments are positional, so their order must follow the record's constructor. Status is
    /// parsed ignoring case, so the stored "TRIAL" maps back to LicenseStatus.Trial, and an unknown
    /// name throws. Any non-zero flag value reads as true. Created and updated times are parsed
    /// without a null check.
    /// </summary>
    private static LocalLicenseStateRecord ToRecord(StateRow row) => new(
        row.Id,
        row.InstallationId,
        Enum.Parse<LicenseStatus>(row.Status, ignoreCase: true),
        row.Source,
        ParseTimestampOrNull(row.TrialStartedAtUtc),
        ParseTimestampOrNull(row.TrialEndsAtUtc),
        ParseTimestampOrNull(row.LicenseStartedAtUtc),
        ParseTimestampOrNull(row.LicenseEndsAtUtc),
        ParseTimestampOrNull(row.GraceEndsAtUtc),
        row.IsPerpetualValue != 0,
        row.LicenseDocumentJson,
        row.LicenseDocumentSignature,
        row.LicenseDocumentVersion,
        ParseTimestampOrNull(row.LastSuccessfulValidationAtUtc),
        ParseTimestampOrNull(row.LastProviderCheckAtUtc),
        ParseTimestampOrNull(row.LastKnownServerTimeUtc),
        ParseTimestampOrNull(row.LastKnownLocalTimeUtc),
        ParseTimestamp(row.CreatedAtUtc),
        ParseTimestamp(row.UpdatedAtUtc),
        row.RowVersion,
        ParseTimestampOrNull(row.OfflineAllowedUntilUtc),
        ParseTimestampOrNull(row.HighestObservedUtc),
        row.FirstValidationCompletedValue != 0,
        ParseTimestampOrNull(row.OfflineRestrictedAfterUtc));

    /// <summary>
    /// ShowCount is read as a long and narrowed to int with a cast.
    /// </summary>
    private static NotificationHistoryRow ToNotificationRecord(NotificationRow row) => new(
        row.Id,
        row.InstallationId,
        row.NotificationKey,
        row.LicenseStatus,
        row.RemainingDays,
        ParseTimestamp(row.FirstShownAtUtc),
        ParseTimestamp(row.LastShownAtUtc),
        (int)row.ShowCount,
        ParseTimestampOrNull(row.DismissedUntilUtc),
        ParseTimestampOrNull(row.AcknowledgedAtUtc));

    /// <summary>
    /// Parameter object for CreateTrialAsync's insert. Status is upper-cased to match what ToRecord
    /// parses back. SaveAsync builds its own object, so a new column has to be added in both
    /// places.
    /// </summary>
    private static object ToParams(LocalLicenseStateRecord r) => new
    {
        r.Id,
        r.InstallationId,
        Status = r.Status.ToString().ToUpperInvariant(),
        r.Source,
        r.TrialStartedAtUtc,
        r.TrialEndsAtUtc,
        r.LicenseStartedAtUtc,
        r.LicenseEndsAtUtc,
        r.GraceEndsAtUtc,
        r.IsPerpetual,
        r.LicenseDocumentJson,
        r.LicenseDocumentSignature,
        r.LicenseDocumentVersion,
        r.LastSuccessfulValidationAtUtc,
        r.LastProviderCheckAtUtc,
        r.LastKnownServerTimeUtc,
        r.LastKnownLocalTimeUtc,
        r.CreatedAtUtc,
        r.UpdatedAtUtc,
        r.RowVersion,
        r.OfflineAllowedUntilUtc,
        r.HighestObservedUtc,
        r.FirstValidationCompleted,
        r.OfflineRestrictedAfterUtc,
    };

    /// <summary>
    /// Dapper fills this from the aliases in StateColumns, so every parameter name here must match
    /// an alias. Timestamps arrive as strings and the flags as longs from the dialect expressions.
    /// </summary>
    private sealed record StateRow(
        string Id,
        string InstallationId,
        string Status,
        string Source,
        string? TrialStartedAtUtc,
        string? TrialEndsAtUtc,
        string? LicenseStartedAtUtc,
        string? LicenseEndsAtUtc,
        string? GraceEndsAtUtc,
        long IsPerpetualValue,
        string? LicenseDocumentJson,
        string? LicenseDocumentSignature,
        long LicenseDocumentVersion,
        string? LastSuccessfulValidationAtUtc,
        string? LastProviderCheckAtUtc,
        string? LastKnownServerTimeUtc,
        string? LastKnownLocalTimeUtc,
        string CreatedAtUtc,
        string UpdatedAtUtc,
        long RowVersion,
        string? OfflineAllowedUntilUtc,
        string? HighestObservedUtc,
        long FirstValidationCompletedValue,
        string? OfflineRestrictedAfterUtc);

    /// <summary>
    /// Mirrors the aliases in GetNotificationAsync's SELECT. Both shown times are non-nullable, so
    /// ToNotificationRecord parses them unconditionally.
    /// </summary>
    private sealed record NotificationRow(
        string Id,
        string InstallationId,
        string NotificationKey,
        string LicenseStatus,
        int? RemainingDays,
        string FirstShownAtUtc,
        string LastShownAtUtc,
        long ShowCount,
        string? DismissedUntilUtc,
        string? AcknowledgedAtUtc);

    /// <summary>
    /// Holds just what UpsertNotificationAsync needs from the lookup: the row id to update and the
    /// count to increment.
    /// </summary>
    private sealed record NotificationLookupRow(
        string Id,
        long ShowCount);
}
