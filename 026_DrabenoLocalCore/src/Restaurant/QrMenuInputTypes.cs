namespace Drabeno.LocalCore.Restaurant;

/// <summary>Một dòng trong request upsert QR menu (map sang <see cref="QrMenuItemRow"/>).</summary>
public sealed record QrMenuItemInput(
    string ProductId,
    int SortOrder,
    bool IsVisible,
    long? PriceOverride,
    string? DisplayName);

/// <summary>Category gom nhiều món (hiển thị tab trên QR client).</summary>
public sealed record QrMenuCategoryInput(string CategoryId, int SortOrder, string DisplayName);

/// <summary>Request upsert QR menu từ AdminUI.</summary>
public sealed record UpsertQrMenuRequest(
    string Id,
    string Name,
    string? Description,
    bool IsDefault,
    bool IsActive,
    IReadOnlyList<string> HallIds,
    IReadOnlyList<QrMenuItemInput> Items,
    string? AvailableFrom = null,
    string? AvailableUntil = null,
    IReadOnlyList<QrMenuCategoryInput>? Categories = null,
    string? SourceMode = null,
    IReadOnlyList<string>? IncludedCategoryIds = null);

/// <summary>Chế độ nguồn món cho QR menu.</summary>
public static class QrMenuSourceModes
{
    /// <summary>
    /// These values must stay upper-case, because Normalize matches its upper-cased input against
    /// these exact strings.
    /// </summary>
    public const string Manual = "MANUAL";
    public const string All = "ALL";
    public const string Categories = "CATEGORIES";

    /// <summary>
    /// Trimmed and upper-cased with the invariant culture, so " categories " becomes "CATEGORIES";
    /// null, blank or unrecognised input returns null rather than any default mode.
    /// </summary>
    public static string? Normalize(string? mode) => mode?.Trim().ToUpperInvariant() switch
    {
        Manual => Manual,
        All => All,
        Categories => Categories,
        _ => null,
    };
}
