/*
 * Public records carry a save request for one category's quick-pick grid (cell position, size and
 * order per product) and a save request for the tab order; the internal classes hold the same
 * values as mutable rows.
 */
namespace Drabeno.LocalCore.Pos;

/// <summary>一個快速選擇格子的排版座標。</summary>
public sealed record PosQuickPickLayoutItem(
	string ProductId,
	long PositionX,
	long PositionY,
	long WidthUnits,
	long HeightUnits,
	long SortOrder
);

/// <summary>儲存「快速選擇」面板中某一分頁（類別）整頁的自訂排版。</summary>
public sealed record SavePosQuickPickLayoutRequest(
	string CategoryId,
	IReadOnlyList<PosQuickPickLayoutItem> Items
);

/// <summary>「快速選擇」面板標籤（類別分頁）本身的自訂排序條目。</summary>
public sealed record PosQuickPickCategoryOrderItem(string CategoryId, long SortOrder);

/// <summary>儲存「快速選擇」面板的標籤（分頁）排序。</summary>
public sealed record SavePosQuickPickCategoryOrderRequest(
	IReadOnlyList<PosQuickPickCategoryOrderItem> Items
);

/// <summary>
/// Mutable counterpart of a layout item that also carries an update stamp kept as text.
/// </summary>
internal sealed class PosQuickPickLayoutRow
{
	public string ProductId { get; set; } = string.Empty;
	public long PositionX { get; set; }
	public long PositionY { get; set; }
	/// <summary>
	/// Size defaults to one unit, so a row filled without width or height still takes one cell
	/// instead of zero.
	/// </summary>
	public long WidthUnits { get; set; } = 1;
	public long HeightUnits { get; set; } = 1;
	public long SortOrder { get; set; }
	public string UpdatedAt { get; set; } = string.Empty;
}

internal sealed class PosQuickPickCategoryOrderRow
{
	public string CategoryId { get; set; } = string.Empty;
	public long SortOrder { get; set; }
}
