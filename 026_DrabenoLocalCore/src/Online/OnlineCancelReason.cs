namespace Drabeno.LocalCore.Online;

/// <summary>The codes accepted as a cancellation reason for an online order.</summary>
public static class OnlineCancelReason
{
    /// <summary>
    /// Default is listed in All, so Normalize only ever returns a member of All.
    /// </summary>
    public const string Default = "TOO_BUSY";
    public const string PlatformNotNotifiedPrefix = "PLATFORM_NOT_NOTIFIED";
    public const string HubCancelFailedPrefix = "PROVIDER_CANCEL_FAILED";

    /// <summary>Normalizes a stored code back to a valid one — a missing or unrecognized value
    /// falls back to <see cref="Default"/> rather than failing a cancel.</summary>
    public static string Normalize(string? code)
    {
        // Trimming and upper-casing first lets " too_busy " match "TOO_BUSY"; null, blank or
        // whitespace-only input ends up as Default.
        var normalized = code?.Trim().ToUpperInvariant();
        return normalized is not null && All.Contains(normalized) ? normalized : Default;
    }

    public static readonly IReadOnlyList<string> All =
    [
        "TOO_BUSY", "ITEM_UNAVAILABLE", "CLOSED", "OUTSIDE_DELIVERY_AREA",
        "ADDRESS_INCOMPLETE_MISSTATED", "NO_COURIER", "TECHNICAL_PROBLEM",
    ];
}
