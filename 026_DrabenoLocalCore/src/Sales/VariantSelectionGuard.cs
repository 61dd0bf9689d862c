using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Varyant «zorunlu» kuralı.
///
/// Kural: aktif varyantı olan bir ürün için satırda <c>variant_id</c> yoksa <b>reddedilir</b>.
/// Seçilen varyant bulunamazsa, başka ürüne aitse ya da pasifse yine reddedilir.
/// Yalnızca okur, YAZMAZ.
/// </summary>
internal static class VariantSelectionGuard
{
    public sealed record Violation(int LineIndex, string Code, string Message);

    /// <summary>
    /// Returns only the first violation in line order, with its index into lines, or null when
    /// every line passes.
    /// </summary>
    public static async Task<Violation?> FindViolationAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId,
        IReadOnlyList<(string ProductId, string? VariantId)> lines,
        Func<string, string> nameOf, CancellationToken ct)
    {
        if (lines.Count == 0) return null;

        var pIds = lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray();

        // is_active int olarak gelir — snake_case→PascalCase eşlemesi yapmadan okumak için
        // kolonlar doğrudan alias'lı. Sadece okur.
        var allVariants = (await conn.QueryAsync<VariantGuardRow>(new CommandDefinition(
            @"SELECT id AS Id, product_id AS ProductId, is_active AS IsActive
  FROM product_variants
 WHERE tenant_id=@TenantId AND product_id IN @Ids AND deleted_at IS NULL",
            new { TenantId = tenantId, Ids = pIds }, tx, cancellationToken: ct))).ToList();

        // With no live variant rows at all, only lines that name a variant can fail; the rest
        // pass.
        if (allVariants.Count == 0)
        {
            // Hiç varyant yok → satır variant_id taşıyorsa bulunamadı say, taşımıyorsa serbest geç.
            for (var i = 0; i < lines.Count; i++)
                if (!string.IsNullOrEmpty(lines[i].VariantId))
                    return new Violation(i, "VARIANT_NOT_FOUND", "Seçilen renk/beden bu üründe tanımlı değil.");
            return null;
        }

        // Variant ids are expected to be unique; a duplicate id makes ToDictionary throw.
        var byId = allVariants.ToDictionary(r => r.Id, StringComparer.Ordinal);
        // A product needs a variant only if at least one live variant is active, so a product
        // whose variants are all inactive sells without one.
        var activeByProduct = allVariants.Where(r => r.IsActive != 0).Select(r => r.ProductId)
            .ToHashSet(StringComparer.Ordinal);

        for (var i = 0; i < lines.Count; i++)
        {
            var (pid, vid) = lines[i];
            var name = nameOf(pid);

            if (string.IsNullOrEmpty(vid))
            {
                // Aktif varyantı olan bir ürünü variant_id'siz satamazsın — "sessiz yanlış
                // renk stoğu" tam da bunu engellemek için.
                if (activeByProduct.Contains(pid))
                    return new Violation(i, "VARIANT_REQUIRED", "'" + name + "' için renk/beden seçilmedi.");
                continue;
            }

            // A variant of another product in the same sale is in byId, so ownership is checked
            // separately.
            if (!byId.TryGetValue(vid, out var v) || !string.Equals(v.ProductId, pid, StringComparison.Ordinal))
                return new Violation(i, "VARIANT_NOT_FOUND", "'" + name + "' için seçilen renk/beden tanımlı değil.");
            if (v.IsActive == 0)
                return new Violation(i, "VARIANT_INACTIVE", "'" + name + "' için seçilen renk/beden satışa kapalı.");
        }
        return null;
    }

    /// <summary>
    /// SQLite returns integers as Int64, hence long.
    /// </summary>
    private sealed record VariantGuardRow(string Id, string ProductId, long IsActive);
}
