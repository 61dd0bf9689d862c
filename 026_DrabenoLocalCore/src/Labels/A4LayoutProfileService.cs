/*
 * Holds the shapes of A4 label sheet layouts. An internal row class stores a profile's page size,
 * four margins, and a rows-by-columns grid with horizontal and vertical gaps, all in millimetres,
 * plus flags, a row version and timestamps. A public request record carries the same layout fields
 * for an upsert call.
 */
namespace Drabeno.LocalCore.Labels;

internal sealed class A4LayoutProfileRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal PageWidthMm { get; set; }
    public decimal PageHeightMm { get; set; }
    public decimal MarginTopMm { get; set; }
    public decimal MarginBottomMm { get; set; }
    public decimal MarginLeftMm { get; set; }
    public decimal MarginRightMm { get; set; }
    public int Rows { get; set; }
    public int Columns { get; set; }
    public decimal HGapMm { get; set; }
    public decimal VGapMm { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public long RowVersion { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the row, this record has a nullable RowVersion and no Id, CreatedAt or UpdatedAt, so a
/// request can be built without any of them.
/// </summary>
public sealed record UpsertA4LayoutProfileRequest(
    string Name,
    decimal PageWidthMm,
    decimal PageHeightMm,
    decimal MarginTopMm,
    decimal MarginBottomMm,
    decimal MarginLeftMm,
    decimal MarginRightMm,
    int Rows,
    int Columns,
    decimal HGapMm,
    decimal VGapMm,
    bool IsDefault,
    bool IsActive,
    long? RowVersion);
