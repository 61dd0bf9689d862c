/*
 * Holds the record types that Dapper fills from QR configuration queries, plus a value that says
 * whether a request needs a session. QrConfigRow works out where a code's menu points:
 * venue-scoped codes point to a hall, and the others point to a table.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Dapper;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    internal sealed record SessionRequirement(bool Required, string SessionId, string LineSessionRef = null)
    {
        /// <summary>
        /// Shared instance for requests that need no session; both identifiers are null.
        /// </summary>
        public static readonly SessionRequirement None = new(false, null, null);
    }

    /// <summary>
    /// Parameter names match the query's column names so Dapper can bind by constructor, and the
    /// flag columns come back as long.
    /// </summary>
    private sealed record QrConfigRow(
        string id,
        string tenant_id,
        string branch_id,
        string table_id,
        string service_user_id,
        long is_enabled,
        long auto_accept,
        string menu_id,
        long ordering_enabled,
        long service_calls_enabled,
        string scope,
        string hall_id)
    {
        public string EffectiveScope => QrScopes.Effective(scope, table_id);

        public bool IsVenue => EffectiveScope == "VENUE";

        /// <summary>
        /// Dine-in means the row has a table or is venue-scoped.
        /// </summary>
        public bool IsDineIn => table_id != null || IsVenue;

        /// <summary>
        /// For a venue, MenuTableId is null and MenuHallId carries hall_id; otherwise it is the
        /// reverse, so at most one of the two is set.
        /// </summary>
        public string MenuTableId => IsVenue ? null : table_id;

        public string MenuHallId => IsVenue ? hall_id : null;
    }

    private sealed record ExistingConfigRow(long ordering_enabled, long service_calls_enabled, string scope, string hall_id);

    private sealed record VenueTableRow(string id, string name, string hall_name);

    private sealed record PublicCategoryRow(string id, string name);
}
