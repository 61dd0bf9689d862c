/*
 * Holds a menu screen's display options and moves them to and from JSON, passing both loading and
 * saving through Normalize so stored values stay within fixed bounds. Parse returns the shared
 * Default instance when the text is blank, deserializes to null, or is malformed JSON. Normalize
 * never changes the instance; it builds a corrected copy with `with`.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.MenuScreen;

public sealed record MenuScreenSettings
{
    public string? BrandName { get; init; }
    public string? ThemeJson { get; init; }
    public string DefaultLanguage { get; init; } = "tr";
    public IReadOnlyList<string> AllowedLanguages { get; init; } = new[] { "tr", "en" };
    public bool ShowPrices { get; init; } = true;
    public bool ShowDescriptions { get; init; } = true;
    public bool ShowAllergens { get; init; } = true;
    public string SoldOutDisplay { get; init; } = SoldOutDisabled;
    public IReadOnlyList<string> HiddenCategoryIds { get; init; } = Array.Empty<string>();
    public int IdleReturnSeconds { get; init; } = 60;
    public bool SlideshowEnabled { get; init; } = true;
    public int SlideIntervalSeconds { get; init; } = 8;
    public bool WaiterModeEnabled { get; init; } = true;
    public int WaiterIdleSeconds { get; init; } = 45;

    /// <summary>
    /// Normalize compares case-sensitively and maps anything other than exactly "HIDDEN" to
    /// "DISABLED", so "hidden" becomes "DISABLED".
    /// </summary>
    public const string SoldOutHidden = "HIDDEN";
    public const string SoldOutDisabled = "DISABLED";
    /// <summary>
    /// Whitelist that Normalize filters AllowedLanguages against; the per-instance default omits
    /// "ar".
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = new[] { "tr", "en", "ar" };

    public static MenuScreenSettings Default { get; } = new();

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, and Never writes null
    /// properties such as BrandName instead of omitting them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static MenuScreenSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Default;
        try
        {
            return (JsonSerializer.Deserialize<MenuScreenSettings>(json, JsonOptions) ?? Default).Normalize();
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(Normalize(), JsonOptions);
    }

    public MenuScreenSettings Normalize()
    {
        // For example, [" EN", "de", "en", null] becomes ["en"]: "de" and "" fail the whitelist
        // and the duplicate is dropped.
        var languages = (AllowedLanguages ?? Array.Empty<string>())
            .Select(l => l?.Trim().ToLowerInvariant() ?? "")
            .Where(l => Languages.Contains(l))
            .Distinct()
            .ToList();
        // This fallback keeps languages[0] valid below.
        if (languages.Count == 0)
            languages.Add("tr");
        var defaultLanguage = DefaultLanguage?.Trim().ToLowerInvariant() ?? "tr";
        // With allowed [en, ar] and default "tr", the default becomes "en".
        if (!languages.Contains(defaultLanguage))
            defaultLanguage = languages[0];
        // Out-of-range numbers are clamped, for example IdleReturnSeconds 5 becomes 15 and
        // SlideIntervalSeconds 120 becomes 60. Hidden ids are trimmed, blanks are removed,
        // duplicates are removed, and at most 500 are kept.
        return this with
        {
            BrandName = Trim(BrandName, 60),
            ThemeJson = Trim(ThemeJson, 8000),
            DefaultLanguage = defaultLanguage,
            AllowedLanguages = languages,
            SoldOutDisplay = SoldOutDisplay == SoldOutHidden ? SoldOutHidden : SoldOutDisabled,
            HiddenCategoryIds = (HiddenCategoryIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct()
                .Take(500)
                .ToList(),
            IdleReturnSeconds = Math.Clamp(IdleReturnSeconds, 15, 600),
            SlideIntervalSeconds = Math.Clamp(SlideIntervalSeconds, 3, 60),
            WaiterIdleSeconds = Math.Clamp(WaiterIdleSeconds, 15, 300)
        };
    }

    /// <summary>
    /// Whitespace-only input becomes null, and longer text is cut, so a 70-character brand keeps
    /// its first 60.
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
