/*
 * Plain data records for a pole display: content chosen by a kind, a rendered frame of rows with
 * an indicator, and connection details with a check time.
 */
namespace Drabeno.DeviceSdk.PoleDisplay;

public sealed record PoleDisplayContent
{
	/// <summary>
	/// Shared instance with only Kind set, so every other property stays null.
	/// </summary>
	public static PoleDisplayContent Idle { get; } = new()
	{
		Kind = PoleDisplayContentKind.Idle,
	};

	public PoleDisplayContentKind Kind { get; init; }
	public string? LastItemName { get; init; }
	public long? LastItemTotalMinor { get; init; }
	public long? GrandTotalMinor { get; init; }
	public string? ProductName { get; init; }
	public decimal? NetKg { get; init; }
	public long? PaidMinor { get; init; }
	public long? ChangeMinor { get; init; }
	public string? Line1 { get; init; }
	public string? Line2 { get; init; }
}

public sealed record PoleDisplayFrame(
	IReadOnlyList<string> Rows,
	PoleDisplayIndicator Indicator)
{
	public static PoleDisplayFrame Empty(int rows)
	{
		// Math.Max keeps at least one row, so a zero or negative count gives one blank row.
		var cleanRows = new string[Math.Max(1, rows)];
		// Filling with empty strings leaves no row null.
		Array.Fill(cleanRows, string.Empty);
		return new PoleDisplayFrame(cleanRows, PoleDisplayIndicator.None);
	}
}

public sealed record PoleDisplayConnectionInfo(
	string? Driver,
	string? PortName,
	int BaudRate,
	string? Protocol,
	DateTimeOffset CheckedAtUtc);
