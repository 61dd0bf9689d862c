/*
 * Lists the per-platform status strings a sold-out update can carry, and the four outcomes of
 * applying a platform failure.
 */
namespace Drabeno.LocalCore.Catalog;

public static class SoldOutPlatformStatus
{
    public const string Sent = "SENT";
    public const string Pending = "PENDING";
    public const string NotSupported = "NOT_SUPPORTED";
    /// <summary>Bu kasada o kanal bilerek kapalı.</summary>
    public const string ConnectionDisabled = "CONNECTION_DISABLED";
    public const string Unmapped = "UNMAPPED";
    public const string Failed = "FAILED";
    public const string Rejected = "REJECTED";
}

public enum PlatformFailureOutcome { Applied, Duplicate, ProductUnknown, Stale }
