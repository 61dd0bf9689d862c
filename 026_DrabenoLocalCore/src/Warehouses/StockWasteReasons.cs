using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Configurable stock-waste reasons engine (<c>stock_waste_reasons</c>).
///
/// A reason is a back-office label the operator picks when recording waste or a stock
/// count adjustment.
/// <para/>
/// Engine-only codes (<see cref="BuiltInSourceCodes"/>) are written by code paths like
/// check cancel and line void and are never stored as rows. Operator-added reasons are
/// ordinary rows.
/// </summary>
public static class StockWasteReasons
{
    // ---- Required built-in codes (seeded for every tenant, never orphaned) ------

    /// <summary>Expired / spoiled — the default manual waste reason.</summary>
    public const string Expired = "EXPIRED";

    /// <summary>Preparation error by staff.</summary>
    public const string PrepError = "PREP_ERROR";

    /// <summary>Spill or drop.</summary>
    public const string Spill = "SPILL";

    /// <summary>Customer return / complaint.</summary>
    public const string CustomerReturn = "CUSTOMER_RETURN";

    /// <summary>Staff meal.</summary>
    public const string StaffMeal = "STAFF_MEAL";

    /// <summary>Tasting / sample.</summary>
    public const string Tasting = "TASTING";

    /// <summary>Anything else.</summary>
    public const string Other = "OTHER";

    // ---- Engine-only codes: valid on the audit ledger, never seeded as rows -----

    /// <summary>Waste created by checking a paid check back in.</summary>
    public const string CheckCancel = "CHECK_CANCEL";

    /// <summary>Waste created by voiding a check line.</summary>
    public const string LineVoid = "LINE_VOID";

    // ---- Limits ------------------------------------------------------------------

    /// <summary>Display-label max length.</summary>
    public const int MaxLabelLength = 80;

    /// <summary>Maximum length of a generated reason code.</summary>
    private const int MaxCodeLength = 40;

    // ---- Normalisation -----------------------------------------------------------

    /// <summary>Codes are stored upper-cased and trimmed. <c>null</c>/blank → <c>null</c>.</summary>
    public static string? Normalize(string? code)
    {
        var trimmed = code?.Trim();
        // For example, "  spill " becomes "SPILL". Null, empty or whitespace-only input gives
        // null, not an empty code.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed.ToUpperInvariant();
    }

    /// <summary>Returns true if the (already normalised) code names an active, non-deleted
    /// reason row of the tenant.</summary>
    public static async Task<bool> IsActiveAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string normalizedCode, CancellationToken ct)
    {
        // The code is matched by plain equality, so pass the result of Normalize. Stored codes are
        // upper-case.
        var n = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition(
                @"SELECT COUNT(*) FROM stock_waste_reasons
 WHERE tenant_id=@TenantId AND code=@Code AND is_active=1 AND deleted_at IS NULL",
                new { TenantId = tenantId, Code = normalizedCode }, tx, cancellationToken: ct));
        return n > 0;
    }

    // ---- Defaults ----------------------------------------------------------------

    /// <summary>Default reason seeding order + sort.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> SystemDefaults =
    [
        (Expired,        "SKT / Bozulma"),
        (PrepError,      "Hazırlama Hatası"),
        (Spill,          "Dökülme / Düşürme"),
        (CustomerReturn, "Müşteri İadesi"),
        (StaffMeal,      "Personel Yemeği"),
        (Tasting,        "Tadım / Numune"),
        (Other,          "Diğer"),
    ];

    /// <summary>Idempotently seeds <see cref="SystemDefaults"/> for a tenant. Existing rows
    /// (matched by code) are left untouched, so a cloud/Push copy of a reason is never
    /// clobbered by the seeder.</summary>
    public static async Task EnsureSystemDefaultsAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // The list index becomes sort_order, so the list order is the display order. Appending new
        // defaults keeps the existing sort values.
        for (var i = 0; i < SystemDefaults.Count; i++)
        {
            var (code, label) = SystemDefaults[i];
            // A row is inserted only when no row with this tenant and code exists. A later change
            // to a default label therefore never reaches rows that are already seeded.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    @"INSERT INTO stock_waste_reasons
    (id, tenant_id, code, label, sort_order, is_active, is_system, row_version, created_at, updated_at)
SELECT @Id, @TenantId, @Code, @Label, @SortOrder, 1, 1, 1, @Now, @Now
 WHERE NOT EXISTS (SELECT 1 FROM stock_waste_reasons WHERE tenant_id=@TenantId AND code=@Code)",
                    new
                    {
                        Id = Ulid.NewUlid(now),
                        TenantId = tenantId,
                        Code = code,
                        Label = label,
                        SortOrder = i,
                        Now = now,
                    }, tx, cancellationToken: ct));
        }
    }

    // ---- Code generation for free-text operator entry ----------------------------

    /// <summary>
    /// Derives a unique UPPER_SNAKE code from a label: transliterate Turkish letters,
    /// upper-case, replace separators/punctuation with <c>_</c>, then suffix <c>_2</c>,
    /// <c>_3</c>, … until it collides with neither an existing row nor a built-in code.
    /// </summary>
    public static async Task<string> GenerateCodeAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string label, CancellationToken ct)
    {
        var stem = Slug(label);

        var existing = (await conn.QueryAsync<string>(
            new CommandDefinition(
                "SELECT code FROM stock_waste_reasons WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, tx, cancellationToken: ct)))
            .ToHashSet(StringComparer.Ordinal);

        // Default codes are reserved even when they are not yet seeded. Otherwise an operator
        // reason could take the code, and the seeder would then skip that default.
        bool Taken(string c) => existing.Contains(c)
            || BuiltInSourceCodes.ContainsKey(c)
            || SystemDefaults.Any(d => d.Code == c);

        if (!Taken(stem)) return stem;

        // The head is cut so the candidate stays within MaxCodeLength. For example, a 40-character
        // stem with "_2" keeps its first 38 characters. The loop ends because the set of taken
        // codes is finite.
        for (var n = 2; ; n++)
        {
            var suffix = "_" + n;
            var head = stem.Length + suffix.Length > MaxCodeLength
                ? stem[..(MaxCodeLength - suffix.Length)]
                : stem;
            var candidate = head + suffix;
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Example: "  Kırık şişe!! " becomes "KIRIK_SISE". Leading separators are suppressed, runs of
    /// separators collapse to one "_", and the trailing one is trimmed.
    /// </summary>
    internal static string Slug(string label)
    {
        var sb = new System.Text.StringBuilder(label.Length);
        var pendingSeparator = true; // suppresses leading + consecutive separators

        foreach (var raw in label)
        {
            // 'İ' stays 'İ' under ToUpperInvariant and would fall outside A–Z, so the Turkish
            // letters are mapped explicitly. Other non-ASCII letters become separators.
            var c = raw switch
            {
                'Ç' or 'ç' => 'C',
                'Ğ' or 'ğ' => 'G',
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ö' or 'ö' => 'O',
                'Ş' or 'ş' => 'S',
                'Ü' or 'ü' => 'U',
                _ => char.ToUpperInvariant(raw),
            };

            if (c is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
            {
                sb.Append(c);
                pendingSeparator = false;
            }
            else if (!pendingSeparator)
            {
                sb.Append('_');
                pendingSeparator = true;
            }

            // The slug is capped while it is built. The trailing '_' trim can leave it shorter
            // than MaxCodeLength.
            if (sb.Length >= MaxCodeLength) break;
        }

        var slug = sb.ToString().Trim('_');
        // A label with no usable letters or digits gets a fixed stem. That stem is then suffixed
        // like any other if it is taken.
        return slug.Length == 0 ? "NEDEN" : slug;
    }

    // ---- Engine-only source codes (read-only mapping, never stored as rows) ------

    /// <summary>Engine-only codes and their human label. The reason code on
    /// <c>stock_movements.reason</c> is plain TEXT, so something must map
    /// <c>LINE_VOID</c> → readable Turkish for display.</summary>
    public static readonly IReadOnlyDictionary<string, string> BuiltInSourceCodes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CheckCancel] = "Adisyon İptali",
            [LineVoid] = "Satır İptali",
        };
}
