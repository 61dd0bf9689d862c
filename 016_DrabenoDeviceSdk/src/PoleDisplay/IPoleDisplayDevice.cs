namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>
/// Musteri gostergesi surucusu: once OpenAsync, sonra kareler; Close portu birakir.
/// </summary>
public interface IPoleDisplayDevice : IDisposable
{
	string DriverKey { get; }
	bool IsOpen { get; }
	Task OpenAsync(CancellationToken ct);
	Task ShowAsync(PoleDisplayFrame frame, CancellationToken ct);
	Task ClearAsync(CancellationToken ct);
	Task SendRawAsync(byte[] data, CancellationToken ct);
	void Close();
}

/// <summary>
/// Drivers and presets name some protocols differently; those names are aliases.
/// </summary>
public enum PoleDisplayProtocol
{
	EscPos,
	Cd5220,
	Aedex,
	/// <summary>
	/// Numeric LED display: one line of digits with indicator lamps.
	/// </summary>
	Led8,
	Custom,
	Epson = EscPos,
	Partner = Cd5220,
	VfdClear = Led8,
	/// <summary>
	/// 015's name for the same numeric LED commands (ESC s lamp, ESC Q A digits, CR).
	/// </summary>
	LogicControls = Led8
}

public enum PoleDisplayCharset
{
	Ascii,
	Cp857,
	Cp437,
	Cp1254,
	/// <summary>
	/// 015's name for Cp1254 (it encodes with Windows-1254).
	/// </summary>
	Utf8TrFallback = Cp1254
}

public enum PoleDisplayParity
{
	None,
	Odd,
	Even
}

public enum PoleDisplayContentKind
{
	Idle,
	Sale,
	Weighing,
	Paid,
	Message,
	Paying = Message
}

/// <summary>
/// Lamp lit under the numeric display.
/// </summary>
public enum PoleDisplayIndicator
{
	None,
	Price,
	Total,
	Collect,
	Change
}
