/*
 * Manages tenant-scoped field sales price lists: the list headers, a per-product price in kuruş
 * for each list, and which customers use which list. Each write method opens its own connection
 * and transaction and confirms the list belongs to the caller's tenant, either through
 * EnsureListAsync or a tenant-filtered UPDATE. It then replaces the affected rows and writes an
 * audit entry on that same transaction before committing. GetSnapshotAsync flattens the active
 * lists into in-memory lookups, and every stored timestamp is the injected clock's UTC time in
 * round-trip "O" format.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.FieldSales;

public sealed class FieldSalesPricingService
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Single source of "now" for new list ids and every updated_at/created_at value written by
    /// this service.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly FieldSalesAuditService _audit;

    public FieldSalesPricingService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, FieldSalesAuditService audit)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _audit = audit;
    }

    /// <summary>
    /// ItemCount and CustomerCount are computed by subqueries at read time, not stored on the list
    /// row.
    /// </summary>
    public sealed record PriceListView(string Id, string Name, bool IsActive, long ItemCount, long CustomerCount);

    /// <summary>
    /// Reads without a transaction; the dialect helpers wrap the boolean column and the COUNT
    /// subqueries so each SqlDialect returns values that map onto the long properties of ListRow.
    /// </summary>
    public async Task<IReadOnlyList<PriceListView>> ListAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<ListRow>(new CommandDefinition(
            $"""
            SELECT l.id AS Id, l.name AS Name, {_dialect.BoolAsInt("l.is_active")} AS IsActive,
                   {_dialect.AsLong("(SELECT COUNT(*) FROM field_sales_price_list_items i WHERE i.price_list_id = l.id)")} AS ItemCount,
                   {_dialect.AsLong("(SELECT COUNT(*) FROM field_sales_customer_price_lists c WHERE c.price_list_id = l.id)")} AS CustomerCount
              FROM field_sales_price_lists l
             WHERE l.tenant_id = @TenantId
             ORDER BY l.name
            """,
            new { scope.TenantId }, cancellationToken: ct));
        // Any nonzero stored flag counts as active.
        return rows.Select(r => new PriceListView(r.Id, r.Name, r.IsActive != 0, r.ItemCount, r.CustomerCount)).ToList();
    }

    /// <summary>
    /// A null or whitespace id creates a new list; any other id updates an existing one in the
    /// caller's tenant.
    /// </summary>
    public async Task<PriceListView> SaveListAsync(AuthenticatedScope scope, string? id, string name, bool isActive, CancellationToken ct)
    {
        // Trimming happens before the length check, so "  Toptan  " is stored as "Toptan" (6
        // characters), and an all-space name becomes empty and is rejected.
        name = (name ?? "").Trim();
        // Validation runs before any connection is opened, so an invalid name never touches the
        // database.
        if (name.Length is > 100 or 0) throw new FieldSalesValidationException("Liste adı 1–100 karakter olmalı.", "FIELD_SALES_INVALID_PRICE_LIST");
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        if (string.IsNullOrWhiteSpace(id))
        {
            // The id is built from the same instant that becomes created_at and updated_at.
            id = Ulid.NewUlid(now);
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO field_sales_price_lists (id, tenant_id, name, is_active, created_at, updated_at) VALUES (@Id, @TenantId, @Name, @Active, @Now, @Now)",
                new { Id = id, scope.TenantId, Name = name, Active = isActive ? 1 : 0, Now = now.ToString("O") }, tx, cancellationToken: ct));
        }
        else
        {
            var rows = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE field_sales_price_lists SET name = @Name, is_active = @Active, updated_at = @Now WHERE id = @Id AND tenant_id = @TenantId",
                new { Id = id, scope.TenantId, Name = name, Active = isActive ? 1 : 0, Now = now.ToString("O") }, tx, cancellationToken: ct));
            // The UPDATE also filters on tenant_id, so an id from another tenant affects 0 rows
            // and is reported as not found. The transaction is then disposed without being
            // committed.
            if (rows == 0) throw new FieldSalesValidationException("Fiyat listesi bulunamadı.", code: "FIELD_SALES_PRICE_LIST_NOT_FOUND", httpStatus: 404);
        }
        // The audit entry is written on the same transaction, so the save and its audit row commit
        // together or not at all.
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "PRICE_LIST_SAVED", "field_sales_price_list", id, null, JsonSerializer.Serialize(new { name, isActive })), ct);
        tx.Commit();
        // After the commit, the whole tenant listing is read again so the returned view carries
        // current counts. First throws if the row is no longer there at that moment.
        var list = await ListAsync(scope, ct);
        return list.First(l => l.Id == id);
    }

    public sealed record PriceListItemView(string ProductId, string? ProductName, long PriceKurus, long BasePriceKurus);

    public async Task<IReadOnlyList<PriceListItemView>> GetItemsAsync(AuthenticatedScope scope, string listId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Checks tenant ownership here because the item query below filters only by list id.
        await EnsureListAsync(conn, null, scope, listId, ct);
        // The LEFT JOINs keep items whose product row is missing. Base price comes from the
        // caller's branch price if one exists and is not soft-deleted, otherwise from the
        // product's sale price, otherwise 0. For example, branch 1250 and product 1400 give 1250,
        // no branch row gives 1400, and a missing product gives 0.
        var rows = await conn.QueryAsync<ItemRow>(new CommandDefinition(
            """
            SELECT i.product_id AS ProductId, p.name AS ProductName, i.price_kurus AS PriceKurus,
                   COALESCE(bp.sale_price, p.sale_price, 0) AS BasePriceKurus
              FROM field_sales_price_list_items i
              LEFT JOIN products p ON p.id = i.product_id
              LEFT JOIN branch_prices bp ON bp.product_id = i.product_id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
             WHERE i.price_list_id = @ListId
             ORDER BY p.name
            """,
            new { ListId = listId, scope.BranchId }, cancellationToken: ct));
        return rows.Select(r => new PriceListItemView(r.ProductId, r.ProductName, r.PriceKurus, r.BasePriceKurus)).ToList();
    }

    public sealed record PriceListItemInput(string ProductId, long PriceKurus);

    /// <summary>
    /// Replaces the list's entire item set; an empty input clears all items from the list.
    /// </summary>
    public async Task SetItemsAsync(AuthenticatedScope scope, string listId, IReadOnlyList<PriceListItemInput> items, CancellationToken ct)
    {
        if (items.Any(i => i.PriceKurus < 0)) throw new FieldSalesValidationException("Fiyat negatif olamaz.", "FIELD_SALES_INVALID_PRICE");
        // Duplicate product ids collapse to their last entry, so [(A,100),(A,120)] saves A at 120.
        var distinct = items.GroupBy(i => i.ProductId).Select(g => g.Last()).ToList();
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        await EnsureListAsync(conn, tx, scope, listId, ct);
        if (distinct.Count > 0)
        {
            // The count of live tenant products must equal the number of distinct ids, so if any
            // id is missing, deleted or in another tenant, the whole call fails. For example, 3
            // ids with 2 found gives a 404 before anything is deleted.
            var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products WHERE tenant_id = @TenantId AND id IN @Ids AND deleted_at IS NULL",
                new { scope.TenantId, Ids = distinct.Select(i => i.ProductId).ToList() }, tx, cancellationToken: ct));
            if (found != distinct.Count) throw new FieldSalesValidationException("Listedeki ürünlerden biri bulunamadı.", code: "FIELD_SALES_PRODUCT_NOT_FOUND", httpStatus: 404);
        }
        // Delete-then-insert inside one transaction, so readers see either the old set or the new
        // one.
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM field_sales_price_list_items WHERE price_list_id = @ListId", new { ListId = listId }, tx, cancellationToken: ct));
        foreach (var item in distinct)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO field_sales_price_list_items (price_list_id, product_id, price_kurus, updated_at) VALUES (@ListId, @ProductId, @Price, @Now)",
                new { ListId = listId, item.ProductId, Price = item.PriceKurus, Now = now.ToString("O") }, tx, cancellationToken: ct));
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "PRICE_LIST_ITEMS_SAVED", "field_sales_price_list", listId, null, JsonSerializer.Serialize(new { count = distinct.Count })), ct);
        tx.Commit();
    }

    public async Task<IReadOnlyList<string>> GetCustomersAsync(AuthenticatedScope scope, string listId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        await EnsureListAsync(conn, null, scope, listId, ct);
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT customer_id FROM field_sales_customer_price_lists WHERE tenant_id = @TenantId AND price_list_id = @ListId",
            new { scope.TenantId, ListId = listId }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Makes the given customers exactly the set assigned to this list; blank ids are dropped and
    /// duplicates removed by ordinal comparison.
    /// </summary>
    public async Task SetCustomersAsync(AuthenticatedScope scope, string listId, IReadOnlyList<string> customerIds, CancellationToken ct)
    {
        var distinct = customerIds.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList();
        var now = _clock.GetUtcNow();
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        await EnsureListAsync(conn, tx, scope, listId, ct);
        if (distinct.Count > 0)
        {
            var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM cari_hesap WHERE tenant_id = @TenantId AND id IN @Ids",
                new { scope.TenantId, Ids = distinct }, tx, cancellationToken: ct));
            if (found != distinct.Count) throw new FieldSalesValidationException("Müşterilerden biri bulunamadı.", code: "FIELD_SALES_CUSTOMER_NOT_FOUND", httpStatus: 404);
            // Removes these customers from any other list first, so after commit each of them is
            // linked only to this list.
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM field_sales_customer_price_lists WHERE tenant_id = @TenantId AND customer_id IN @Ids",
                new { scope.TenantId, Ids = distinct }, tx, cancellationToken: ct));
        }
        // Customers previously on this list but absent from the new set lose their assignment. An
        // empty input skips the validation and just clears the list.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM field_sales_customer_price_lists WHERE tenant_id = @TenantId AND price_list_id = @ListId",
            new { scope.TenantId, ListId = listId }, tx, cancellationToken: ct));
        foreach (var customerId in distinct)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO field_sales_customer_price_lists (tenant_id, customer_id, price_list_id, updated_at) VALUES (@TenantId, @CustomerId, @ListId, @Now)",
                new { scope.TenantId, CustomerId = customerId, ListId = listId, Now = now.ToString("O") }, tx, cancellationToken: ct));
        await _audit.WriteWithinAsync(conn, tx, new FieldSalesAuditService.Entry(scope.TenantId, scope.BranchId, scope.UserId, "PRICE_LIST_CUSTOMERS_SAVED", "field_sales_price_list", listId, null, JsonSerializer.Serialize(new { count = distinct.Count })), ct);
        tx.Commit();
    }

    /// <summary>
    /// Lists maps list id to a map of product id to price; CustomerLists maps customer id to list
    /// id.
    /// </summary>
    public sealed record PricingSnapshot(IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> Lists, IReadOnlyDictionary<string, string> CustomerLists);

    public async Task<PricingSnapshot> GetSnapshotAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Only items of active lists in the tenant are included, so a list with no items has no
        // entry in Lists even if customers are assigned to it.
        var items = await conn.QueryAsync<SnapshotItemRow>(new CommandDefinition(
            """
            SELECT i.price_list_id AS ListId, i.product_id AS ProductId, i.price_kurus AS Price
              FROM field_sales_price_list_items i
              JOIN field_sales_price_lists l ON l.id = i.price_list_id AND l.tenant_id = @TenantId AND l.is_active = 1
            """,
            new { scope.TenantId }, cancellationToken: ct));
        // Assignments to inactive lists are dropped here, so such customers have no entry in
        // CustomerLists.
        var customers = await conn.QueryAsync<SnapshotCustomerRow>(new CommandDefinition(
            """
            SELECT c.customer_id AS CustomerId, c.price_list_id AS ListId
              FROM field_sales_customer_price_lists c
              JOIN field_sales_price_lists l ON l.id = c.price_list_id AND l.is_active = 1
             WHERE c.tenant_id = @TenantId
            """,
            new { scope.TenantId }, cancellationToken: ct));
        var actingLists = items.GroupBy(i => i.ListId).ToDictionary(
            g => g.Key,
            g => (IReadOnlyDictionary<string, long>)g.ToDictionary(i => i.ProductId, i => i.Price));
        // ToDictionary throws if a customer has rows for two active lists. SetCustomersAsync keeps
        // one row per customer by removing a customer's other assignments before linking.
        var actingCustomers = customers.ToDictionary(c => c.CustomerId, c => c.ListId);
        return new PricingSnapshot(actingLists, actingCustomers);
    }

    /// <summary>
    /// Throws a 404 validation error unless the list exists in the caller's tenant. The caller's
    /// transaction is passed through when there is one, so the check runs on the same transaction
    /// as the writes that follow.
    /// </summary>
    private static async Task EnsureListAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string listId, CancellationToken ct)
    {
        var found = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM field_sales_price_lists WHERE id = @Id AND tenant_id = @TenantId",
            new { Id = listId, scope.TenantId }, tx, cancellationToken: ct));
        if (found == 0) throw new FieldSalesValidationException("Fiyat listesi bulunamadı.", code: "FIELD_SALES_PRICE_LIST_NOT_FOUND", httpStatus: 404);
    }

    /// <summary>
    /// Mutable row classes for Dapper column mapping; IsActive is read as a number and converted to
    /// bool in ListAsync.
    /// </summary>
    private sealed class ListRow { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public long IsActive { get; set; } public long ItemCount { get; set; } public long CustomerCount { get; set; } }
    private sealed class ItemRow { public string ProductId { get; set; } = ""; public string? ProductName { get; set; } public long PriceKurus { get; set; } public long BasePriceKurus { get; set; } }
    private sealed class SnapshotItemRow { public string ListId { get; set; } = ""; public string ProductId { get; set; } = ""; public long Price { get; set; } }
    private sealed class SnapshotCustomerRow { public string CustomerId { get; set; } = ""; public string ListId { get; set; } = ""; }
}
