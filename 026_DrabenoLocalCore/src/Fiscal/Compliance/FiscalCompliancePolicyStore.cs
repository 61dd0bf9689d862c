/*
 * Verifies signed central fiscal-policy envelopes, stores accepted ones in
 * `fiscal_compliance_policies` keyed by country and version, and makes them the active central
 * policy on the provider. `Check` is the shared gate: it never touches the database and returns
 * either a parsed policy with its hash, key id and canonical text, or an error code.
 * `EnsureLoadedAsync` runs once at startup and re-checks cached rows, newest first, activating the
 * first that passes. `ApplyAsync` checks a freshly pulled envelope, upserts it in a transaction
 * with retries, and activates it only after the commit. The `_loaded` flag is the only mutable
 * state the class keeps itself.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Merkez mali politikayı KENDİ imzasıyla doğrular ve aktif politikaya uygular.
/// Politika içeriği güvenilir kök <c>kid=drabeno</c> ile DEĞİL, yalnız
/// <c>drabeno-policy</c> ile imzalıdır; doğrulama politika imza doğrulayıcısına
/// bırakılır.
///
/// Akış: imza doğrulama → issuer/content-hash/approvals/şema denetimi →
/// <see cref="FiscalCompliancePolicyGuard"/> semantik kapı → veritabanında
/// version'a göre idempotent upsert → merkez etkinleştirmesi.
/// </summary>
public sealed class FiscalCompliancePolicyStore
{
    /// <summary>
    /// Compared ordinally with the payload's `iss` field; any other issuer, or a missing one, is
    /// rejected.
    /// </summary>
    public const string ExpectedIssuer = "drabeno-license";
    /// <summary>
    /// Filters the cache query and is also required of the deserialized policy, so a policy for
    /// another country never becomes active.
    /// </summary>
    public const string CountryCode = "TR";

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly FiscalComplianceSignatureVerifier _verifier;
    private readonly FiscalCompliancePolicyProvider _provider;
    private readonly TimeProvider _clock;
    private readonly ILogger<FiscalCompliancePolicyStore> _log;
    /// <summary>
    /// 0 means the cache has not been read yet. `EnsureLoadedAsync` sets it to 1 atomically and
    /// resets it to 0 only when the read throws something other than cancellation.
    /// </summary>
    private int _loaded;

    public FiscalCompliancePolicyStore(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalComplianceSignatureVerifier verifier,
        FiscalCompliancePolicyProvider provider,
        TimeProvider clock,
        ILogger<FiscalCompliancePolicyStore> log)
    {
        _factory = factory;
        _dialect = dialect;
        _verifier = verifier;
        _provider = provider;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Açılışta DB önbelleğindeki en son alınmış ve hâlâ doğrulanan politikayı
    /// (varsa) aktive eder; yoksa gömülü politika kullanılmaya devam eder.
    /// İptal dışındaki hatalar yükselmez — politika yükleme başlangıcı engellemez.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Çift tetiklenmede bile tek okuma yapılır.
        if (Interlocked.CompareExchange(ref _loaded, 1, 0) != 0)
            return;

        // Anything thrown from here on, other than cancellation, is logged and swallowed; the
        // provider then keeps whatever policy it already had.
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            // Rows come newest-received first, and ties go to the higher version. Only five are
            // tried, so if all five fail the check, older valid rows are never reached.
            var rows = await conn.QueryAsync<CachedRow>(new CommandDefinition(
                "SELECT id AS Id, policy_version AS PolicyVersion, signature AS Envelope\n" +
                "  FROM fiscal_compliance_policies WHERE country_code=@Country\n" +
                " ORDER BY received_at DESC, policy_version DESC LIMIT 5",
                new { Country = CountryCode }, flags: CommandFlags.Buffered, cancellationToken: ct));

            foreach (var row in rows)
            {
                // The `signature` column holds the whole envelope, and it is verified again here
                // rather than trusted just because it was stored.
                var check = Check(row.Envelope);
                if (check.Ok)
                {
                    _provider.SetCentral(FiscalCompliancePolicyProvider.Activate(check.Policy!, "central"));
                    return; // en son alınmış ve hâlâ doğrulanan politika
                }

                // An invalid row is only logged, and the loop moves on to the next older row.
                _log.LogError("LC_FCC_POLICY_CACHE_INVALID: önbellekteki politika v{Version} doğrulanamadı ({Error}).",
                    row.PolicyVersion, check.Error);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Geçici DB hatasında sonraki çağrı tekrar dener — tek kerelik kalkan buzlanmasın.
            _loaded = 0;
            _log.LogWarning(ex, "LC_FCC_POLICY_CACHE_READ_FAILED: politika önbelleği okunamadı; gömülü politika kullanılıyor.");
        }
    }

    /// <summary>
    /// Çekilen zarfı doğrular, depolar ve etkinleştirir. Geçersiz zarf
    /// reddedilir (false + nedeni); bu durumda aktif politika değişmez.
    /// </summary>
    public async Task<PolicyEnvelopeCheck> ApplyAsync(string envelope, CancellationToken ct)
    {
        // Validation happens before any database work. On failure the check result goes back to
        // the caller with its error, and neither the table nor the provider changes.
        var check = Check(envelope);
        if (!check.Ok)
            return check;

        var policy = check.Policy!;
        var active = FiscalCompliancePolicyProvider.Activate(policy, "central");
        // One timestamp is used for both `verified_at` and `received_at`, and it stays the same
        // across every retry attempt.
        var now = _clock.GetUtcNow();

        // Allows up to three attempts. A unique-key violation on attempt 1 or 2 is swallowed and
        // the loop goes round again. Any other exception, or a violation on attempt 3, propagates.
        // Example: two writers insert v5 at once, one hits the violation, and on attempt 2 its
        // SELECT finds the other's row and takes the UPDATE branch.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
                {
                    using var conn = _factory.Create();
                    conn.Open();
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        // Aynı (country_code, policy_version) için eşzamanlı
                        // yazımlar satır kilidiyle seri hale getirilir; yarış
                        // benzersiz anahtar ihlaliyle biterse dış döngü yeniden dener.
                        var current = await conn.QuerySingleOrDefaultAsync<CachedRow>(new CommandDefinition(
                            "SELECT id AS Id, policy_version AS PolicyVersion, signature AS Envelope\n" +
                            "  FROM fiscal_compliance_policies WHERE country_code=@Country AND policy_version=@Version" +
                            _dialect.RowLockSuffix,
                            new { Country = policy.CountryCode, Version = policy.PolicyVersion }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                        // A new version is inserted with the canonical policy text as `payload`.
                        // For an existing version only the timestamps are refreshed, and its
                        // stored envelope and payload are kept. Bumping `received_at` makes that
                        // row the first candidate on the next startup read.
                        if (current is null)
                            await conn.ExecuteAsync(new CommandDefinition(
                                "INSERT INTO fiscal_compliance_policies\n" +
                                " (id, country_code, policy_version, notice_version, payload, content_hash, key_id, signature, verified_at, received_at)\n" +
                                "VALUES (@Id, @Country, @Version, @NoticeVersion, @Payload, @ContentHash, @KeyId, @Envelope, @Now, @Now)",
                                new
                                {
                                    policy.Id,
                                    Country = policy.CountryCode,
                                    Version = policy.PolicyVersion,
                                    policy.NoticeVersion,
                                    Payload = check.PolicyJson,
                                    check.ContentHash,
                                    check.KeyId,
                                    Envelope = envelope,
                                    Now = now
                                }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                        else
                            await conn.ExecuteAsync(new CommandDefinition(
                                "UPDATE fiscal_compliance_policies SET received_at=@Now, verified_at=@Now WHERE id=@Id",
                                new { current.Id, Now = now }, transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                        tx.Commit();
                        return true;
                    }
                    catch
                    {
                        // Rolls back on any failure, then rethrows so that the retry helper and
                        // the outer loop can classify the exception.
                        TransactionRetry.SafeRollback(tx);
                        throw;
                    }
                }, ct, null, 20);
                // Reached only after a successful commit, which ends the attempt loop.
                break;
            }
            catch (Exception ex) when (attempt < 3 && TransactionRetry.IsUniqueKeyViolation(ex))
            {
            }
        }

        // Activation follows the commit, so a write that ultimately fails leaves the active policy
        // as it was.
        _provider.SetCentral(active);
        _log.LogInformation("LC_FCC_POLICY_ACTIVATED: merkez politikası v{Version} (bildirim v{NoticeVersion}) etkin, kid={KeyId}.",
            policy.PolicyVersion, policy.NoticeVersion, check.KeyId);
        return check;
    }

    /// <summary>
    /// İmza + içerik denetimi (veritabanına DOKUNMAZ: bozuk zarf depolanmadan
    /// reddedilir).
    /// </summary>
    public PolicyEnvelopeCheck Check(string envelope)
    {
        // The verifier's key id is passed into every failure result, so a rejection still reports
        // which key signed the envelope.
        var verified = _verifier.VerifyPolicy(envelope);
        if (!verified.Ok)
            return Fail(verified.Error!, verified.KeyId);

        try
        {
            using var document = JsonDocument.Parse(verified.PayloadJson!);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail("PAYLOAD_INVALID", verified.KeyId);

            // `Str` returns null for a missing or non-string property, so an absent `iss` fails
            // here as well.
            if (Str(root, "iss") != ExpectedIssuer)
                return Fail("ISSUER_INVALID", verified.KeyId);

            if (!root.TryGetProperty("policy", out var policyElement) ||
                policyElement.ValueKind != JsonValueKind.Object)
                return Fail("POLICY_MISSING", verified.KeyId);

            // İmzalanan politika metninin özeti zarftaki contentHash ile aynı
            // olmalı: zarf içeriği sonradan oynanamaz.
            var policyCanonical = policyElement.GetRawText();
            var contentHash = FiscalComplianceCanonicalJson.Sha256Hex(policyCanonical);
            // A missing `contentHash` also yields null and fails. The comparison is ordinal, so
            // its hex casing must match what `Sha256Hex` produces.
            if (!string.Equals(Str(root, "contentHash"), contentHash, StringComparison.Ordinal))
                return Fail("CONTENT_HASH_MISMATCH", verified.KeyId);

            // En az LEGAL + FINANCE onayı zorunlu.
            if (!root.TryGetProperty("approvals", out var approvals) || approvals.ValueKind != JsonValueKind.Array)
                return Fail("APPROVALS_MISSING", verified.KeyId);
            // Entries that are not objects, or that have no string `kind`, add null to the set.
            // Duplicates collapse and extra kinds are allowed. Example:
            // `[{"kind":"LEGAL"},{"kind":"FINANCE"},"x"]` gives {LEGAL, FINANCE, null} and passes.
            var kinds = approvals.EnumerateArray()
                .Select(a => a.ValueKind == JsonValueKind.Object ? Str(a, "kind") : null)
                .ToHashSet(StringComparer.Ordinal);
            if (!kinds.Contains("LEGAL") || !kinds.Contains("FINANCE"))
                return Fail("APPROVALS_INCOMPLETE", verified.KeyId);

            // Model üzerinden yeniden serileştirme özgün metinle birebir aynı
            // değilse (bilinmeyen / eksik alan) şema desteklenmiyor sayılır.
            var policy = JsonSerializer.Deserialize<FiscalCompliancePolicy>(policyCanonical, FiscalComplianceCanonicalJson.Options);
            if (policy is null)
                return Fail("POLICY_INVALID", verified.KeyId);
            // The comparison is an ordinal string match, so whitespace or property order that
            // differs from the canonical serializer's output also fails, not just unknown or
            // missing fields.
            if (!string.Equals(FiscalComplianceCanonicalJson.Serialize(policy), policyCanonical, StringComparison.Ordinal))
                return Fail("POLICY_SCHEMA_UNSUPPORTED", verified.KeyId);

            // Checks run in this order: country, then publication status, then version. Version 1
            // and anything below it are rejected.
            if (policy.CountryCode != CountryCode)
                return Fail("COUNTRY_MISMATCH", verified.KeyId);
            if (policy.ApprovalStatus != "PUBLISHED")
                return Fail("NOT_PUBLISHED", verified.KeyId);
            if (policy.PolicyVersion < 2)
                return Fail("VERSION_INVALID", verified.KeyId);

            // The guard returns null when the policy passes. Its detailed message is only logged,
            // and the caller receives the generic `POLICY_CONTENT_REJECTED`.
            var guardError = FiscalCompliancePolicyGuard.Validate(policy);
            if (guardError is not null)
            {
                _log.LogWarning("LC_FCC_POLICY_GUARD_REJECTED: v{Version}: {Error}", policy.PolicyVersion, guardError);
                return Fail("POLICY_CONTENT_REJECTED", verified.KeyId);
            }

            // The canonical text returned here is what `ApplyAsync` stores as `payload`, next to
            // the hash computed from that same text.
            return new PolicyEnvelopeCheck(true, null, policy, contentHash, verified.KeyId, policyCanonical);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            // Only these three exception types are mapped. Any other type, and anything thrown by
            // the verifier call before the try, propagates.
            return Fail("POLICY_INVALID", verified.KeyId);
        }
    }

    /// <summary>
    /// Dapper fills this from the column aliases `Id`, `PolicyVersion` and `Envelope`.
    /// </summary>
    private sealed class CachedRow
    {
        public string Id { get; set; } = string.Empty;
        public long PolicyVersion { get; set; }
        public string Envelope { get; set; } = string.Empty;
    }

    /// <summary>
    /// Failures carry no policy, hash or canonical text; only the error code and key id are set.
    /// </summary>
    private static PolicyEnvelopeCheck Fail(string error, string? kid)
        => new(false, error, null, null, kid, null);

    /// <summary>
    /// Reads a string property, returning null for absence or for any non-string value such as a
    /// number or null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
