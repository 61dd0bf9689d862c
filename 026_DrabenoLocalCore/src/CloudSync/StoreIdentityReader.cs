using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync;

/// <param name="StoreId">Tenant (= cloud'daki `storeId`). Max [<see cref="StoreIdentityReader.MaxStoreIdLength"/>].</param>
/// <param name="StoreName">Görünen ad. Max [<see cref="StoreIdentityReader.MaxStoreNameLength"/>].</param>
public sealed record StoreIdentity(string StoreId, string StoreName);

/// <summary>
/// Yerel veritabanından ve yapılandırmadan <see cref="StoreIdentity"/> okur.
/// </summary>
public sealed class StoreIdentityReader
{
    /// <summary>Kimlik alanlarının üst sınırları; aşan değerler kırpılır.</summary>
    public const int MaxStoreIdLength = 64;
    public const int MaxStoreNameLength = 120;

    private readonly IDbConnectionFactory _factory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public StoreIdentityReader(IDbConnectionFactory factory, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _factory = factory;
        _config = config;
    }

    /// <summary>
    /// <see cref="StoreIdentity.StoreName"/> çözümlenebilen en özel görünen addır: önce
    /// <c>Terminal:Id</c> ayarlıysa terminalin atandığı şubenin adı, ardından tenant'ın ilk
    /// silinmemiş şubesinin adı, son olarak <c>tenants.name</c>.
    /// <c>Terminal:TenantId</c> ayarlı değilse <c>null</c> döner.
    /// </summary>
    public async Task<StoreIdentity?> ReadAsync(CancellationToken ct)
    {
        // Without a tenant id the database is never opened.
        var tenantId = _config["Terminal:TenantId"]?.Trim();
        if (string.IsNullOrEmpty(tenantId))
        {
            return null;
        }

        var terminalId = _config["Terminal:Id"]?.Trim();

        using var conn = _factory.Create();
        conn.Open();

        string? name = null;
        if (!string.IsNullOrEmpty(terminalId))
        {
            // The tenant filter keeps a terminal id that belongs to another tenant from supplying
            // a branch name.
            name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT b.name FROM terminals t JOIN branches b ON b.id = t.branch_id WHERE t.id = @Id AND t.tenant_id = @T",
                new { Id = terminalId, T = tenantId },
                cancellationToken: ct));
        }

        // A whitespace-only name counts as missing and falls through to the next source.
        if (string.IsNullOrWhiteSpace(name))
        {
            // Ordering by id after created_at keeps the pick deterministic when creation times
            // tie.
            name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT name FROM branches WHERE tenant_id = @T AND deleted_at IS NULL ORDER BY created_at, id LIMIT 1",
                new { T = tenantId },
                cancellationToken: ct));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT name FROM tenants WHERE id = @T",
                new { T = tenantId },
                cancellationToken: ct));
        }

        // The name is trimmed before clipping, so a 130-character name keeps its first 120
        // characters. The name is null when no source yields one.
        return new StoreIdentity(Clip(tenantId, MaxStoreIdLength), Clip(name?.Trim(), MaxStoreNameLength));
    }

    /// <summary>Boş değer için null; üst sınırı aşan değer baştaki <paramref name="max"/> karaktere kırpılır.</summary>
    private static string? Clip(string? value, int max) =>
        string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..max];
}
