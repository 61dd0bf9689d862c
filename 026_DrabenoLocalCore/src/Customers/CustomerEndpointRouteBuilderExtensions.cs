/*
 * Registers the authenticated customer read endpoints and delegates spreadsheet routes to
 * CustomerSpreadsheetEndpoints. The lookup endpoint normalizes a phone number, finds one active
 * customer in the caller's tenant, and returns that customer's active cari link, the cari balance
 * when the user holds "cari.view", and saved addresses in preference order. The list endpoint
 * returns up to 50 active customers sorted by name, optionally filtered by a folded name search or
 * by the digits in the search term. Each request opens its own connection and uses no transaction.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Customers;

public static class CustomerEndpointRouteBuilderExtensions
{
    private const int MaxListSize = 50;

    public static IEndpointRouteBuilder MapCustomerEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/customers/lookup", LookupAsync).RequireAuthorization();
        app.MapGet("/customers", ListAsync).RequireAuthorization();
        CustomerSpreadsheetEndpoints.MapCustomerSpreadsheetEndpoints(app);
        return app;
    }

    private static async Task<IResult> LookupAsync(string phone, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        // A phone that normalizes to null returns found=false before any connection is opened.
        var normalized = PhoneNormalization.Normalize(phone);
        if (normalized is null)
            return Results.Ok(new { found = false });

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // QuerySingleOrDefault throws if more than one active customer in the tenant shares the
        // normalized phone. The CariId subquery gives null when there is no active linked cari.
        var row = await conn.QuerySingleOrDefaultAsync<LookupRow>(new CommandDefinition(
            """
SELECT c.id AS "Id", c.name AS "Name", c.phone AS "Phone",
       (SELECT ch.id FROM cari_hesap ch
         WHERE ch.tenant_id=c.tenant_id AND ch.customer_id=c.id AND ch.is_active=1) AS "CariId"
  FROM customers c
 WHERE c.tenant_id=@TenantId AND c.phone_normalized=@Norm AND c.is_active=1
""",
            new { scope.TenantId, Norm = normalized }, cancellationToken: ct));
        if (row is null)
            return Results.Ok(new { found = false });

        // Sort order is the is_default flag first, then most recently used, then newest.
        // Soft-deleted addresses are excluded.
        var addresses = await conn.QueryListSafeAsync<AddressRow>(new CommandDefinition(
            """
SELECT id AS "Id", title AS "Title", address AS "Address", region AS "Region", phone AS "Phone"
  FROM customer_addresses
 WHERE customer_id=@CustomerId AND deleted_at IS NULL
 ORDER BY is_default DESC, last_used_at DESC, created_at DESC
""",
            new { CustomerId = row.Id }, cancellationToken: ct));

        // The balance stays null when there is no cari or the user lacks "cari.view". hasCari and
        // cariId are still returned in either case.
        long? balance = null;
        if (row.CariId is not null && Permissions.Has(user, "cari.view"))
            balance = await CariLedger.GetBakiyeKurusAsync(conn, null, row.CariId, ct);

        return Results.Ok(new
        {
            found = true,
            customerId = row.Id,
            customerName = row.Name,
            phone = row.Phone,
            hasCari = row.CariId is not null,
            cariId = row.CariId,
            balanceKurus = balance,
            addresses = addresses.Select((a, i) => new
            {
                id = a.Id,
                title = a.Title,
                address = a.Address,
                region = a.Region,
                phone = a.Phone,
                isDefault = i == 0
            })
        });
    }

    /// <summary>
    /// An empty or missing q lists all active customers, still capped at MaxListSize.
    /// </summary>
    private static async Task<IResult> ListAsync(string? q, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The term is trimmed, becomes null if blank, and is then folded with
        // SqlDialect.FoldSearchTerm so it can be compared against dialect.SearchFold(c.name).
        var qTrim = NormalizeOptional(q) is { } qq ? SqlDialect.FoldSearchTerm(qq) : null;
        // Digits are taken from the folded term. A pure-text term such as "Ali" gives "", and the
        // SQL's @Digits <> '' check then skips the phone match, which would otherwise be LIKE '%%'
        // and match every row.
        var qDigits = qTrim is null ? null : new string(qTrim.Where(char.IsDigit).ToArray());

        using var conn = factory.Create();
        conn.Open();

        // Only dialect-generated SQL fragments are interpolated into this string. The search text,
        // digits, tenant and limit travel as parameters. LastAddress uses the same preference
        // order as the lookup endpoint, and LastOrderAt is rendered as text by the dialect.
        var rows = await conn.QueryListSafeAsync<ListRow>(new CommandDefinition(
            $"""
SELECT c.id AS "Id", c.name AS "Name", c.phone AS "Phone", c.source AS "Source",
       (SELECT COUNT(*) FROM customer_addresses a
         WHERE a.customer_id=c.id AND a.deleted_at IS NULL) AS "AddressCount",
       (SELECT a.address FROM customer_addresses a
         WHERE a.customer_id=c.id AND a.deleted_at IS NULL
         ORDER BY a.is_default DESC, a.last_used_at DESC, a.created_at DESC
         LIMIT 1) AS "LastAddress",
       (SELECT COUNT(*) FROM restaurant_checks rc
         WHERE rc.tenant_id=c.tenant_id AND rc.customer_id=c.id) AS "OrderCount",
       {dialect.TimestampAsText("(SELECT MAX(rc.opened_at) FROM restaurant_checks rc WHERE rc.tenant_id=c.tenant_id AND rc.customer_id=c.id)")} AS "LastOrderAt",
       (SELECT ch.id FROM cari_hesap ch
         WHERE ch.tenant_id=c.tenant_id AND ch.customer_id=c.id AND ch.is_active=1) AS "CariId"
  FROM customers c
 WHERE c.tenant_id=@TenantId AND c.is_active=1
   AND (@Search IS NULL
        OR {dialect.SearchFold("c.name")} LIKE '%' || @Search || '%'
        OR (@Digits <> '' AND c.phone_normalized LIKE '%' || @Digits || '%'))
 ORDER BY c.name
 LIMIT @Limit
""",
            new { scope.TenantId, Search = qTrim, Digits = qDigits ?? string.Empty, Limit = MaxListSize }, cancellationToken: ct));

        return Results.Ok(new
        {
            data = rows.Select(r => new
            {
                id = r.Id,
                name = r.Name,
                phone = r.Phone,
                source = r.Source,
                addressCount = r.AddressCount,
                lastAddress = r.LastAddress,
                orderCount = r.OrderCount,
                lastOrderAt = r.LastOrderAt,
                hasCari = r.CariId is not null,
                cariId = r.CariId
            })
        });
    }

    /// <summary>
    /// Collapses null, empty and whitespace-only input to null, and trims everything else.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Property names match the quoted aliases in the lookup SELECT, so Dapper binds them by name.
    /// </summary>
    private sealed class LookupRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? CariId { get; set; }
    }

    private sealed class AddressRow
    {
        public string Id { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string Address { get; set; } = string.Empty;
        public string? Region { get; set; }
        public string? Phone { get; set; }
    }

    /// <summary>
    /// The count columns are long because they are filled from COUNT(*). LastOrderAt is text and is
    /// null when the customer has no checks.
    /// </summary>
    private sealed class ListRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string Source { get; set; } = string.Empty;
        public long AddressCount { get; set; }
        public string? LastAddress { get; set; }
        public long OrderCount { get; set; }
        public string? LastOrderAt { get; set; }
        public string? CariId { get; set; }
    }
}
