/*
 * Carries an immutable boot flag, port number and TLS flag.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Record equality compares all three values.
/// </summary>
public sealed record WaiterLanRuntimeInfo(
    bool BootEnabled, int Port, bool TlsEnabled);
