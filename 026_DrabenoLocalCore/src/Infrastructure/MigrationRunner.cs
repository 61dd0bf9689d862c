/*
 * Brings the database schema up to date by running bundled .sql migration files in file-name
 * order, recording each by its name without extension as the version in schema_migrations. On
 * PostgreSQL, ApplyPendingMigrationsAsync first waits for the database and takes a session
 * advisory lock so that only one instance migrates at a time; other dialects go straight to
 * ApplyCoreAsync. ApplyCoreAsync waits for the database, maps renumbered versions, and logs a
 * preflight summary. It refuses to run on a failed SQLite integrity check or a schema newer than
 * the package, backs up once before the first pending file on an existing database, applies files
 * one by one, and verifies the result. Failures are mostly returned as a MigrationOutcome rather
 * than thrown.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure;

public sealed class MigrationRunner : IMigrationRunner
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IBackupService _backup;
    private readonly string _migrationsDirectory;
    private readonly ILogger<MigrationRunner> _logger;

    public MigrationRunner(IDbConnectionFactory factory, SqlDialect dialect, IBackupService backup,
        string migrationsDirectory, ILogger<MigrationRunner> logger)
    {
        _factory = factory;
        _dialect = dialect;
        _backup = backup;
        _migrationsDirectory = migrationsDirectory;
        _logger = logger;
    }

    public async Task<MigrationOutcome> ApplyPendingMigrationsAsync(CancellationToken ct)
    {
        if (_dialect != SqlDialect.Postgres)
        {
            // Postgres dışında migration kilidi alınmaz.
            return await ApplyCoreAsync(ct);
        }

        // PostgreSQL: çalışan tüm LocalCore kopyaları migration'ı bir advisory lock ile serileştirir.
        if (!Directory.Exists(_migrationsDirectory))
        {
            // This check comes before the lock because the lock-failure branch enumerates the
            // folder, and Directory.EnumerateFiles throws on a missing directory.
            return new MigrationOutcome(false, Array.Empty<string>(), null,
                "Migration klasörü bulunamadı: " + _migrationsDirectory, null, null);
        }

        // Kilitten önce veritabanının ulaşılabilir olması beklenir.
        string? databaseUnavailable = await WaitForDatabaseReadyAsync(DatabaseReadyTimeout, ct);
        if (databaseUnavailable is not null)
        {
            return new MigrationOutcome(false, Array.Empty<string>(), "(veritabanı hazır değil)", databaseUnavailable, null, null)
            {
                DatabaseUnreachable = true
            };
        }

        using IDbConnection lockConn = _factory.Create();
        // The lock belongs to this connection's session, so the connection must stay open until
        // ReleaseMigrationLockAsync runs in the finally block.
        lockConn.Open();
        bool gotLock = await TryAcquireMigrationLockAsync(lockConn, MigrationLockWait, ct);
        if (!gotLock)
        {
            // If another instance holds the lock for the whole wait, that is not treated as
            // failure as long as it has finished the work. The applied set is read here to decide
            // whether anything is still pending.
            HashSet<string>? appliedOnLockFail = await TryGetAppliedVersionsAsync(ct);
            List<string> pendingNow = Directory.EnumerateFiles(_migrationsDirectory, "*.sql")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(v => !appliedOnLockFail!.Contains(v))
                .OrderBy(v => v, StringComparer.Ordinal)
                .ToList();
            // Every bundled file already has a row, so the lock holder has applied them. The run
            // reports success with an empty applied list and takes no backup.
            if (pendingNow.Count == 0)
            {
                // Kilidi tutan kopya işi bitirmiş; şema zaten güncel.
                _logger.LogInformation(
                    "LC_MIGRATION_LOCK: kilit alınamadı ama bekleyen migration yok — başka terminal tamamlamış; devam.");
                return new MigrationOutcome(true, Array.Empty<string>(), null, null, null, null);
            }
            // The first pending version in ordinal order is reported as the failing one. For
            // example, if 0509 and 0510 are pending, the outcome names 0509 and says two versions
            // remain.
            return new MigrationOutcome(false, Array.Empty<string>(), pendingNow[0],
                $"Migration kilidi {MigrationLockWait.TotalSeconds:n0} sn içinde alınamadı (başka bir LocalCore migration çalıştırıyor olabilir); " +
                $"bekleyen {pendingNow.Count} sürüm var. Servis yeniden başlatılınca tekrar denenecek.", null, null);
        }

        try
        {
            // ApplyCoreAsync repeats the folder and readiness checks, but it runs them under the
            // lock.
            return await ApplyCoreAsync(ct);
        }
        finally
        {
            await ReleaseMigrationLockAsync(lockConn);
        }
    }

    /// <summary>
    /// Polls pg_try_advisory_lock, which returns at once instead of blocking, about every
    /// RetryDelay until maxWait passes. It returns true on success and false on timeout or on
    /// cancellation during the delay. Cancellation at the top of the loop throws instead.
    /// </summary>
    private async Task<bool> TryAcquireMigrationLockAsync(IDbConnection lockConn, TimeSpan maxWait, CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        int attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            attempt++;
            // hashtext turns the shared key string into the integer the advisory lock functions
            // need. Every instance using the same MigrationLockKey therefore contends for the same
            // lock.
            bool acquired = await lockConn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT pg_try_advisory_lock(hashtext(@Key))", new { Key = MigrationLockKey },
                cancellationToken: ct));
            if (acquired)
            {
                if (attempt > 1)
                {
                    _logger.LogInformation(
                        "LC_MIGRATION_LOCK: kilit {Attempt}. denemede alındı ({Elapsed:n1} sn bekleme).",
                        attempt, sw.Elapsed.TotalSeconds);
                }
                return true;
            }

            // The elapsed time is checked only after a failed attempt, so at least one attempt is
            // always made, even when maxWait is zero.
            if (sw.Elapsed >= maxWait)
            {
                return false;
            }

            // The waiting message is logged only once, after the first failed attempt, so a long
            // wait does not flood the log.
            if (attempt == 1)
            {
                _logger.LogInformation(
                    "LC_MIGRATION_LOCK: başka bir LocalCore migration çalıştırıyor — bekleniyor (en çok {Max:n0} sn).",
                    maxWait.TotalSeconds);
            }

            try
            {
                await Task.Delay(RetryDelay, ct);
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Release errors are only logged. A session-level advisory lock is also dropped by PostgreSQL
    /// when the connection that holds it closes, which happens when the caller disposes lockConn.
    /// </summary>
    private async Task ReleaseMigrationLockAsync(IDbConnection lockConn)
    {
        try
        {
            await lockConn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT pg_advisory_unlock(hashtext(@Key))", new { Key = MigrationLockKey }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LC_MIGRATION_LOCK: kilit bırakılamadı (bağlantı kapanınca düşer).");
        }
    }

    private async Task<MigrationOutcome> ApplyCoreAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_migrationsDirectory))
        {
            return new MigrationOutcome(false, Array.Empty<string>(), null,
                "Migration klasörü bulunamadı: " + _migrationsDirectory, null, null);
        }

        // Ordinal ordering on the file name sets the apply order. Version names must therefore be
        // zero-padded, because "0099_a" sorts before "0100_b" but "99_a" would sort after it.
        List<string> files = Directory.EnumerateFiles(_migrationsDirectory, "*.sql")
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();

        if (files.Count == 0)
        {
            return new MigrationOutcome(false, Array.Empty<string>(), null,
                "Migration klasöründe .sql dosyası yok: " + _migrationsDirectory, null, null);
        }

        // DB boot yarışı: migration'a girmeden önce DB'nin bağlanılabilir olmasını bekle.
        string? databaseUnavailable = await WaitForDatabaseReadyAsync(DatabaseReadyTimeout, ct);
        if (databaseUnavailable is not null)
        {
            return new MigrationOutcome(false, Array.Empty<string>(), "(veritabanı hazır değil)",
                databaseUnavailable, null, null)
            {
                DatabaseUnreachable = true
            };
        }

        // Yeniden numaralandırılmış sürümler eşlenir; aynı DDL ikinci kez uygulanmaz.
        await ReconcileRenamedVersionsAsync(ct);

        // A missing schema_migrations table yields an empty set, and an empty set marks a first
        // install, which skips the pre-migration backup.
        HashSet<string> appliedVersions = await TryGetAppliedVersionsAsync(ct) ?? new HashSet<string>(StringComparer.Ordinal);
        bool isFirstInstall = appliedVersions.Count == 0;
        int pendingCount = files.Count(f => !appliedVersions.Contains(Path.GetFileNameWithoutExtension(f)));
        // Files are sorted, so the last file holds the highest bundled version. The list is known
        // to be non-empty here.
        string bundledMax = Path.GetFileNameWithoutExtension(files[^1]);
        string currentMax = appliedVersions.Count == 0 ? "(yok)" : appliedVersions.Max(StringComparer.Ordinal)!;
        _logger.LogInformation(
            "LC_MIGRATION_PREFLIGHT: mevcut={Current} enYüksekPaket={Max} bekleyen={Pending} ilkKurulum={First}",
            currentMax, bundledMax, pendingCount, isFirstInstall);

        // Downgrade tespiti: DB'de paketteki en yüksek sürümden yeni sürüm var mı.
        SchemaAheadInfo? schemaAhead = DetectSchemaAhead(appliedVersions, bundledMax);

        string? preflightError = await PreflightAsync(ct);
        // An integrity failure takes priority. The outcome then carries only that message and no
        // schema-ahead details, even if the database is also ahead.
        if (preflightError is not null) schemaAhead = null;
        string? migrationError = preflightError ?? (schemaAhead is not null ? SchemaAheadMessage(schemaAhead) : null);
        if (migrationError is not null)
        {
            _logger.LogCritical("LC_MIGRATION_PREFLIGHT_FAILED: {Error}", migrationError);
            return new MigrationOutcome(false, Array.Empty<string>(), "(preflight)", migrationError, null, schemaAhead);
        }

        List<string> appliedThisRun = new List<string>();
        string? backupPath = null;
        bool backupAttempted = false;

        // Already-applied versions are skipped wherever they appear. A gap in the middle of the
        // sequence is therefore filled in, not only versions past the highest applied one.
        foreach (string? file in files)
        {
            string version = Path.GetFileNameWithoutExtension(file);
            if (appliedVersions.Contains(version))
            {
                continue;
            }

            // İlk kurulum değilse, ilk bekleyen migration'dan önce bir kez yedek alınır.
            if (!isFirstInstall && !backupAttempted)
            {
                // The flag is set before the backup call, so the backup is tried at most once per
                // run, even if it fails. When nothing is pending, no backup is taken and
                // backupPath stays null.
                backupAttempted = true;
                try
                {
                    backupPath = await _backup.CreateBackupAsync("migration", ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Migration öncesi yedek alınamadı, migration BAŞLATILMADI.");
                    // A failed backup aborts the run before any file is applied; appliedThisRun is
                    // still empty at this point.
                    return new MigrationOutcome(false, appliedThisRun, version, ex.Message, null,
                        null);
                }
            }

            try
            {
                string sql = await File.ReadAllTextAsync(file, ct);
                await ApplyFileAsync(version, sql, ct);
                appliedThisRun.Add(version);
                _logger.LogInformation("Migration uygulandı: {Version}", version);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Migration başarısız: {Version}. Veritabanı DEĞİŞTİRİLMEDEN bırakıldı.", version);
                // The run stops at the first failing file. Versions applied earlier in this run
                // are reported with the backup path so that the caller knows what changed.
                return new MigrationOutcome(false, appliedThisRun, version, ex.Message, backupPath, null);
            }
        }

        // Verification reads schema_migrations again rather than trusting appliedThisRun. It
        // therefore also catches a file that ran without recording its own version row.
        string? verifyError = await VerifyAsync(files, ct);
        if (verifyError is not null)
        {
            _logger.LogCritical("LC_MIGRATION_VERIFY_FAILED: {Error}", verifyError);
            return new MigrationOutcome(false, appliedThisRun, "(verify)", verifyError, backupPath, null);
        }

        _logger.LogInformation("LC_MIGRATION_VERIFY_OK: uygulanan={Count} — şema doğrulandı.", appliedThisRun.Count);
        return new MigrationOutcome(true, appliedThisRun, null, null, backupPath, null);
    }

    /// <summary>
    /// Opens a new connection for each attempt. On PostgreSQL, a lock_not_available error (55P03)
    /// is retried with delays of 2, 4 and 8 seconds. For example, a file that fails on attempts 0,
    /// 1 and 2 gets a fourth try, and if that also fails the exception reaches ApplyCoreAsync.
    /// </summary>
    private async Task ApplyFileAsync(string version, string sql, CancellationToken ct)
    {
        bool isPostgres = _dialect == SqlDialect.Postgres;
        int attempt = 0;
        while (true)
        {
            try
            {
                using IDbConnection conn = _factory.Create();
                conn.Open();

                if (isPostgres)
                {
                    // Postgres: DDL kilit ve komut zaman aşımları.
                    using IDbCommand timeouts = conn.CreateCommand();
                    // With lock_timeout set, a DDL statement waiting behind another session's
                    // table lock fails after PgLockTimeout with 55P03 instead of blocking without
                    // limit. That error is what feeds the retry loop below.
                    timeouts.CommandText = $"SET lock_timeout = '{PgLockTimeout}'; SET statement_timeout = '{PgStatementTimeout}';";
                    timeouts.ExecuteNonQuery();
                }

                try
                {
                    // SQLite: dosya kendi BEGIN/PRAGMA'sını içermiyorsa tek transaction içinde uygulanır.
                    using IDbTransaction? tx = IsSqlite(conn) && !DeclaresOwnTransactionOrPragma(sql)
                        ? conn.BeginTransaction()
                        : null;
                    using IDbCommand command = conn.CreateCommand();
                    command.Transaction = tx;
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                    tx?.Commit();
                    // The break on success is the only normal exit from the retry loop.
                    // Non-matching exceptions leave through the throw.
                    break;
                }
                finally
                {
                    // Zaman aşımı ayarları havuza dönen bağlantıda kalmasın.
                    if (isPostgres)
                    {
                        // Errors from the reset are swallowed, so the reset cannot hide the
                        // outcome of the migration statement.
                        try
                        {
                            using IDbCommand reset = conn.CreateCommand();
                            reset.CommandText = "RESET lock_timeout; RESET statement_timeout;";
                            reset.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (PostgresException pgEx) when (isPostgres
                && pgEx.SqlState == "55P03" // lock_not_available
                && attempt < PgLockRetryBackoff.Length)
            {
                // attempt counts earlier lock failures, so it also indexes the next backoff delay.
                // The log shows attempt + 2 because the next try is one-based and one past the
                // current one.
                TimeSpan wait = PgLockRetryBackoff[attempt];
                _logger.LogWarning(
                    "LC_MIGRATION_LOCK_WAIT: {Version} DDL kilidi {Timeout} içinde alınamadı (başka terminal yazıyor) — {Delay:n0} sn sonra {Next}. deneme.",
                    version, PgLockTimeout, wait.TotalSeconds, attempt + 2);
                await Task.Delay(wait, ct);
            }

            // This is reached only after a handled lock failure, since success breaks out of the
            // loop and other errors propagate.
            attempt++;
        }
    }

    /// <summary>
    /// Finds applied versions that sort after the highest bundled version, using ordinal
    /// comparison. For example, with "0600_x" applied and a bundled maximum of
    /// "0510_online_order_data", the character '6' is greater than '5', so one version is ahead.
    /// </summary>
    internal static SchemaAheadInfo? DetectSchemaAhead(IReadOnlyCollection<string> appliedVersions, string maxBundled)
    {
        List<string> aheadVersions = appliedVersions
            .Where(v => string.CompareOrdinal(v, maxBundled) > 0)
            .ToList();
        if (aheadVersions.Count == 0)
        {
            return null;
        }

        // The returned info records the newest version in the database, the bundled maximum, and
        // how many versions are ahead.
        string databaseMax = aheadVersions.Max(StringComparer.Ordinal)!;
        return new SchemaAheadInfo(databaseMax, maxBundled, aheadVersions.Count);
    }

    internal static string SchemaAheadMessage(SchemaAheadInfo info)
    {
        return
            $"Şema binary'den ileri (downgrade tespit edildi): DB'de {info.AheadCount} sürüm " +
            $"paketteki en yüksek ({info.BundledMaxVersion}) sürümden yeni (DB: {info.DatabaseMaxVersion}). " +
            "Başka bir kasa daha yeni sürüme güncellenmiş ya da yanlış/eski uygulama sürümü kurulmuş olabilir. Doğru sürümle güncelleyin.";
    }

    /// <summary>
    /// Migration'dan önce SQLite için bütünlük kontrolü (PRAGMA quick_check). Kontrol yapılamazsa atlanır.
    /// </summary>
    private async Task<string?> PreflightAsync(CancellationToken ct)
    {
        // Only a result other than "ok" blocks the migration. Failures to open the connection or
        // run the check are logged and then ignored.
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();

            if (IsSqlite(conn))
            {
                using IDbCommand check = conn.CreateCommand();
                check.CommandText = "PRAGMA quick_check";
                // quick_check returns the single row "ok" when the database is sound. Otherwise
                // ExecuteScalar picks up the first problem line, which is placed in the message.
                string? result = check.ExecuteScalar() as string;
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return "Veritabanı bütünlük kontrolü başarısız (SQLite quick_check='" + result +
                           "'). Migration çalıştırılmadı; en son yedekten geri dönülmesi gerekebilir.";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LC_MIGRATION_PREFLIGHT: bütünlük kontrolü atlandı (kritik değil).");
        }

        await Task.CompletedTask;
        return null;
    }

    /// <summary>
    /// Migration sonrası paketteki tüm sürümlerin uygulanmış olduğunu ve çekirdek tabloya erişildiğini doğrular.
    /// </summary>
    private async Task<string?> VerifyAsync(IReadOnlyList<string> files, CancellationToken ct)
    {
        // The applied set is read again after the run, so it reflects every version that was
        // recorded.
        HashSet<string>? applied = await TryGetAppliedVersionsAsync(ct);
        IEnumerable<string> bundledVersions = files.Select(Path.GetFileNameWithoutExtension).Where(v => v != null).Cast<string>();
        List<string> missing = bundledVersions.Where(v => !applied!.Contains(v)).ToList();
        if (missing.Count > 0)
        {
            // At most five missing versions are listed, followed by a count of the rest. For
            // example, seven missing versions show five names and " (+2)".
            return "Migration sonrası eksik sürüm(ler): " + string.Join(", ", missing.Take(5))
                   + (missing.Count > 5 ? $" (+{missing.Count - 5})" : "");
        }

        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            using IDbCommand check = conn.CreateCommand();
            // Only whether the query succeeds is checked; the row count itself is ignored.
            check.CommandText = "SELECT COUNT(*) FROM schema_migrations";
            check.ExecuteScalar();
        }
        catch (Exception ex)
        {
            return "Migration sonrası çekirdek tabloya erişilemedi: " + ex.GetType().Name;
        }

        return null;
    }

    private static bool DeclaresOwnTransactionOrPragma(string sql)
    {
        return OwnTransactionOrPragma.IsMatch(sql);
    }

    private static bool IsSqlite(IDbConnection conn)
    {
        // The dialect is detected from the connection's type name, matched without regard to case,
        // such as Microsoft.Data.Sqlite.SqliteConnection.
        return conn.GetType().FullName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Veritabanı <c>SELECT 1</c> ile yanıt verene kadar geçici başlangıç hatalarında tekrar dener;
    /// <paramref name="maxWait"/> aşılırsa hata mesajı döner, hazırsa null.
    /// </summary>
    private async Task<string?> WaitForDatabaseReadyAsync(TimeSpan maxWait, CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        int attempt = 0;
        while (true)
        {
            // Cancellation before an attempt throws, while cancellation during the delay returns a
            // message instead.
            ct.ThrowIfCancellationRequested();
            attempt++;

            try
            {
                using IDbConnection conn = _factory.Create();
                // Only errors that DatabaseConnectivityErrors classes as transient are retried.
                // Any other error propagates to the caller at once.
                conn.Open();
                using IDbCommand probe = conn.CreateCommand();
                probe.CommandText = "SELECT 1";
                probe.ExecuteScalar();
                if (attempt > 1)
                {
                    _logger.LogInformation(
                        "Veritabanı {Attempt}. denemede hazır oldu ({Elapsed:n1} sn sonra); migration'a devam ediliyor.",
                        attempt, sw.Elapsed.TotalSeconds);
                }
                return null;
            }
            catch (Exception ex) when (IsTransientStartupError(ex))
            {
                // The deadline is checked only after a failure. With a 90-second limit and
                // 2-second delays, this allows roughly 45 attempts.
                if (sw.Elapsed >= maxWait)
                {
                    return $"Veritabanı {maxWait.TotalSeconds:n0} sn içinde hazır olmadı " +
                           $"({attempt} deneme): {ex.Message}";
                }

                _logger.LogWarning(
                    "Veritabanı henüz hazır değil (geçici başlangıç hatası, {Attempt}. deneme, {Elapsed:n0}/{Max:n0} sn): {Error} — {Delay:n0} sn sonra tekrar denenecek.",
                    attempt, sw.Elapsed.TotalSeconds, maxWait.TotalSeconds, ex.Message, RetryDelay.TotalSeconds);
                try
                {
                    await Task.Delay(RetryDelay, ct);
                }
                catch (TaskCanceledException)
                {
                    return "Veritabanı beklenirken iptal edildi.";
                }
            }
        }
    }

    private static bool IsTransientStartupError(Exception ex)
    {
        return DatabaseConnectivityErrors.IsTransient(ex);
    }

    /// <summary>
    /// Yeniden numaralandırılmış migration'ların eski sürüm satırlarını yeni adlarına taşır.
    /// </summary>
    private async Task ReconcileRenamedVersionsAsync(CancellationToken ct)
    {
        // All renames run in one transaction and commit together. A DbException, such as a missing
        // table on a new database, skips reconciliation, and the uncommitted transaction is
        // discarded on dispose.
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();

            // Eski satır varsa ve yeni satır yoksa sürüm adı güncellenir; `NOT EXISTS` zaten güncel DB'de no-op yapar.
            List<string> renamed = new();
            foreach ((string oldVersion, string newVersion) in RenamedVersions)
            {
                // The NOT EXISTS guard leaves both rows alone when the new version is already
                // recorded, so it never writes a duplicate. Versions match on the full name, so
                // "0343_qr_customer_page" and "0343_kiosk_core" are separate entries.
                int affected = await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE schema_migrations SET version = @newVersion
 WHERE version = @oldVersion
   AND NOT EXISTS (SELECT 1 FROM schema_migrations WHERE version = @newVersion)",
                    new { oldVersion, newVersion }, transaction: tx, cancellationToken: ct));
                if (affected > 0)
                {
                    renamed.Add(oldVersion + "→" + newVersion);
                }
            }
            tx.Commit();
            if (renamed.Count > 0)
            {
                _logger.LogInformation(
                    "LC_MIGRATION_RENAME_RECONCILED: {Count} sürüm yeniden adlandırıldı ({Pairs}) — aynı DDL'in ikinci kez uygulanması önlendi.",
                    renamed.Count, string.Join(", ", renamed));
            }
        }
        catch (DbException ex)
        {
            // schema_migrations henüz yok ya da erişilemedi — reconcile atlanır.
            _logger.LogDebug(ex, "LC_MIGRATION_RENAME_RECONCILE: atlandı (schema_migrations yok/erişilemedi).");
        }
    }

    /// <summary>
    /// Tablo yok hatası: Postgres <c>42P01</c> (undefined_table) ya da SQLite "no such table".
    /// </summary>
    internal static bool IsMissingTable(DbException ex)
    {
        // Example: a Postgres error with SqlState 42P01, or a SqliteException whose message
        // contains "no such table", counts as a missing table.
        return ex is PostgresException { SqlState: "42P01" }
               || (ex is SqliteException && ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns an empty set when schema_migrations does not exist yet. Any other database error
    /// propagates to the caller.
    /// </summary>
    private async Task<HashSet<string>?> TryGetAppliedVersionsAsync(CancellationToken ct)
    {
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            IEnumerable<string> versions = await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT version FROM schema_migrations", cancellationToken: ct));
            return versions.ToHashSet(StringComparer.Ordinal);
        }
        catch (DbException ex) when (IsMissingTable(ex))
        {
            // schema_migrations yok: henüz hiçbir sürüm uygulanmamış.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// This is the total time to poll for the advisory lock before giving up and checking whether
    /// another instance has finished.
    /// </summary>
    private static readonly TimeSpan MigrationLockWait = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Holds the delays before the 2nd, 3rd and 4th try of a file that hit lock_timeout. Its length
    /// sets the number of retries.
    /// </summary>
    private static readonly TimeSpan[] PgLockRetryBackoff =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// This limit is shared by both readiness waits. A PostgreSQL run can therefore wait up to this
    /// long twice, once before the lock and once inside ApplyCoreAsync.
    /// </summary>
    private static readonly TimeSpan DatabaseReadyTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// This is the pause between attempts for both the readiness probe and the advisory-lock poll.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Every instance must use the same string so that hashtext gives them the same lock.
    /// </summary>
    internal const string MigrationLockKey = "drabeno_localcore_migration";

    /// <summary>
    /// This value is placed straight into the SET statement and also shown in the lock-wait log
    /// message.
    /// </summary>
    internal const string PgLockTimeout = "5s";

    internal const string PgStatementTimeout = "120s";

    private static readonly Regex OwnTransactionOrPragma = new(
        @"^\s*(BEGIN(\s+(DEFERRED|IMMEDIATE|EXCLUSIVE))?(\s+TRANSACTION)?\s*;|PRAGMA\b)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Maps each old version name to its renumbered name. ReconcileRenamedVersionsAsync applies the
    /// pairs in this order inside one transaction.
    /// </summary>
    private static readonly (string OldVersion, string NewVersion)[] RenamedVersions =
    {
        ("0178_outbox_v2", "0301_outbox_v2"),
        ("0179_cloud_sync_secret_protected", "0302_cloud_sync_secret_protected"),
        ("0180_product_price_history", "0303_product_price_history"),
        ("0181_processed_commands", "0304_processed_commands"),
        ("0182_stock_movement_source_event_text", "0305_stock_movement_source_event_text"),
        ("0183_recipe_versions", "0306_recipe_versions"),
        ("0184_restaurant_reason_row_version", "0307_restaurant_reason_row_version"),
        ("0185_device_secret_rotation", "0308_device_secret_rotation"),

        // 0338–0342 → 0343–0347
        ("0338_qr_customer_page", "0343_qr_customer_page"),
        ("0339_qr_backoffice", "0344_qr_backoffice"),
        ("0340_qr_self_order_idempotency", "0345_qr_self_order_idempotency"),
        ("0341_qr_security", "0346_qr_security"),
        ("0342_qr_operations", "0347_qr_operations"),

        ("0327_loyalty_platform_orders", "0358_loyalty_platform_orders"),
        ("0343_kiosk_core", "0365_kiosk_core"),
        ("0344_product_availability", "0366_product_availability"),
        ("0345_product_bundles", "0367_product_bundles"),
        ("0346_kiosk_upsell_rules", "0368_kiosk_upsell_rules"),
        ("0347_kiosk_admin", "0369_kiosk_admin"),

        // 0485–0487 → 0490–0492
        ("0485_restaurant_charge_flags", "0490_restaurant_charge_flags"),
        ("0486_cancel_reason_and_business_day", "0491_cancel_reason_and_business_day"),
        ("0487_payment_method_visibility_alignment", "0492_payment_method_visibility_alignment"),

        ("0505_qr_config_scope", "0507_qr_config_scope"),
        ("0506_qr_line_session", "0509_qr_line_session"),
        ("0504_online_auto_status", "0508_online_auto_status"),
        ("0509_online_order_data", "0510_online_order_data"),
    };
}
