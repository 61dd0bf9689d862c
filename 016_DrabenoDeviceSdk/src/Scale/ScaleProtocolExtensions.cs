/*
 * Marks scale protocols as polled; only the three listed members return true.
 */
namespace Drabeno.DeviceSdk.Scale;

public static class ScaleProtocolExtensions
{
    public static bool IsPolled(this ScaleProtocol protocol) =>
        protocol is ScaleProtocol.CasPolled or ScaleProtocol.ModbusRtu or ScaleProtocol.ModbusAscii;
}
