/*
 * Two lookup row shapes keyed by a string Id: one carries an active flag, the other an optional
 * image path.
 */
namespace Drabeno.LocalCore.Pos;

internal sealed class PosShortcutCategoryLookupRow
{
    public string Id { get; set; } = string.Empty;

    public bool IsActive { get; set; }
}

internal sealed class PosShortcutImageLookupRow
{
    public string Id { get; set; } = string.Empty;

    public string? ImagePath { get; set; }
}
