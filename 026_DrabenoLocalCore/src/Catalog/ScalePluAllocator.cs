using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Terazi PLU'su tahsis edici. Ürünlerde ve terazi atamalarında kullanılan
/// PLU'ları yükler; önce kullanılan en yüksek değerin üzerinden ilerler, azami
/// değere ulaşınca baştan başlayarak boş bir PLU arar.
/// </summary>
public sealed class ScalePluAllocator
{
    private readonly HashSet<long> _used;
    private readonly long _limit;
    private long _top;

    private ScalePluAllocator(HashSet<long> used, int maxDigits, long highWater)
    {
        _used = used;
        // This is the highest PLU with maxDigits digits; for example, 5 digits gives 99999.
        _limit = (long)Math.Pow(10, maxDigits) - 1;
        // Used values above the limit are ignored so they don't stop sequential allocation.
        // Example: used {12, 250000}, 5 digits and highWater 40 give _top = 40.
        _top = Math.Max(highWater, used.Where(v => v <= _limit).DefaultIfEmpty(0).Max());
    }

    public static async Task<ScalePluAllocator> LoadAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, int maxDigits, CancellationToken ct,
        long highWater = 0)
    {
        // Clamping to 9 digits keeps Math.Pow exact and the limit inside a long.
        var digits = Math.Clamp(maxDigits, 1, 9);

        var plus = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT scale_plu FROM products WHERE tenant_id=@TenantId AND scale_plu IS NOT NULL
            UNION ALL
            SELECT plu FROM product_scale_assignments WHERE tenant_id=@TenantId
            """,
            new { TenantId = tenantId }, tx, cancellationToken: ct));

        var used = new HashSet<long>();
        foreach (var raw in plus)
        {
            if (raw is null) continue;
            // Leading zeros are removed, so "00123" and "123" count as one PLU. An all-zero value
            // becomes empty and is never recorded.
            var value = raw.Trim().TrimStart('0');
            // More than 18 digits could overflow long.Parse, so such values are skipped.
            if (value.Length == 0 || value.Length > 18 || !value.All(char.IsDigit)) continue;
            used.Add(long.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        return new ScalePluAllocator(used, digits, Math.Max(0, highWater));
    }

    /// <summary>
    /// Açıkça verilen PLU'yu kullanılmış olarak işaretler; zaten kullanılıyorsa
    /// false döner. Sayısal olmayan değerler denetlenmeden kabul edilir.
    /// </summary>
    public bool Reserve(string plu)
    {
        var value = plu.Trim().TrimStart('0');
        // Non-numeric or all-zero input is accepted without being recorded.
        if (value.Length == 0 || value.Length > 18 || !value.All(char.IsDigit)) return true;
        var parsed = long.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (!_used.Add(parsed)) return false;
        // _top only moves up and only inside the limit.
        if (parsed <= _limit && parsed > _top) _top = parsed;
        return true;
    }

    /// <summary>
    /// Bir sonraki kullanım dışı PLU'yu döner; <c>null</c> = PLU alanı tükenmiş.
    /// </summary>
    public string? Next()
    {
        // The allocator counts upward past the highest value first. Once the limit is reached it
        // scans from 1 for gaps. Zero is never issued.
        if (_top < _limit)
        {
            _top++;
            _used.Add(_top);
            return _top.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // This scan costs up to _limit steps on every call once the counter reaches the limit.
        for (long value = 1; value <= _limit; value++)
        {
            if (_used.Add(value))
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return null;
    }
}

/// <summary>
/// Terazi PLU'su için tenant başına sayaç (<c>tenant_sequences</c>,
/// sequence_key = SCALE_PLU). Sayaç yalnızca artar.
/// </summary>
public static class ScalePluSequence
{
    public const string Key = "SCALE_PLU";

    /// <summary>
    /// Sayaç satırını yoksa oluşturur, varsa günceller ve son değeri döner.
    /// </summary>
    public static async Task<long> LockAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // The upsert writes the row even when it already exists. That holds a write on it until
        // the transaction ends, and last_value is never changed here.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO tenant_sequences (tenant_id, sequence_key, last_value, updated_at)
            VALUES (@TenantId, @Key, 0, @Now)
            ON CONFLICT (tenant_id, sequence_key)
            DO UPDATE SET updated_at = @Now
            RETURNING last_value
            """,
            new { TenantId = tenantId, Key = Key, Now = now }, tx, cancellationToken: ct));
    }

    public static async Task<long> PeekAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, CancellationToken ct)
    {
        // A missing counter row reads as 0 and is not created.
        return await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT last_value FROM tenant_sequences WHERE tenant_id=@TenantId AND sequence_key=@Key",
            new { TenantId = tenantId, Key = Key }, tx, cancellationToken: ct)) ?? 0;
    }

    /// <summary>
    /// PLU sayısal olarak çözülebiliyorsa sayacı en az o değere yükseltir.
    /// </summary>
    public static async Task AdvanceAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string plu, DateTimeOffset now, CancellationToken ct)
    {
        // A PLU that TryParsePlu rejects leaves the counter unchanged.
        if (!WeightedProductBarcode.TryParsePlu(plu, out var value, out _))
            return;
        // The CASE keeps the counter from ever going down. If no counter row exists yet, nothing
        // is updated, so LockAsync must have created it first.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE tenant_sequences
               SET last_value = CASE WHEN last_value < @Value THEN @Value ELSE last_value END,
                   updated_at = @Now
             WHERE tenant_id=@TenantId AND sequence_key=@Key
            """,
            new { TenantId = tenantId, Key = Key, Value = (long)value, Now = now }, tx, cancellationToken: ct));
    }
}
