/*
 * Immutable snapshot of a device's identity, firmware, fiscal state and clock.
 */
namespace Drabeno.DeviceSdk.Fiscal
{
    public sealed record DeviceInfo(
        string Model,
        string SerialNumber,
        string FirmwareVersion,
        bool IsFiscalized,
        System.DateTimeOffset DeviceTimeUtc);
}
