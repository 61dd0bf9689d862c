/*
 * Keeps, for each component name, a state.json under the root that records the current, previous
 * and highest versions, the signed directive records, bad versions, launch failure counts and the
 * download retry schedule. Every state change takes one lock, reads the file, changes it and
 * writes it back through a temp file, so read-modify-write calls on one instance do not
 * interleave. Activate stores a signed record and prunes other version folders.
 * OpenVerifiedForLaunch checks a file against that record before returning the open stream:
 * signature, .complete marker, size, SHA-256 and, on Windows, the owners. RecordLaunchFailure and
 * Invalidate fall back to the previous version only while its record still verifies, and MarkInUse
 * keeps a running version from being deleted.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Components;

/// <summary>Bileşen deposu: {kök}/{name}/{version}/ + {kök}/{name}/state.json.
/// Her açılıştan önce dosya boyutu, sha256 ve <see cref="ComponentSignature"/>
/// üzerinden imza tekrar denetlenir.</summary>
public sealed partial class ComponentStore
{
    /// <summary>
    /// The third consecutive failure of the current version marks it bad in RecordLaunchFailure.
    /// Failures one and two only raise the counter.
    /// </summary>
    public const int MaxLaunchFailures = 3;

    private readonly string _root;
    private readonly bool _harden;

    /// <summary>Kök: veri dizini altındaki components klasörü; Windows'ta
    /// sertleştirilir.</summary>
    public ComponentStore(IAppDataPaths paths)
        : this(Path.Combine(paths.DataDirectory, "components"),
               OperatingSystem.IsWindows())
    {
    }

    /// <summary>
    /// The root is used as given. Because harden defaults to false, EnsureRoot then only creates
    /// the directory.
    /// </summary>
    internal ComponentStore(string root, bool harden = false)
    {
        _root = root;
        _harden = harden;
    }

    /// <summary>
    /// When this is null, ComponentSignature.Verify uses its built-in key table. RecordValid passes
    /// it into every signature check.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? TrustedKeys { get; set; }

    /// <summary>
    /// Serialized to state.json. Records maps a version string to its signed directive, Bad lists
    /// versions abandoned after repeated launch failures, and the Pending fields hold the retry
    /// schedule for one download target.
    /// </summary>
    public sealed class State
    {
        public string? Current { get; set; }
        public string? Previous { get; set; }
        public string? Highest { get; set; }
        public int Failures { get; set; }
        public string? LastError { get; set; }
        public List<string> Bad { get; set; } = [];
        public Dictionary<string, ComponentDirective> Records { get; set; } = new(StringComparer.Ordinal);
        public string? PendingVersion { get; set; }
        public int PendingAttempts { get; set; }
        public DateTimeOffset? PendingNextAt { get; set; }
    }

    /// <summary>
    /// The version must be exactly three numeric parts, such as "1.2.3". \z rejects a trailing
    /// newline, and because only digits and dots are allowed, a version used as a folder name
    /// cannot contain separators or "..".
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z")]
    private static partial Regex VersionPattern();

    public static bool IsValidVersion(string? v) => v != null && VersionPattern().IsMatch(v);

    public string VersionDirectory(string name, string version) => Path.Combine(_root, name, version);

    /// <summary>
    /// Returns null on success or when hardening is off. Otherwise it returns an error message
    /// instead of throwing.
    /// </summary>
    public string? EnsureRoot()
    {
        Directory.CreateDirectory(_root);
        if (!_harden || !OperatingSystem.IsWindows()) return null;
        // Sahip denetimi: kökün sahibi güvenilir değilse sahiplik
        // Administrators'a alınır, ardından DACL sertleştirilir.
        try
        {
            var di = new DirectoryInfo(_root);
            var owner = di.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            if (owner is not System.Security.Principal.SecurityIdentifier sid || !IsTrustedSid(sid))
            {
                // The new descriptor sets only the owner. Access rules are hardened afterwards by
                // ConfigDirectoryAcl.Harden.
                var ds = new System.Security.AccessControl.DirectorySecurity();
                ds.SetOwner(new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null));
                di.SetAccessControl(ds);
            }
        }
        catch (System.SystemException ex) { return ex.Message; }
        // Runs whether or not ownership had to be changed.
        var acl = ConfigDirectoryAcl.Harden(_root);
        return acl.Error;
    }

    /// <summary>
    /// Guards state.json access and _inUse within this instance. Each state-changing method holds
    /// it for its whole read-modify-write.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Bileşen adına göre şu an çalışan sürüm; temizlikte silinmez.</summary>
    private readonly Dictionary<string, string> _inUse = new(StringComparer.Ordinal);

    public State Read(string name)
    {
        lock (_gate) return ReadUnlocked(name);
    }

    /// <summary>
    /// The caller must hold _gate. A missing file or JSON null yields a default State, so a
    /// component that was never installed reads as having no current version and zero counters.
    /// </summary>
    private State ReadUnlocked(string name)
    {
        var path = Path.Combine(_root, name, "state.json");
        try
        {
            return !File.Exists(path)
                ? new State()
                : JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) ?? new State();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Malformed/truncated/locked state must not wedge Activate,
            // Invalidate or startup: start clean.
            return new State();
        }
    }

    /// <summary>
    /// The caller must hold _gate. Writing to a .tmp file first and then moving it over state.json
    /// means a failed write leaves the earlier state.json in place.
    /// </summary>
    private void WriteUnlocked(string name, State s)
    {
        var dir = Path.Combine(_root, name);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "state.json");
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>
    /// A version counts as installed only if its record exists, the record's name and version match
    /// the arguments, the signature verifies and the version folder holds a .complete marker.
    /// record is set once the signature passes even when the marker is missing, but the false
    /// result tells callers not to use it.
    /// </summary>
    private bool RecordValid(State s, string name, string version, out ComponentDirective? record)
    {
        record = null;
        if (!s.Records.TryGetValue(version, out var r) || r == null) return false;
        if (r.Name != name || r.Version != version
                || !ComponentSignature.Verify(r, TrustedKeys)) return false;
        record = r;
        return File.Exists(Path.Combine(VersionDirectory(name, version), ".complete"));
    }

    /// <summary>Güncel sürümün imzalı kaydı geçerliyse o sürüm klasöründeki
    /// dosyanın yolu, değilse null.</summary>
    public string? CurrentFile(string name, string fileName)
    {
        var s = Read(name);
        // Current is checked against the version pattern before it becomes a path segment.
        if (!IsValidVersion(s.Current) || !RecordValid(s, name, s.Current!, out _)) return null;
        var dir = Path.Combine(VersionDirectory(name, s.Current!), fileName);
        return File.Exists(dir) ? dir : null;
    }

    /// <summary>Dosya {kök}/{name}/ altındaysa ilk alt klasörün adı (geçerli
    /// bir sürümse), değilse null.</summary>
    public string? VersionOfFile(string name, string filePath)
    {
        if (filePath == null) return null;
        var full = Path.GetFullPath(filePath);
        // The trailing separator stops a sibling folder such as {root}/{name}x from matching the
        // prefix. The comparison ignores case.
        var dir = Path.GetFullPath(Path.Combine(_root, name)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return null;
        // Takes the first segment after the prefix. For {root}/app/1.2.3/bin/x.exe this is
        // "1.2.3"; for a file lying directly in {root}/app it is the file name, which fails the
        // pattern.
        var v = full[dir.Length..].Split(Path.DirectorySeparatorChar)[0]!;
        return IsValidVersion(v) ? v : null;
    }

    /// <summary>Dosyayı AÇIP denetler, denetlenen NESNEYİ verir: açtıktan
    /// sonra değiştirilen dosya denetimsiz kabul edilmez (TOCTOU kapalı).</summary>
    public System.IO.FileStream OpenVerifiedForLaunch(string name, string filePath)
    {
        var v = VersionOfFile(name, filePath)
            ?? throw new ComponentIntegrityException("bileşen klasörü dışında dosya");
        var st = Read(name);
        if (!RecordValid(st, name, v, out var r))
            throw new ComponentIntegrityException(v + ": imzalı kayıt yok ya da geçersiz");
        // Other processes may read but not write while this stream is open, so the bytes hashed
        // below are the bytes the caller reads from the same stream.
        var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read);   // okurken KİLİTLİ
        try
        {
            // Checking the size first avoids hashing a file that cannot match.
            if (fs.Length != r!.SizeBytes)
                throw new ComponentIntegrityException(v + ": boyut uyuşmuyor");
            // The hash is lowercase hex, so the signed Sha256 must also be lowercase hex for the
            // ordinal comparison to pass.
            var h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
            if (!string.Equals(h, r.Sha256, StringComparison.Ordinal))
                throw new ComponentIntegrityException(v + ": sha256 uyuşmuyor");
            if (OperatingSystem.IsWindows() && !TrustedOwner(filePath, VersionDirectory(name, v)))
                throw new ComponentIntegrityException(v + ": dosya/klasör sahibi güvenilir değil");
            // Hashing left the stream at its end. Rewinding lets the caller read from the start.
            fs.Position = 0;
            return fs;
        }
        catch
        {
            // Every failure, integrity exceptions included, closes the handle before rethrowing so
            // the file is not left open.
            fs.Dispose();
            throw;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsTrustedSid(System.Security.Principal.SecurityIdentifier sid)
    {
        // The trusted owners are LocalSystem, Administrators, TrustedInstaller and the account
        // running this process. GetCurrent().User can be null, and the null check skips that
        // entry.
        var trusted = new System.Security.Principal.SecurityIdentifier?[]
        {
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            new System.Security.Principal.SecurityIdentifier(
                "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),   // TrustedInstaller
            System.Security.Principal.WindowsIdentity.GetCurrent().User,
        };
        return trusted.Any(t => t != null && sid.Equals(t));
    }

    internal static bool IsTrustedOwner(System.Security.Principal.IdentityReference owner)
        => owner is System.Security.Principal.SecurityIdentifier sid && IsTrustedSid(sid);

    internal static System.Security.Principal.IdentityReference DirectoryOwner(string d)
        => new DirectoryInfo(d).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))!;

    /// <summary>kök → bileşen adı → sürüm → dosya, tüm zincirin sahibi
    /// güvenilir olmalı.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool TrustedOwner(string file, string directory)
    {
        // The launch is refused unless the owners of the file, the version folder, the name folder
        // and the root are all trusted.
        var fileOwner = new FileInfo(file)
            .GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))!;
        var nameDirectory = System.IO.Path.GetDirectoryName(directory)!;
        return IsTrustedOwner(fileOwner) && IsTrustedOwner(DirectoryOwner(directory))
                && IsTrustedOwner(DirectoryOwner(nameDirectory)) && IsTrustedOwner(DirectoryOwner(_root));
    }

    public void Activate(string name, ComponentDirective record)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            var version = record.Version;
            // Previous changes only when the version really changes. Re-activating the current
            // version keeps the existing fallback.
            if (s.Current != version) s.Previous = s.Current;
            s.Current = version;
            s.Records[version] = record;
            // Highest only grows. Activating 1.2.0 after 1.10.0 leaves Highest at 1.10.0, because
            // CompareVersions compares the parts as numbers.
            if (CompareVersions(version, s.Highest) > 0) s.Highest = version;
            s.Failures = 0;
            s.LastError = null;
            if (s.PendingVersion == version)
            {
                s.PendingVersion = null;
                s.PendingAttempts = 0;
                s.PendingNextAt = null;
            }
            // Cleanup runs after Current and Previous are updated, so the new version and the
            // fallback both survive the pruning.
            Cleanup(name, s);
            WriteUnlocked(name, s);
        }
    }

    /// <summary>Bütünlük hatası: sürümün kaydı silinir; güncel sürümse geçerli
    /// önceki sürüme düşülür, yoksa güncel sürüm kalmaz. Kullanımda değilse
    /// sürüm klasörü silinir.</summary>
    public void Invalidate(string name, string version)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            s.Records.Remove(version);
            if (s.Current == version)
            {
                // Falls back only if the previous record still verifies and is complete. Previous
                // is cleared either way, so the same fallback is not used twice.
                s.Current = s.Previous != null && RecordValid(s, name, s.Previous, out _) ? s.Previous : null;
                s.Previous = null;
            }
            s.LastError = "INTEGRITY:" + version;
            // The folder is kept if any name is currently using this version string. The check
            // looks at the value across all names, not just this one.
            if (!_inUse.ContainsValue(version))
                try { Directory.Delete(VersionDirectory(name, version), recursive: true); }
                catch (IOException) { /* sonraki temizlikte silinir */ }
                catch (UnauthorizedAccessException) { }
            WriteUnlocked(name, s);
        }
    }

    public void MarkInUse(string name, string? version)
    {
        lock (_gate)
        {
            // null clears the entry. Each name holds at most one in-use version, which Cleanup and
            // Invalidate consult.
            if (version == null) _inUse.Remove(name); else _inUse[name] = version;
        }
    }

    public void SetError(string name, string error)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            s.LastError = error;
            WriteUnlocked(name, s);
        }
    }

    public void RecordHealthy(string name, string version)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            // Skips the write when the version is no longer current or the counter is already
            // zero.
            if (s.Current != version || s.Failures == 0) return;
            s.Failures = 0;
            WriteUnlocked(name, s);
        }
    }

    /// <returns>true = sürüm kötü sayıldı ve geçerli önceki sürüme düşüldü.
    /// Güncel sürüm değiştiyse dokunmadan false.</returns>
    public bool RecordLaunchFailure(string name, string version)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            if (s.Current != version) return false;
            // With MaxLaunchFailures at 3, the first two failures save Failures as 1 and 2 and
            // return false. The third marks the version bad and falls back.
            if (++s.Failures < MaxLaunchFailures)
            {
                WriteUnlocked(name, s);
                return false;
            }
            if (!s.Bad.Contains(version)) s.Bad.Add(version);
            var prev = s.Previous;
            // Previous is used only if it is not itself bad and its record verifies. Otherwise
            // Current becomes null.
            s.Current = prev != null && !s.Bad.Contains(prev)
                && RecordValid(s, name, prev, out _) ? prev : null;
            s.Previous = null;
            s.Failures = 0;
            s.LastError = "LAUNCH_FAILED:" + version;
            WriteUnlocked(name, s);
            return true;
        }
    }

    public bool IsBad(string name, string version) => Read(name).Bad.Contains(version);

    /// <summary>Geri dönüş, görülen en yüksek sürüme göre değerlendirilir.</summary>
    public bool IsDowngrade(string name, string version) => CompareVersions(version, Read(name).Highest) < 0;

    public ComponentDirective? InstalledRecord(string name, string version)
        => RecordValid(Read(name), name, version, out var r) ? r : null;

    public bool CanAttemptDownload(string name, string version, DateTimeOffset now, TimeSpan firstDelay)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            // A new target version resets the schedule to now plus firstDelay. The first call for
            // a version therefore returns true only when firstDelay is zero or negative.
            if (s.PendingVersion != version)
            {
                s.PendingVersion = version;
                s.PendingAttempts = 0;
                s.PendingNextAt = now + firstDelay;
                WriteUnlocked(name, s);
            }

            return s.PendingNextAt == null || now >= s.PendingNextAt.Value;
        }
    }

    public void RecordDownloadFailure(string name, string version, DateTimeOffset now, string error)
    {
        lock (_gate)
        {
            var s = ReadUnlocked(name);
            if (s.PendingVersion != version)
            {
                s.PendingVersion = version;
                s.PendingAttempts = 0;
            }
            s.PendingAttempts++;
            // The wait doubles from 30 minutes and is capped at 1440 minutes. Attempts 1 to 6 wait
            // 30, 60, 120, 240, 480 and 960 minutes; attempt 7 would be 1920 and is clamped to
            // 1440.
            var minutes = Math.Min(1_440, 30 * Math.Pow(2, Math.Min(10, s.PendingAttempts - 1)));
            s.PendingNextAt = now + TimeSpan.FromMinutes(minutes);
            s.LastError = $"{error}:{version}";
            WriteUnlocked(name, s);
        }
    }

    /// <summary>Geçersiz sürüm her geçerli sürümden küçük sayılır.</summary>
    internal static int CompareVersions(string? a, string? b)
    {
        // Two invalid or null versions compare as equal. Valid versions are parsed, so 1.10.0 is
        // greater than 1.9.0.
        if (!IsValidVersion(a)) return IsValidVersion(b) ? -1 : 0;
        if (!IsValidVersion(b)) return 1;
        return Version.Parse(a!).CompareTo(Version.Parse(b!));
    }

    /// <summary>
    /// The caller must hold _gate. Records and folders are kept for Current, Previous and this
    /// name's in-use version; every other version folder under {root}/{name}, bad ones included, is
    /// deleted when possible.
    /// </summary>
    private void Cleanup(string name, State s)
    {
        var keep = new HashSet<string>(StringComparer.Ordinal);
        var cur = s.Current; if (cur != null) keep.Add(cur);
        var prev = s.Previous; if (prev != null) keep.Add(prev);
        if (_inUse.TryGetValue(name, out var inUse)) keep.Add(inUse);
        // ToList takes a snapshot of the keys so that removing entries does not change the
        // dictionary while it is being enumerated.
        foreach (var v in s.Records.Keys.Where(v => !keep.Contains(v)).ToList()) s.Records.Remove(v);
        var nameDir = Path.Combine(_root, name);
        if (!Directory.Exists(nameDir)) return;
        foreach (var dir in Directory.GetDirectories(nameDir))
        {
            if (keep.Contains(Path.GetFileName(dir))) continue;
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { /* açık kalmış — sonraki denemede silinir */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. state.json is written
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
