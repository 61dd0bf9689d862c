/*
 * Takes a logical PostgreSQL backup by running pg_dump in custom format, after checking that the
 * target drive has room for it. The short CreateBackupAsync overload writes into the app's backup
 * directory with the pre-migration prefix and then prunes down to the ten newest dumps; the other
 * overload writes wherever the caller says and prunes nothing. pg_dump is looked up in three
 * places: an explicit override, then a copy bundled under the app root, then PATH. If it isn't
 * found, the backup is skipped with a warning and null is returned instead of an error. Host,
 * port, user and database become command-line arguments, the password travels only in PGPASSWORD,
 * and pg_dump's stderr goes through RedactSecrets before it is put into an exception.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure
{
    /// <summary>
    /// PostgreSQL yedekleme: `pg_dump --format=custom` ile tek mantiksal yedek alir.
    /// Npgsql baglanti dizesindeki host/port/kullanici/veritabani pg_dump argumanlarina cevrilir;
    /// parola ise komut satirina degil PGPASSWORD ortam degiskenine konur.
    /// </summary>
    public sealed class PostgresBackupService : IBackupService
    {
        // Minimum disk: veritabanı boyutunun 2 katı serbest alan gerektirir.
        private const long MinimumFreeSpaceMultiplier = 2;
        /// <summary>
        /// Must stay in line with the "drabeno-pg-pre-*.dump" pattern used by EnforceRetention.
        /// Otherwise old backups are never pruned.
        /// </summary>
        private const string PreMigrationPrefix = "drabeno-pg-pre-";

        /// <summary>
        /// Parsed again on each backup; it feeds both the pg_dump arguments and the database-size
        /// query.
        /// </summary>
        private readonly string _connectionString;
        private readonly IAppDataPaths _paths;
        private readonly ILogger<PostgresBackupService> _logger;
        /// <summary>
        /// Honoured only when it is non-empty and names an existing file; otherwise
        /// ResolvePgDumpPath falls back to the bundled copy and then PATH.
        /// </summary>
        private readonly string? _pgDumpPathOverride;

        public PostgresBackupService(string connectionString, IAppDataPaths paths, ILogger<PostgresBackupService> logger, string? pgDumpPathOverride = null)
        {
            _connectionString = connectionString;
            _paths = paths;
            _logger = logger;
            _pgDumpPathOverride = pgDumpPathOverride;
        }

        public async Task<string?> CreateBackupAsync(string label, CancellationToken ct)
        {
            // Retention runs only after a dump was written. A skipped backup returns null, and a
            // failed one throws before this point, so in neither case are older dumps deleted.
            var backupPath = await CreateBackupCoreAsync(label, _paths.BackupDirectory, PreMigrationPrefix, ct);
            if (backupPath != null) EnforceRetention(maxBackupsToKeep: 10);
            return backupPath;
        }

        /// <summary>
        /// Verilen klasore, verilen on-ekle yedek alir; tutma politikasi uygulanmaz.
        /// </summary>
        public Task<string?> CreateBackupAsync(string label, string targetDirectory, string filePrefix, CancellationToken ct)
            => CreateBackupCoreAsync(label, targetDirectory, filePrefix, ct);

        private async Task<string?> CreateBackupCoreAsync(string label, string targetDirectory, string filePrefix, CancellationToken ct)
        {
            var pgDump = ResolvePgDumpPath();
            if (pgDump is null)
            {
                _logger.LogWarning(
                    "pg_dump bulunamadı; migration-öncesi PostgreSQL yedeği ATLANDI " +
                    "(bu makinede yerel PostgreSQL yok olabilir). Migration engellenmiyor.");
                return null;
            }

            // This one parsed builder supplies both the pg_dump arguments and the PGPASSWORD
            // value.
            var csb = new NpgsqlConnectionStringBuilder(_connectionString);

            // Veritabani boyutu okunabildiyse yeterli disk alani olup olmadigini denetle.
            var dbSizeBytes = await TryGetDatabaseSizeBytesAsync(ct);
            // A size of 0 means the query failed or returned nothing, and the disk check is then
            // skipped. Example: a 500 MB database requires 1000 MB free; with 800 MB available the
            // method throws before any file is created.
            if (dbSizeBytes > 0)
            {
                // If the drive cannot be read this returns long.MaxValue, so the comparison below
                // always passes.
                var available = GetAvailableDiskSpaceBytes(targetDirectory);
                var required = dbSizeBytes * MinimumFreeSpaceMultiplier;
                if (available < required)
                    throw new InvalidOperationException(
                        $"Yedekleme için yetersiz disk alanı (gerekli ~{required / 1048576} MB, " +
                        $"mevcut ~{available / 1048576} MB). Veri kaybı riski alınmadığı için yedekleme durduruldu.");
            }

            Directory.CreateDirectory(targetDirectory);
            // SanitizeLabel keeps only letters, digits, '-' and '_', so the label "v 1.2" becomes
            // "v12" in the file name, followed by a UTC yyyyMMdd-HHmmss stamp.
            var destination = Path.Combine(
                targetDirectory,
                $"{filePrefix}{SanitizeLabel(label)}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.dump");

            var psi = new ProcessStartInfo
            {
                FileName = pgDump,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so a destination path with spaces
            // needs no quoting.
            foreach (var arg in BuildPgDumpArguments(destination, csb)) psi.ArgumentList.Add(arg);
            if (!string.IsNullOrEmpty(csb.Password))
                psi.Environment["PGPASSWORD"] = csb.Password;

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // stderr is kept for the error message. stdout is read and discarded, because the dump
            // itself goes to the --file target.
            var stderr = await proc.StandardError.ReadToEndAsync(ct);
            _ = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            // A non-zero exit deletes any partial file, so a broken dump is not left behind where
            // retention would count it as a backup.
            if (proc.ExitCode != 0)
            {
                TryDelete(destination);
                throw new InvalidOperationException(
                    $"pg_dump başarısız (exit={proc.ExitCode}): {RedactSecrets(stderr)}");
            }

            _logger.LogInformation("PostgreSQL yedeği alındı: {Path}", destination);
            return destination;
        }

        /// <summary>
        /// pg_dump argumanlari; pg_dump'i calistirmadan test edilebilsin diye ayri.</summary>
        public static IReadOnlyList<string> BuildPgDumpArguments(string destination, NpgsqlConnectionStringBuilder csb)
        {
            // --no-password makes pg_dump fail instead of prompting when no password is available;
            // no console window is attached to answer a prompt.
            var args = new List<string> { "--format=custom", "--no-password", $"--file={destination}" };
            if (!string.IsNullOrEmpty(csb.Host)) args.Add($"--host={csb.Host}");
            // A port of 0 is treated as unset, and pg_dump then uses its own default.
            if (csb.Port != 0) args.Add($"--port={csb.Port}");
            if (!string.IsNullOrEmpty(csb.Username)) args.Add($"--username={csb.Username}");
            if (!string.IsNullOrEmpty(csb.Database)) args.Add($"--dbname={csb.Database}");
            return args;
        }

        public string? ResolvePgDumpPath()
        {
            if (_pgDumpPathOverride is { Length: > 0 } && File.Exists(_pgDumpPathOverride))
                return _pgDumpPathOverride;

            var exeName = OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump";

            // Once uygulama klasorundeki PostgreSQL, sonra PATH.
            var bundled = Path.Combine(_paths.RootDirectory, "Postgres", "pgsql", "bin", exeName);
            if (File.Exists(bundled)) return bundled;

            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // Entries are trimmed before use. An entry that throws while being combined or
                // checked is skipped, and the search moves on to the next directory.
                foreach (var dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        var candidate = Path.Combine(dir.Trim(), exeName);
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch
                    {
                        // Gecersiz PATH girdisi — yok say.
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// pg_database_size; okunamazsa 0 doner.
        /// </summary>
        private async Task<long> TryGetDatabaseSizeBytesAsync(CancellationToken ct)
        {
            try
            {
                // The short connect (8 s) and command (15 s) timeouts make an unreachable server
                // give up quickly. Any failure returns 0, which turns off the disk-space check.
                var builder = new NpgsqlConnectionStringBuilder(_connectionString) { Timeout = 8, CommandTimeout = 15 };
                await using var conn = new NpgsqlConnection(builder.ConnectionString);
                await conn.OpenAsync(ct);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT pg_database_size(current_database())";
                var result = await cmd.ExecuteScalarAsync(ct);
                return result is null ? 0 : Convert.ToInt64(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Migration-oncesi yedekler: en yenileri tut, digerlerini sil.
        /// </summary>
        public void EnforceRetention(int maxBackupsToKeep)
            => EnforceRetention(_paths.BackupDirectory, "drabeno-pg-pre-*.dump", maxBackupsToKeep);

        /// <summary>Verilen klasor ve dosya kalibi icin en yeni <paramref name="maxBackupsToKeep"/> dosyayi tutar.</summary>
        public void EnforceRetention(string directory, string fileGlobPattern, int maxBackupsToKeep)
        {
            if (!Directory.Exists(directory)) return;

            // Files are sorted newest first by creation time, so Skip passes over the ones to
            // keep. Example: 12 matching files with a limit of 10 deletes the two oldest; a limit
            // of 0 deletes every match.
            var files = new DirectoryInfo(directory)
                .GetFiles(fileGlobPattern)
                .OrderByDescending(f => f.CreationTimeUtc)
                .ToList();

            foreach (var file in files.Skip(maxBackupsToKeep))
            {
                // Only IOException is caught and logged, so one locked file does not stop the loop
                // from deleting the rest.
                try
                {
                    file.Delete();
                    _logger.LogInformation("Eski PostgreSQL yedeği temizlendi: {Path}", file.FullName);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Eski yedek silinemedi (kilitli olabilir): {Path}", file.FullName);
                }
            }
        }

        /// <summary>Yedek klasorunun bulundugu surucudeki bos alan.</summary>
        public long GetAvailableDiskSpaceBytes() => GetAvailableDiskSpaceBytes(_paths.BackupDirectory);

        public long GetAvailableDiskSpaceBytes(string directory)
        {
            try
            {
                // The root is taken from the full path, so a relative directory resolves against
                // the current directory first; "C:\Data\Backups" gives "C:\". If there is no root,
                // the space is treated as unlimited.
                var root = Path.GetPathRoot(Path.GetFullPath(directory));
                if (string.IsNullOrEmpty(root))
                    return long.MaxValue;
                var drive = new DriveInfo(root);
                return drive.AvailableFreeSpace;
            }
            catch
            {
                // Diski okuyamazsak engellemeyelim; pg_dump'in kendi hatası zaten anlamlı olur.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Creates the directory, then writes and deletes a uniquely named probe file. Any failure
        /// is rethrown as InvalidOperationException carrying the directory, the original message
        /// and the original exception as the inner exception.
        /// </summary>
        public void ValidateDirectoryWritable(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var probe = Path.Combine(directory, $".drabeno-yazma-testi-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Klasöre yazılamıyor: {directory} ({ex.Message})",
                    ex);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // En iyi gayretle.
            }
        }

        /// <summary>
        /// Npgsql/pg_dump hata mesajlarindaki parolalari maskeler.
        /// </summary>
        public static string RedactSecrets(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            // Masks any value after "password=", case-insensitively, up to ';' or whitespace.
            // Example: "Password=abc;Host=x" becomes "Password=***;Host=x". The next pattern masks
            // a PGPASSWORD= value up to whitespace.
            message = Regex.Replace(message, "(?i)(password\\s*=\\s*)([^;\\s]+)", "$1***");
            message = Regex.Replace(message, "(?i)(PGPASSWORD\\s*=\\s*)(\\S+)", "$1***");
            return message;
        }

        private static string SanitizeLabel(string label)
        {
            // A label made only of disallowed characters, or an empty label, falls back to
            // "backup".
            var cleaned = new string(label.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
            return cleaned.Length == 0 ? "backup" : cleaned;
        }
    }
}
