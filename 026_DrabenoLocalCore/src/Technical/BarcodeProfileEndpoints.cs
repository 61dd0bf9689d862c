/*
 * Keeps two per-tenant barcode settings, a normal EAN prefix and a list of weighted/price label
 * profiles, in one barcode_profile_settings row with a nullable override column for each, and
 * falls back to hardcoded defaults when a column is NULL. The GET endpoint reads the row and
 * reports the effective values along with whether each one is overridden. Each PUT endpoint
 * validates its own block and then upserts only its own column, so saving one block leaves the
 * other override as it was. Weighted profiles are stored as JSON and read back with the same
 * serializer options. The internal helpers give other code the effective profiles: label prefixes,
 * the runtime pair, and PLU extraction from price labels.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Çalışma /technical fonksiyonu: kasa barkod-profili ayarını görüntüle/yönet.
///
/// İki blok — normal EAN prefiksi ve ağırlık/fiyat profilleri — ayrı endpointler ve
/// ayrı override kolonlarıyla tutulur: birinin yönetilmesi diğerinin override'ını
/// etkilemez.
///
/// Override yoksa hardcode default'lar döner (normal "869"; tartılı/fiyatlı ikili).
/// Override kolonu nullable (NULL = default'a dönüş). Boş profil listesi kabul edilmez;
/// temizlemek için null gönderilir.
/// </summary>
public static class BarcodeProfileEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Effective normal prefix whenever normal_prefix_override is NULL or the tenant has no row.
    /// </summary>
    private const string DefaultNormalPrefix = "869";

    /// <summary>Normal önekin çakışmaması gereken tartılı/fiyatlı barkod önekleri.</summary>
    private static readonly string[] WeightedAvoidPrefixes = ["20", "21", "22", "23", "24", "25", "26", "27", "28", "29"];

    /// <summary>
    /// Hardcode default olarak sunulan tartılı/fiyatlı profiller (override yoksa).
    /// </summary>
    private static readonly IReadOnlyList<WeightedBarcodeProfileDto> DefaultWeightedProfiles =
    [
        new("tr-weight-28",
            "TR Ağırlıklı (prefix 20-28, 5 hane PLU, 5 hane ağırlık)",
            ["20", "21", "22", "23", "24", "25", "26", "27", "28"],
            13, new FieldSpecDto(2, 5, 0), new FieldSpecDto(7, 5, 3), "weight", true,
            null),
        new("tr-price-29",
            "TR Fiyatlı (5 hane PLU, 5 hane tutar)",
            ["29"],
            13, new FieldSpecDto(2, 5, 0), new FieldSpecDto(7, 5, 2), "price", true,
            null),
    ];

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads; the same instance is used for
    /// saving and reading, so the stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Array Contains uses default string equality, so the match is case-sensitive: "Price" is
    /// rejected while "price" is accepted.
    /// </summary>
    private static readonly string[] ValidEmbeddedValues = ["weight", "price", "quantity"];

    /// <summary>
    /// Etiket prefikslerini çalışma profillerinden türet. Override null/hatalı ise
    /// hardcode default'ların prefiksleri döner.
    /// </summary>
    internal static IReadOnlyList<string> WeightedLabelPrefixes(string? weightedProfilesOverrideJson)
    {
        // Starts from the defaults; a stored JSON literal null deserializes to null and is
        // replaced by the defaults through the ?? fallback.
        IReadOnlyList<WeightedBarcodeProfileDto> profiles = DefaultWeightedProfiles;
        if (weightedProfilesOverrideJson is not null)
        {
            try
            {
                // Malformed JSON throws JsonException, which is caught here so callers always get
                // a usable prefix list.
                profiles = JsonSerializer.Deserialize<IReadOnlyList<WeightedBarcodeProfileDto>>(
                               weightedProfilesOverrideJson, JsonOptions)
                           ?? DefaultWeightedProfiles;
            }
            catch (JsonException)
            {
                profiles = DefaultWeightedProfiles;
            }
        }

        // Flattens every profile's prefixes and drops ordinal duplicates, keeping first-seen
        // order; with the defaults this yields the ten prefixes "20" through "29".
        return profiles.SelectMany(p => p.Prefixes)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// All three routes require the same "system.diagnostics.view" policy.
    /// </summary>
    public static IEndpointRouteBuilder MapBarcodeProfileEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/technical/barcode-profile-settings", GetSettingsAsync)
            .RequireAuthorization("system.diagnostics.view");

        app.MapPut("/technical/barcode-profile-settings/normal-prefix", SaveNormalPrefixAsync)
            .RequireAuthorization("system.diagnostics.view");

        app.MapPut("/technical/barcode-profile-settings/weighted-profiles", SaveWeightedProfilesAsync)
            .RequireAuthorization("system.diagnostics.view");

        return app;
    }

    private static async Task<BarcodeProfileSettingsRow?> LoadRowAsync(IDbConnection conn, string tenantId,
        CancellationToken ct)
    {
        // The upserts conflict on tenant_id, so a tenant has at most one row; a null result means
        // both blocks use their defaults.
        BarcodeProfileSettingsRow? row = await conn.QuerySingleOrDefaultAsync<BarcodeProfileSettingsRow>(
            new CommandDefinition(
                "SELECT normal_prefix_override AS NormalPrefixOverride, weighted_profiles_override AS WeightedProfilesOverride FROM barcode_profile_settings WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, cancellationToken: ct));
        return row;
    }

    /// <summary>Geçerli tartılı/fiyatlı profil seti (override yoksa hardcode default).</summary>
    private static IReadOnlyList<WeightedBarcodeProfileDto> EffectiveWeightedProfiles(BarcodeProfileSettingsRow? row)
        => row?.WeightedProfilesOverride is not null
            ? JsonSerializer.Deserialize<IReadOnlyList<WeightedBarcodeProfileDto>>(row.WeightedProfilesOverride, JsonOptions)
                ?? DefaultWeightedProfiles
            : DefaultWeightedProfiles;

    /// <summary>
    /// Runs the same query as LoadRowAsync but inside the caller's transaction, and falls back to
    /// the defaults when the stored JSON cannot be parsed.
    /// </summary>
    internal static async Task<IReadOnlyList<WeightedBarcodeProfileDto>> LoadWeightedProfilesAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, CancellationToken ct)
    {
        BarcodeProfileSettingsRow? row = await conn.QuerySingleOrDefaultAsync<BarcodeProfileSettingsRow>(
            new CommandDefinition(
                "SELECT normal_prefix_override AS NormalPrefixOverride, weighted_profiles_override AS WeightedProfilesOverride FROM barcode_profile_settings WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, transaction: tx, cancellationToken: ct));
        try
        {
            // EffectiveWeightedProfiles does not catch JsonException itself, so the catch below is
            // what supplies the fallback here.
            return EffectiveWeightedProfiles(row);
        }
        catch (JsonException)
        {
            return DefaultWeightedProfiles;
        }
    }

    /// <summary>
    /// Fiyat etiketinden PLU'yu çıkarır: barkod uzunluğu ve öneki eşleşen ilk
    /// "price" profilinin PLU alanı okunur, baştaki sıfırlar atılır.
    /// </summary>
    internal static string? PriceLabelPlu(string? barcode, IReadOnlyList<WeightedBarcodeProfileDto> profiles)
    {
        // A null barcode becomes empty, surrounding whitespace is trimmed, and a single non-digit
        // rejects the whole code.
        string code = (barcode ?? string.Empty).Trim();
        if (code.Length == 0 || !code.All(char.IsDigit))
            return null;

        // Profiles are tried in list order, and the first price profile that yields a non-empty
        // PLU wins.
        foreach (WeightedBarcodeProfileDto p in profiles)
        {
            if (!string.Equals(p.EmbeddedValue, "price", StringComparison.Ordinal))
                continue;
            if (code.Length != p.TotalLength)
                continue;
            // Empty prefixes are skipped because StartsWith("") is always true and would match
            // every code.
            if (
                !p.Prefixes.Any(prefix => prefix.Length > 0 && code.StartsWith(prefix, StringComparison.Ordinal)))
                continue;
            FieldSpecDto pluField = p.PluField;
            // Guards Substring against field bounds that fall outside the code, which would
            // otherwise throw.
            if (pluField.Start < 0 || pluField.Length <= 0 || pluField.Start + pluField.Length > code.Length)
                continue;
            // With the default tr-price-29 profile, "2901234012345" gives PLU field start 2,
            // length 5 → "01234" → "1234". An all-zero field becomes empty, and the loop moves on
            // to the next profile.
            string plu = code.Substring(pluField.Start, pluField.Length).TrimStart('0');
            if (plu.Length > 0)
                return plu;
        }

        return null;
    }

    /// <summary>Çalışma profilleri (geçerli NormalPrefix + tartılı/fiyatlı profiller).</summary>
    internal static async Task<BarcodeRuntimeProfiles> LoadRuntimeAsync(IDbConnection conn, string tenantId,
        CancellationToken ct)
    {
        BarcodeProfileSettingsRow? row =
            await LoadRowAsync(conn, tenantId, ct);
        // A missing row gives the default prefix; a malformed stored JSON surfaces here as a
        // JsonException from EffectiveWeightedProfiles.
        return new BarcodeRuntimeProfiles(
            row?.NormalPrefixOverride ?? DefaultNormalPrefix,
            EffectiveWeightedProfiles(row));
    }

    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        BarcodeProfileSettingsRow? row;
        // The connection is disposed before the response is built; only the loaded row is needed
        // afterward.
        using (IDbConnection conn = factory.Create())
        {
            conn.Open();
            row = await LoadRowAsync(conn, scope.TenantId, ct);
        }

        IReadOnlyList<WeightedBarcodeProfileDto> weighted = EffectiveWeightedProfiles(row);

        // Returns both effective values and an overridden flag for each block, so a client can
        // tell an override from a default even when the values are equal.
        return TypedResults.Ok(new
        {
            normalPrefix = row?.NormalPrefixOverride ?? DefaultNormalPrefix,
            defaultNormalPrefix = DefaultNormalPrefix,
            normalPrefixOverridden = row?.NormalPrefixOverride is not null,
            weightedProfiles = weighted,
            weightedProfilesOverridden = row?.WeightedProfilesOverride is not null,
        });
    }

    private static async Task<IResult> SaveNormalPrefixAsync(
        [FromBody] NormalPrefixRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A null, empty or whitespace prefix means "clear the override", which stores NULL and
        // reverts to the default.
        string? prefix = string.IsNullOrWhiteSpace(request.Prefix) ? null : request.Prefix.Trim();

        if (prefix is not null)
        {
            // Example: "8690" passes, while "8" (too short) and "86A" (non-digit) return 400.
            if (prefix.Length is < 2 or > 4 || !prefix.All(char.IsDigit))
                return TypedResults.BadRequest(new
                {
                    error = "Önek 2-4 haneli sayısal olmalıdır.",
                    code = "BARCODE_PROFILE_INVALID"
                });

            // Checked in both directions: "291" is rejected because it starts with "29", and any
            // prefix that one of "20".."29" starts with would be rejected as well.
            if (WeightedAvoidPrefixes.Any(ap => prefix.StartsWith(ap, StringComparison.Ordinal)
                                                || ap.StartsWith(prefix, StringComparison.Ordinal)))
                return TypedResults.BadRequest(new
                {
                    error = "Önek, tartılı barkod aralığı (20-29) ile çakışıyor.", code = "BARCODE_PROFILE_INVALID"
                });
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();

        using (IDbConnection conn = factory.Create())
        {
            conn.Open();
            // The upsert touches only normal_prefix_override and the audit columns, so
            // weighted_profiles_override keeps its value. On conflict the existing row keeps its
            // id, and the newly generated Ulid is used only on insert.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO barcode_profile_settings (id, tenant_id, normal_prefix_override, updated_at, updated_by_user_id)
                VALUES (@Id, @TenantId, @Prefix, @Now, @UserId)
                ON CONFLICT (tenant_id)
                DO UPDATE SET normal_prefix_override=EXCLUDED.normal_prefix_override,
                              updated_at=EXCLUDED.updated_at,
                              updated_by_user_id=EXCLUDED.updated_by_user_id
                """,
                new { Id = Ulid.NewUlid(now), scope.TenantId, Prefix = prefix, Now = now, scope.UserId },
                cancellationToken: ct));
        }

        // Echoes the effective prefix: the saved value, or the default after clearing.
        return TypedResults.Ok(new { normalPrefix = prefix ?? DefaultNormalPrefix, overridden = prefix is not null });
    }

    /// <summary>Tartılı/fiyatlı profil setini doğrular; sorun varsa 400 sonuç döndürür.</summary>
    private static IResult? ValidateProfiles(IReadOnlyList<WeightedBarcodeProfileDto> profiles)
    {
        // Null is handled by the caller as "clear"; an explicit empty list is rejected.
        if (profiles.Count == 0)
            return TypedResults.BadRequest(new
            {
                error = "En az bir profil gerekli (temizlemek için null gönderin).", code = "BARCODE_PROFILE_INVALID"
            });

        // Collects each (profile index, prefix) pair for the cross-profile overlap check after the
        // loop.
        var all = new List<(int ProfileIndex, string Prefix)>();
        for (int pi = 0; pi < profiles.Count; pi++)
        {
            WeightedBarcodeProfileDto p = profiles[pi];

            // Every profile must describe a 13-digit code; the field checks below depend on that
            // length.
            if (p.TotalLength != 13)
                return TypedResults.BadRequest(new
                {
                    error = $"'{p.Id}': toplam uzunluk 13 (EAN-13) olmalıdır.", code = "BARCODE_PROFILE_INVALID"
                });
            // Example: ["2a"] or [""] fails, as does a profile with no prefixes.
            if (p.Prefixes.Count == 0 || p.Prefixes.Any(pre => pre.Length == 0 || !pre.All(char.IsDigit)))
                return TypedResults.BadRequest(new
                {
                    error = $"'{p.Id}': önekler sayısal ve boş olmamalıdır.", code = "BARCODE_PROFILE_INVALID"
                });
            if (!ValidEmbeddedValues.Contains(p.EmbeddedValue))
                return TypedResults.BadRequest(new
                {
                    error = $"'{p.Id}': geçersiz gömülü değer türü '{p.EmbeddedValue}'.", code = "BARCODE_PROFILE_INVALID"
                });
            // Both fields must lie within TotalLength, e.g. Start 7 + Length 5 = 12 ≤ 13 passes,
            // Start 10 + Length 5 = 15 fails.
            foreach (FieldSpecDto field in new[] { p.PluField, p.ValueField })
                if (field.Start < 0 || field.Length <= 0 || field.Start + field.Length > p.TotalLength)
                    return TypedResults.BadRequest(new
                    {
                        error = $"'{p.Id}': alan sınırları toplam uzunluğu aşıyor.", code = "BARCODE_PROFILE_INVALID"
                    });
            // Default tr-weight-28: PLU positions 2–6 and value positions 7–11 do not intersect. A
            // value field starting at 6 would overlap unless 6 is listed in IgnorePositions.
            IEnumerable<int> pluPositions = Enumerable.Range(p.PluField.Start, p.PluField.Length);
            // Değer alanındaki yoksayılan pozisyonlar çakışma hesabına girmez.
            IEnumerable<int> scanPositions = Enumerable.Range(p.ValueField.Start, p.ValueField.Length)
                .Except(p.IgnorePositions ?? Array.Empty<int>());
            if (pluPositions.Intersect(scanPositions).Any())
            {
                return TypedResults.BadRequest(new
                {
                    error = $"'{p.Id}': PLU ve değer alanları çakışıyor.", code = "BARCODE_PROFILE_INVALID"
                });
            }
            // Prefixes are recorded only after the profile passes every per-profile check.
            foreach (string prefix in p.Prefixes)
                all.Add((pi, prefix));
        }

        // Profiller arası çakışma: farklı profillerin önekleri birbirinin başlangıcı olamaz
        for (int i = 0; i < all.Count; i++)
        {
            // Each unordered pair is compared once, since j starts after i.
            for (int j = i + 1; j < all.Count; j++)
            {
                (int pi, string pre) = all[i];
                (int pj, string postPre) = all[j];
                // Prefixes within the same profile are not compared. Across profiles, equal
                // prefixes or one being the start of the other ("2" vs "28") are rejected, so a
                // code can never match two profiles' prefixes.
                if (pi != pj
                    && (pre.StartsWith(postPre, StringComparison.Ordinal)
                        || postPre.StartsWith(pre, StringComparison.Ordinal)))
                {
                    return TypedResults.BadRequest(new
                    {
                        error = $"Profil önekleri çakışıyor: '{pre}' / '{postPre}'.", code = "BARCODE_PROFILE_INVALID"
                    });
                }
            }
        }

        // Null signals that the set is valid; the caller then serializes and saves it.
        return null;
    }

    private static async Task<IResult> SaveWeightedProfilesAsync(
        [FromBody] WeightedProfilesRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Stays null when Profiles is null, which clears the override and stores NULL.
        string? json = null;
        if (request.Profiles is not null)
        {
            IResult? validation = ValidateProfiles(request.Profiles);
            if (validation is not null)
                return validation;
            // Serialized only after validation, with the same options the read paths use.
            json = JsonSerializer.Serialize(request.Profiles, JsonOptions);
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        DateTimeOffset now = clock.GetUtcNow();

        using (IDbConnection conn = factory.Create())
        {
            conn.Open();
            // Mirrors the normal-prefix upsert but writes only weighted_profiles_override and the
            // audit columns.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO barcode_profile_settings (id, tenant_id, weighted_profiles_override, updated_at, updated_by_user_id)
                VALUES (@Id, @TenantId, @Json, @Now, @UserId)
                ON CONFLICT (tenant_id)
                DO UPDATE SET weighted_profiles_override=EXCLUDED.weighted_profiles_override,
                              updated_at=EXCLUDED.updated_at,
                              updated_by_user_id=EXCLUDED.updated_by_user_id
                """,
                new { Id = Ulid.NewUlid(now), scope.TenantId, Json = json, Now = now, scope.UserId },
                cancellationToken: ct));
        }

        // Returns the profiles as they were sent, not re-read from the database, or the defaults
        // after clearing.
        return TypedResults.Ok(new
        {
            weightedProfiles = request.Profiles ?? DefaultWeightedProfiles,
            overridden = json is not null,
        });
    }
}

/// <summary>Etiket→PLU çözümü için çalışma profilleri (NormalPrefix + ağırlık/fiyat profilleri).</summary>
public sealed record BarcodeRuntimeProfiles(string NormalPrefix, IReadOnlyList<WeightedBarcodeProfileDto> WeightedProfiles);
