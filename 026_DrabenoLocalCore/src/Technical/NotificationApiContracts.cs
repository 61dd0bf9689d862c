/*
 * Defines data shapes for the order caller display settings: two immutable request records and one
 * mutable row class. The settings request sends the token-free fields, while the token arrives in
 * its own request record and is kept alongside the settings in the row.
 */
namespace Drabeno.LocalCore.Technical
{
    /// <summary>
    /// Each display flag is nullable and defaults to null, so a caller may leave any of them out.
    /// </summary>
    public sealed record OrderCallerDisplaySettingsRequest(
        bool Enabled,
        string BaseUrl,
        string ProviderCode,
        string Mode,
        bool? ShowCustomerName = null,
        bool? ShowOrderNumber = null,
        bool? ShowTableName = null,
        bool? ShowPackageBadge = null,
        bool? ShowOrderTime = null,
        bool? ShowPackageOrders = null,
        bool? AnnouncePackageOrders = null);

    public sealed record OrderCallerDisplayTokenRequest(string ApiToken);

    internal sealed class OrderCallerDisplaySettingsRow
    {
        public bool? Enabled { get; set; }
        public string? BaseUrl { get; set; }
        public string? ProviderCode { get; set; }
        public string? Mode { get; set; }
        public string? ApiToken { get; set; }
        /// <summary>
        /// The row holds these flags as long values, not bools, and a new row starts with each one
        /// at 1.
        /// </summary>
        public long ShowCustomerName { get; set; } = 1;
        public long ShowOrderNumber { get; set; } = 1;
        public long ShowTableName { get; set; } = 1;
        public long ShowPackageBadge { get; set; } = 1;
        public long ShowOrderTime { get; set; } = 1;
        public long ShowPackageOrders { get; set; } = 1;
        public long AnnouncePackageOrders { get; set; } = 1;
    }
}
