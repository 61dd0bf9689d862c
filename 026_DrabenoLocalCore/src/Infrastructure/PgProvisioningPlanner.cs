namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Saf karar: bundle'daki bir provizyon betiği, sunucunun ledger'ına göre ne yapılmalı?
/// (Ledger satırı yoksa = hiç uygulanmamış; sha256 aynıysa = dokunma; değiştiyse ve sunucu bu
/// sürümden <em>yeni</em> geçildiyse = <see cref="PgProvisioningScriptDecision.NewerOnServer" />.)
/// </summary>
public static class PgProvisioningPlanner
{
    /// <param name="appVersion">Çalışan bundle'ın SemVer'i — <see cref="PgProvisioningStateRow.AppVersion" /> bundan <em>büyükse</em> güncelleme engellenir.</param>
    public static PgProvisioningScriptDecision Decide(PgProvisioningScript script, PgProvisioningStateRow? row, Version appVersion)
    {
        if (row is null)
            return PgProvisioningScriptDecision.Apply;

        // Hex digests may differ only in letter case, so the comparison ignores case; a match
        // means the bundled script is already applied.
        if (string.Equals(row.Sha256, script.Sha256, StringComparison.OrdinalIgnoreCase))
            return PgProvisioningScriptDecision.UpToDate;

        // An unparseable stored version, or one equal to or older than appVersion, falls through
        // to Apply.
        return Version.TryParse(row.AppVersion, out var stored) && stored > appVersion
            ? PgProvisioningScriptDecision.NewerOnServer
            : PgProvisioningScriptDecision.Apply;
    }
}

/// <summary>Kalıcı durum deposundaki provizyon satırı.</summary>
public sealed record PgProvisioningStateRow(string Script, string Sha256, string AppVersion, string AppliedBy, string AppliedAt);

/// <summary>Bundle'daki bir provizyon betiği: adı (ledger anahtarı) ve içeriğinin SHA-256 özeti.</summary>
public sealed record PgProvisioningScript(string Script, string Sha256);
