using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Windows SYSTEM hesabinin yerel PostgreSQL'e parolasiz (SSPI) baglanmasi icin pg_hba/pg_ident ayarlari.
/// pg_hba.conf'a ilk kuraldan once bir "host ... sspi map=..." satiri, pg_ident.conf'a da
/// SYSTEM hesabini provizyoner ve bootstrap rollerine eslestiren satirlar eklenir.
/// </summary>
public static class PgSspiConfig
{
    /// <summary>pg_ident.conf'taki eslestirme adi.</summary>
    public const string MapName = "drabeno_system";

    /// <summary>SYSTEM hesabinin SSPI ile baglandigi uygulama rolu.</summary>
    public const string ProvisionerRole = "drabeno_provisioner";

    /// <summary>Yalniz kurulum suresince gecici kuralla erisilen rol olusturma hesabi.</summary>
    public const string BootstrapRole = "postgres";

    /// <summary>
    /// Marker line that sits directly above HbaRule. EnsureHbaRule treats the file as already set
    /// up only when this marker is immediately followed by the rule.
    /// </summary>
    public const string HbaMarker = "# --- Drabeno LocalCore: SYSTEM -> drabeno_provisioner (yalniz bu makine, SSPI) ---";
    /// <summary>Yalniz 127.0.0.1 uzerinden, SSPI ile ve <see cref="MapName"/> eslestirmesiyle gecerli "host" satiri.</summary>
    public const string HbaRule = "host    all    drabeno_provisioner    127.0.0.1/32    sspi map=drabeno_system";

    /// <summary>
    /// The temporary bootstrap pair uses the same map as the permanent rule. EnsureHbaRule strips
    /// it too, so applying the permanent rule also removes any leftover bootstrap lines.
    /// </summary>
    public const string BootstrapHbaMarker = "# --- Drabeno LocalCore: GECICI rol olusturma satiri (kendiliginden silinir) ---";
    public const string BootstrapHbaRule = "host    all    postgres    127.0.0.1/32    sspi map=drabeno_system";
    public const string IdentMarker = "# --- Drabeno LocalCore: Windows SYSTEM hesabi -> drabeno_provisioner / postgres ---";
    /// <summary>Iki satir: ayni SYSTEM hesabini provizyoner ve bootstrap rollerine eslestirir.</summary>
    public static string[] IdentLines(string systemPrincipal) => new[]
    {
        $"{MapName}    \"{systemPrincipal}\"    {ProvisionerRole}",
        $"{MapName}    \"{systemPrincipal}\"    {BootstrapRole}",
    };

    /// <summary>Idempotent: kural zaten ilk kuraldan once tek basina duruyorsa ve bootstrap satiri yoksa
    /// <paramref name="lines"/>'in degismemis kopyasi doner; aksi halde eski satirlar temizlenip
    /// isaret + kural ilk kuralin onune eklenir.</summary>
    public static (List<string> Lines, bool Changed) EnsureHbaRule(IReadOnlyList<string> lines)
    {
        // PostgreSQL uses the first pg_hba line that matches. So a file counts as unchanged only
        // if our rule is the first non-comment line, appears exactly once, and no bootstrap line
        // remains.
        var existing = IndexOfTrimmed(lines, HbaMarker);
        if (existing >= 0 && existing + 1 < lines.Count && lines[existing + 1].Trim() == HbaRule && FirstRuleIndex(lines) == existing + 1)
            if (lines.Count(l => l.Trim() == HbaRule) == 1 && !lines.Any(IsBootstrapLine))
                return (lines.ToList(), false);

        // Removes every copy of the marker and rule, plus bootstrap lines, so duplicates collapse
        // into one pair at the top.
        var cleaned = lines.Where(l => l.Trim() is not HbaMarker and not HbaRule && !IsBootstrapLine(l)).ToList();
        var insertAt = FirstRuleIndex(cleaned);
        // An empty or comment-only file has no rule to go in front of, so the pair is appended at
        // the end.
        if (insertAt < 0) insertAt = cleaned.Count;
        cleaned.InsertRange(insertAt, new[] { HbaMarker, HbaRule });
        return (cleaned, true);
    }

    /// <summary>Kurulum-zamani yardimcisi: gecici bootstrap "host" satirini ilk kuralin onune ekler.</summary>
    public static List<string> WithBootstrapRule(IReadOnlyList<string> lines)
    {
        var cleaned = WithoutBootstrapRule(lines);
        var insertAt = FirstRuleIndex(cleaned);
        if (insertAt < 0) insertAt = cleaned.Count;
        cleaned.InsertRange(insertAt, new[] { BootstrapHbaMarker, BootstrapHbaRule });
        return cleaned;
    }

    public static List<string> WithoutBootstrapRule(IReadOnlyList<string> lines) => lines.Where(l => !IsBootstrapLine(l)).ToList();

    public static (List<string> Lines, bool Changed) EnsureIdentMap(IReadOnlyList<string> lines, string systemPrincipal)
    {
        var want = IdentLines(systemPrincipal);
        var marker = IndexOfTrimmed(lines, IdentMarker);
        // Bounds guard for reading the block below the marker. With two wanted lines and the
        // marker at index 5, Count must be at least 8.
        if (marker >= 0 && marker + want.Length < lines.Count)
        {
            var block = Enumerable.Range(0, want.Length).Select(i => lines[marker + 1 + i].Trim());
            // Every line under this map name must be one of ours. Any extra entry under the map
            // forces a rewrite.
            if (block.SequenceEqual(want, StringComparer.Ordinal) && lines.Count(IsOurIdentLine) == want.Length)
                return (lines.ToList(), false);
        }

        // Drops all lines of this map, including ones for other principals, then appends a fresh
        // block at the end.
        var cleaned = lines.Where(l => l.Trim() != IdentMarker && !IsOurIdentLine(l)).ToList();
        cleaned.Add(IdentMarker);
        cleaned.AddRange(want);
        return (cleaned, true);
    }

    /// <summary>Yerel SYSTEM hesabinin SSPI'nin sundugu "KULLANICI@ALAN" bicimindeki adi;
    /// SID'den cevrildigi icin yerellestirilmis hesap adlariyla da calisir.</summary>
    [SupportedOSPlatform("windows")]
    public static string LocalSystemPrincipal()
    {
        // Going through the SID gives the real account name even when Windows uses a localized
        // name.
        var raw = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
            .Translate(typeof(NTAccount)).Value; // genelde "NT AUTHORITY\SYSTEM"
        var slash = raw.IndexOf('\\');
        // "NT AUTHORITY\SYSTEM" becomes "SYSTEM@NT AUTHORITY". A name with no backslash is
        // returned unchanged.
        return slash >= 0 ? raw[(slash + 1)..] + "@" + raw[..slash] : raw; // -> "SYSTEM@NT AUTHORITY"
    }

    /// <summary>pg_hba.conf ve pg_ident.conf'u gerekiyorsa yeniden yazar; herhangi biri degistiyse true doner.</summary>
    public static bool ApplyToDisk(PgLocalCluster cluster, string systemPrincipal)
    {
        // Both rewrites run before the OR, so pg_ident is fixed even when pg_hba changed.
        var hbaChanged = RewriteIfChanged(cluster.HbaPath, lines => EnsureHbaRule(lines));
        var identChanged = RewriteIfChanged(cluster.IdentPath, lines => EnsureIdentMap(lines, systemPrincipal));
        return hbaChanged || identChanged;
    }

    /// <summary>Gecici bootstrap "host" satirini ekler (<paramref name="add"/>=true) ya da kaldirir (false).</summary>
    public static bool SetBootstrapRule(PgLocalCluster cluster, bool add)
        => RewriteIfChanged(cluster.HbaPath, lines =>
        {
            var next = add ? WithBootstrapRule(lines) : WithoutBootstrapRule(lines);
            // Removing a rule that is not there gives an equal list, so Changed is false and
            // nothing is written.
            return (next, !next.SequenceEqual(lines));
        });

    private static bool RewriteIfChanged(string path, Func<IReadOnlyList<string>, (List<string> Lines, bool Changed)> edit)
    {
        // A missing file is edited as empty. The result creates the file, and no backup is taken.
        var original = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // A single CRLF anywhere makes the whole file be written back with CRLF.
        var crlf = original.Contains("\r\n", StringComparison.Ordinal);
        // Trailing newlines are trimmed before the split so the list has no blank last entry. The
        // file is written back with exactly one trailing newline.
        var lines = original.Length == 0
            ? new List<string>()
            : original.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n').Split('\n').ToList();

        var (next, changed) = edit(lines);
        if (!changed) return false;

        var backup = path + ".drabeno-pre-sspi"; // yalniz ilk degisiklikten once bir kez yedeklenir
        // Only the first change is backed up. Later rewrites never overwrite it, so it keeps the
        // state before any edit.
        if (File.Exists(path) && !File.Exists(backup)) File.Copy(path, backup);

        var ending = crlf ? "\r\n" : "\n";
        var tmp = path + ".drabeno-tmp"; // once gecici dosyaya yaz, sonra yerine tasi
        // Written without a BOM so the first line carries no extra bytes. Writing a temp file and
        // then moving it means a failed write leaves the live config as it was.
        File.WriteAllText(tmp, string.Join(ending, next) + ending, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        return true;
    }

    private static bool IsBootstrapLine(string line)
    {
        var trimmed = line.Trim();
        return trimmed == BootstrapHbaMarker || trimmed == BootstrapHbaRule;
    }

    // Bu eslestirme adiyla baslayan her pg_ident satiri bizimdir.
    private static bool IsOurIdentLine(string line)
    {
        var trimmed = line.Trim();
        // Needs a space or tab after the map name, so a different map whose name merely starts
        // with ours is not claimed.
        return trimmed.StartsWith($"{MapName} ", StringComparison.Ordinal) ||
               trimmed.StartsWith($"{MapName}\t", StringComparison.Ordinal);
    }

    private static int IndexOfTrimmed(IReadOnlyList<string> lines, string value)
    {
        for (var i = 0; i < lines.Count; i++)
            if (lines[i].Trim() == value) return i;
        return -1;
    }

    /// <summary>Bos ya da yorum olmayan ilk satirin indeksi; yoksa -1.</summary>
    private static int FirstRuleIndex(IReadOnlyList<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            // After trimming, lines starting with '#' are comments.
            if (trimmed.Length > 0 && !trimmed.StartsWith('#')) return i;
        }

        return -1;
    }
}
