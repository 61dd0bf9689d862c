/*
 * Turns a stored license state and its evaluation into a set of enabled module keys. The work
 * happens in memory on the given state and never touches a database. `ResolveDocument` parses the
 * license JSON, and `Resolve` narrows its result to the locked-readable modules when the
 * evaluation is not operational. Lease snapshots can be filled with edition modules the document
 * grants, and a Restricted, operational evaluation strips the two premium keys. Every snapshot
 * uses ordinal, case-sensitive key sets.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>Licensed state + evaluation ile etkin modül kümesi çözer. DB çağrısı yapmaz; tamamen verilen state üzerinden çalışır.</summary>
public static class ModuleEntitlementResolver
{
    /// <summary>
    /// Web defaults read camelCase JSON property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Bakım modu / tenant paused gibi durumlarda izinli küme: okuma yüzeyi modülleri (raporlar).
    /// </summary>
    public static IReadOnlyCollection<string> ReadableWhenLocked { get; } =
        new[] { ModuleKeys.RaporGelismis }.ToHashSet(StringComparer.Ordinal);

    /// <summary>Verilen state'ten ve evaluation'dan etkin modül kümesi.</summary>
    public static ModuleEntitlementSnapshot Resolve(
        LocalLicenseStateRecord state,
        LicenseEvaluation evaluation,
        DateTimeOffset now)
    {
        if (!evaluation.IsOperational)
        {
            // Suppose the document grants {rapor_gelismis, kds} while the evaluation is not
            // operational. The result is {rapor_gelismis} with source NonOperational. If the
            // document lacks rapor_gelismis, the result is an empty snapshot.
            var fromDoc = ResolveDocument(state, now);
            var readable = ReadableWhenLocked.Where(fromDoc.Has).ToHashSet(StringComparer.Ordinal);
            return readable.Count == 0
                ? ModuleEntitlementSnapshot.Empty(now)
                : new ModuleEntitlementSnapshot(readable, ModuleEntitlementSource.NonOperational, now);
        }

        return ResolveDocument(state, now);
    }

    /// <summary>
    /// Lease'te eksik olan edition modüllerini, yerel lisans dokümanı bunları veriyorsa lease'e ekler.
    /// Kaynak ve hesaplama zamanı lease'ten korunur.
    /// </summary>
    public static ModuleEntitlementSnapshot CompleteLeaseWithEditionModules(
        ModuleEntitlementSnapshot lease,
        LocalLicenseStateRecord? state,
        DateTimeOffset now)
    {
        if (state is null)
            return lease;
        // Only edition modules absent from the lease are checked. With lease {kds}, any edition
        // module the document grants is added. The lease source and its computation time are kept,
        // and `now` only drives document parsing.
        var missing = ModuleRegistry.EditionModules.Where(k => !lease.Has(k)).ToArray();
        if (missing.Length == 0)
            return lease;

        var fromEdition = ResolveDocument(state, now);
        var extra = missing.Where(fromEdition.Has).ToArray();
        if (extra.Length == 0)
            return lease;

        var merged = new HashSet<string>(lease.Modules, StringComparer.Ordinal);
        merged.UnionWith(extra);
        return new ModuleEntitlementSnapshot(merged, lease.Source, lease.ComputedAtUtc);
    }

    private static ModuleEntitlementSnapshot ResolveDocument(LocalLicenseStateRecord state, DateTimeOffset now)
    {
        // A missing or whitespace-only document falls back to the legacy default modules, tagged
        // TrialBootstrap.
        if (string.IsNullOrWhiteSpace(state.LicenseDocumentJson))
            return Snapshot(ModuleRegistry.LegacyDefaultModules, ModuleEntitlementSource.TrialBootstrap, now);

        LicenseDocumentPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseDocumentPayload>(state.LicenseDocumentJson, JsonOptions);
        }
        catch (JsonException)
        {
            // Malformed JSON is handled the same way as a literal JSON null. Both give an empty
            // set with source DocumentUnreadable, so nothing is enabled.
            payload = null;
        }
        if (payload == null)
            return new ModuleEntitlementSnapshot(
                new HashSet<string>(StringComparer.Ordinal),
                ModuleEntitlementSource.DocumentUnreadable,
                now);

        // Schema 2 and later lists modules explicitly, and anything below 2, including a missing
        // version read as 0, goes to the legacy branch. The same threshold is used in
        // `IsLegacyDocument`.
        if (payload.SchemaVersion >= 2)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in payload.Modules ?? System.Array.Empty<string>())
            {
                // Raw entries are trimmed and lowercased before lookup, so " KDS " matches "kds".
                // Unknown keys and null entries are dropped.
                var key = ModuleKeys.Normalize(raw);
                if (ModuleRegistry.IsKnown(key))
                    set.Add(key);
            }
            // A document with no edition name gets every edition module added on top of its listed
            // modules.
            if (string.IsNullOrWhiteSpace(payload.Edition))
                set.UnionWith(ModuleRegistry.EditionModules);
            return new ModuleEntitlementSnapshot(set, ModuleEntitlementSource.Licensed, now);
        }

        // Legacy documents ignore their module list and receive the legacy defaults, tagged
        // Legacy.
        return Snapshot(ModuleRegistry.LegacyDefaultModules, ModuleEntitlementSource.Legacy, now);
    }

    /// <summary>
    /// "SalesOnly" kısıtlamasında Patron Premium / Premium arka ofis kapalı; operasyonel okuma sınırı korunur.
    /// Durum Restricted + Operational değilse dokunulmaz.
    /// </summary>
    public static ModuleEntitlementSnapshot ApplySalesOnlyRestriction(
        ModuleEntitlementSnapshot snapshot,
        LicenseEvaluation evaluation)
    {
        // Only a Restricted status that is still operational changes the snapshot. A
        // non-operational snapshot has already been cut down by `Resolve`.
        if (evaluation.Status != LicenseStatus.Restricted)
            return snapshot;
        if (!evaluation.IsOperational)
            return snapshot;

        // Removes patron_premium and premium_backoffice and keeps every other key, along with the
        // original source and time.
        var derived = new HashSet<string>(snapshot.Modules
                .Where(m => m != ModuleKeys.PatronPremium && m != ModuleKeys.PremiumBackoffice),
            StringComparer.Ordinal);
        return new ModuleEntitlementSnapshot(derived, snapshot.Source, snapshot.ComputedAtUtc);
    }

    public static bool IsLegacyDocument(LicenseDocumentPayload payload) => payload.SchemaVersion < 2;

    private static ModuleEntitlementSnapshot Snapshot(
        IReadOnlyCollection<string> keys,
        ModuleEntitlementSource source,
        DateTimeOffset now)
        => new(new HashSet<string>(keys, StringComparer.Ordinal), source, now);
}
