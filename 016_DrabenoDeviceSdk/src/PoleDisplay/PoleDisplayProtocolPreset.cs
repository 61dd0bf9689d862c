namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>
/// Bir protokol secildiginde ayarlara doldurulan varsayilan ekran degerleri.
/// </summary>
public sealed record PoleDisplayProtocolPreset(
    PoleDisplayProtocol Protocol,
    string Label,
    string Description,
    int Columns,
    int Rows,
    string DecimalSeparator,
    bool ThousandsSeparator,
    bool Numeric = false);
