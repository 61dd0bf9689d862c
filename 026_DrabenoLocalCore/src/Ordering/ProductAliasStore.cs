/*
 * Keeps per-tenant product aliases. Listing joins each alias to its live product. Adding validates
 * the text and source, then checks the product and any existing normalized alias before inserting,
 * all in one transaction. Deleting removes one alias row by id. Every query filters on the scope's
 * TenantId, so ids from another tenant behave as missing. The trimmed text is stored and shown,
 * while the duplicate check compares the separate alias_norm column.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Ordering;

/// <summary>Takma ad ekleme sonucu.</summary>
public enum ProductAliasAddOutcome
{
    /// <summary>
    /// Returned before any database work when the alias length or the source fails validation.
    /// </summary>
    Invalid,
    Added,
    Duplicate,
    ProductNotFound,
}

/// <param name="Id">Alias kaydı id'si.</param>
/// <param name="ProductId">Ürünün id'si.</param>
/// <param name="ProductName">Ürün adı (ekranda JOIN).</param>
/// <param name="Alias">Kullanıcının yazdığı görüntü biçimindeki alias.</param>
/// <param name="Source"><c>MANUAL</c> veya <c>LEARNED</c>.</param>
/// <param name="CreatedAt">Oluşma zamanı (metin biçiminde).</param>
public sealed record ProductAliasView(
    string Id,
    string ProductId,
    string ProductName,
    string Alias,
    string Source,
    string CreatedAt);

/// <summary>Ürün takma adları (alias) deposu. Her metodta ilk parametre
/// AuthenticatedScope'tur; tüm işlemler tenant sınırlıdır. Aynı ürünün aynı
/// normalize alias'ı tekrar eklenemez.</summary>
public sealed class ProductAliasStore
{
    /// <summary>Takma ad uzunluk sınırları (trim sonrası); normalize biçim de
    /// en az MinLength olmalıdır.</summary>
    public const int MinLength = 2;
    /// <summary>
    /// Both bounds are inclusive and apply to the trimmed text: "a" is rejected, and a 60-character
    /// alias is accepted.
    /// </summary>
    public const int MaxLength = 60;

    /// <summary>Geçerli alias kaynakları.</summary>
    public static readonly string[] Sources = ["MANUAL", "LEARNED"];

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Gives both created_at and the new id, so the two come from the same instant.
    /// </summary>
    private readonly TimeProvider _clock;

    public ProductAliasStore(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    /// <summary>Tüm takma adlar (productId verilirse o ürüne ait olanlar).</summary>
    public async Task<IReadOnlyList<ProductAliasView>> ListAsync(
        AuthenticatedScope scope, string? productId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // A null or blank productId drops this filter and lists every alias of the tenant;
        // otherwise the trimmed id is bound.
        var productFilter = string.IsNullOrWhiteSpace(productId)
            ? string.Empty
            : " AND a.product_id=@ProductId";
        // The JOIN hides aliases whose product is soft-deleted or belongs to another tenant.
        // Ordering by name, then alias, then id keeps the output stable when names repeat.
        var rows = await SafeListQuery.QueryListSafeAsync<Row>(conn,
            new CommandDefinition($$"""
                SELECT a.id, a.product_id, p.name AS product_name, a.alias, a.source, {{_dialect.TimestampAsText("a.created_at")}} AS created_at
                  FROM product_aliases a
                  JOIN products p ON p.id = a.product_id AND p.tenant_id = a.tenant_id AND p.deleted_at IS NULL
                 WHERE a.tenant_id=@TenantId{{productFilter}}
                 ORDER BY p.name, a.alias, a.id
                """, new { scope.TenantId, ProductId = productId?.Trim() }, cancellationToken: ct));
        // Row's lowercase member names match the SQL column aliases so Dapper can bind them; here
        // they are copied into the public view.
        return rows.Select(r => new ProductAliasView(r.id, r.product_id, r.product_name, r.alias, r.source, r.created_at))
            .ToList();
    }

    /// <summary>Ürüne takma ad ekler; aynı ürünün aynı normalize alias'ı varsa
    /// Duplicate. ProductNotFound - verilen ürün bu tenant'ta yok. Invalid -
    /// uzunluk/boşluk/kaynak reddi.</summary>
    public async Task<(ProductAliasAddOutcome Outcome, ProductAliasView? Alias)> AddAsync(
        AuthenticatedScope scope, string productId, string alias, string? source, CancellationToken ct)
    {
        // A null alias becomes empty and then fails the length check below.
        var trimmed = (alias ?? string.Empty).Trim();
        var norm = TurkishText.Normalize(trimmed);
        // A missing source defaults to MANUAL, and " learned " becomes LEARNED. Anything outside
        // Sources, such as "AUTO", leads to Invalid.
        var src = string.IsNullOrWhiteSpace(source) ? "MANUAL" : source.Trim().ToUpperInvariant();
        // The normalized length is checked too, so text that trims to two characters but
        // normalizes shorter is still rejected.
        if (trimmed.Length < MinLength || trimmed.Length > MaxLength || norm.Length < MinLength
            || !Sources.Contains(src))
        {
            return (ProductAliasAddOutcome.Invalid, null);
        }
        using var conn = _factory.Create();
        conn.Open();
        // The product lookup, duplicate count and insert share this transaction, and each early
        // return rolls it back explicitly.
        using var tx = conn.BeginTransaction();
        var productName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT name FROM products WHERE id=@ProductId AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { ProductId = productId, scope.TenantId }, transaction: tx, cancellationToken: ct));
        // Unknown, soft-deleted and other-tenant product ids all end here.
        if (productName is null)
        {
            tx.Rollback();
            return (ProductAliasAddOutcome.ProductNotFound, null);
        }
        // Duplicates are judged on alias_norm within the same product only, so one alias may
        // belong to several products.
        var duplicate = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM product_aliases WHERE tenant_id=@TenantId AND alias_norm=@Norm AND product_id=@ProductId",
            new { scope.TenantId, Norm = norm, ProductId = productId }, transaction: tx, cancellationToken: ct));
        if (duplicate > 0)
        {
            tx.Rollback();
            return (ProductAliasAddOutcome.Duplicate, null);
        }

        var now = _clock.GetUtcNow();
        // The id is a ULID built from the same instant that is stored as created_at.
        var id = Ulid.NewUlid(now).ToString();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO product_aliases (id, tenant_id, product_id, alias, alias_norm, source, created_by_user_id, created_at)
            VALUES (@Id, @TenantId, @ProductId, @Alias, @Norm, @Source, @UserId, @Now)
            """,
            new { Id = id, scope.TenantId, ProductId = productId, Alias = trimmed, Norm = norm,
                  Source = src, UserId = scope.UserId, Now = now },
            transaction: tx, cancellationToken: ct));
        tx.Commit();
        // The view reuses the product name read earlier and formats the timestamp with "O" instead
        // of reading the row back.
        return (ProductAliasAddOutcome.Added, new ProductAliasView(id, productId, productName, trimmed, src, now.ToString("O")));
    }

    /// <summary>Alias'ı tenant sınırlı olarak siler. Başarılıysa true.</summary>
    public async Task<bool> DeleteAsync(AuthenticatedScope scope, string id, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Because of the tenant condition, an id from another tenant deletes nothing and the
        // method returns false.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM product_aliases WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = id, scope.TenantId }, cancellationToken: ct));
        return affected > 0;
    }

    private sealed record Row(string id, string product_id, string product_name, string alias, string source,
        string created_at);
}
