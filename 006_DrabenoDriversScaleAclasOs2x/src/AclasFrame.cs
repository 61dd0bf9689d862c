/*
 * Holds one decoded scale frame; AtZero and DeviceTareActive test bits 0x10 and 0x20 of its status
 * byte.
 */
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.AclasOs2x;

public enum AclasFrameFlag { Stable, Unstable, OutOfRange, Unknown }

public readonly record struct AclasFrame(
    AclasFrameFlag Flag,
    decimal? WeightKg,
    string Unit,
    byte StatusByte)
{
    public bool AtZero => (StatusByte & 0x10) != 0;
    public bool DeviceTareActive => (StatusByte & 0x20) != 0;
}
