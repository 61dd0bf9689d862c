using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Masa havuzunu "hedef adet"e getiren provizyon mantigi. Etki: çağıran transaction'in
/// <c>restaurant_halls</c> / <c>restaurant_tables</c> tablolarina yazisi — cagirandan ayni
/// <c>conn</c>/<c>tx</c> gelir (baska tabloya dokunmaz). ASLA fiziksel SQLite dosyasina ATTACH ATMAZ.
/// </summary>
public static class RestaurantTableProvisioner
{
    // Otomatik adlandirma (Masa N) yalniz tam olarak bu desene uyan isimlerdir; "Teras 1" gibi
    // ozel/serbest isimler bu deseni ASLA eslestirmez → dokunulmaz, sayilmaz.
    private static readonly Regex TableNumberPattern = new(@"^Masa (\d+)$", RegexOptions.Compiled);

    /// <param name="conn">Tenant DB baglantisi (cagiranin transaction'indan gelir).</param>
    /// <param name="tx">Çağıran transaction'i — SELECT/INSERT bu transaction icinden calisir.</param>
    /// <param name="tenantId">Kapsam icin tenant.</param>
    /// <param name="branchId">Kapsam icin sube.</param>
    /// <param name="targetCount"><c>Tenant.MasaLimiti</c> — salondaki silinmemis masa hedefi.</param>
    /// <param name="now">Olusturma zamani (created_at/updated_at).</param>
    /// <returns>Salonda silinmemis hicbir masa yoksa <c>targetCount</c> kadar, gerekirse "Salon" hall'uyla
    /// birlikte olusturulur; varsa yalniz "Masa N" desenine uyan isimlerdeki mevcut masalar sayilir ve
    /// yalniz `(max sayisal N) + 1..targetCount` araligindaki eksikler olusturulur (hic yoksa 1'den
    /// baslanir). `created` yalniz olusturulan (eklenen) satir sayisi; `skipped` ise zaten var olan
    /// silinmemis masa sayisi.</returns>
    public static async Task<RestaurantTableProvisionResult> EnsureTablesAsync(
        IDbConnection conn,
        IDbTransaction tx,
        string tenantId,
        string branchId,
        int targetCount,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // 1) Salon hall'u: yoksa yeni Ulid ile olustur.
        string? hallId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT id FROM restaurant_halls
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND name = 'Salon' AND deleted_at IS NULL
            """,
            new { TenantId = tenantId, BranchId = branchId },
            transaction: tx, cancellationToken: ct));

        // A freshly created hall has no tables, so the lookup in step 2 comes back empty and
        // numbering starts at 1.
        if (hallId is null)
        {
            hallId = Ulid.NewUlid();
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_halls (id, tenant_id, branch_id, name, sort_order, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, 'Salon', 0, @Now, @Now)
                """,
                new { Id = hallId, TenantId = tenantId, BranchId = branchId, Now = now },
                transaction: tx, cancellationToken: ct));
        }

        // 2) Mevcut silinmemis masa isimleri (bu hall + tenant + sube).
        IEnumerable<string> existingNames = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT name FROM restaurant_tables
             WHERE tenant_id = @TenantId AND branch_id = @BranchId AND hall_id = @HallId AND deleted_at IS NULL
            """,
            new { TenantId = tenantId, BranchId = branchId, HallId = hallId },
            transaction: tx, cancellationToken: ct));
        // The names are materialized once because they are scanned here and counted again for the
        // skipped total, which also includes tables with custom names.
        List<string> existing = existingNames.ToList(); // materialize once

        // 3) "Masa N" desenine uyanlar arasindan max sayisal N (uymayan isimler → 0: sayilmaz/dokunulmaz).
        int maxNumber = 0;
        foreach (string name in existing)
        {
            Match m = TableNumberPattern.Match(name);
            // Digits too large for an int fail TryParse and are ignored, while "Masa 05" counts as
            // 5.
            if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > maxNumber)
            {
                maxNumber = n;
            }
        }

        // 4) (max + 1)..targetCount araligi: yalniz EKSIKLER icin INSERT; fazla masalar silinmez.
        //    Masa 1 var ve target 5 ise → 4 yeni masa (Masa 2..5). Eksik yoksa created = 0.
        int created = 0;
        // Numbering continues after the highest "Masa N", not after the table count, so gaps are
        // never filled: with "Masa 1" and "Masa 5" and a target of 5 nothing is added. Tables with
        // custom names do not reduce the number created. If targetCount is at most maxNumber, the
        // loop does not run.
        for (int number = maxNumber + 1; number <= targetCount; number++)
        {
            // SortOrder equals the number, so new tables sort by their numeral.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_tables (id, tenant_id, branch_id, hall_id, name, sort_order, is_active, created_at, updated_at)
                VALUES (@Id, @TenantId, @BranchId, @HallId, @Name, @SortOrder, 1, @Now, @Now)
                """,
                new
                {
                    Id = Ulid.NewUlid(),
                    TenantId = tenantId,
                    BranchId = branchId,
                    HallId = hallId,
                    Name = $"Masa {number}",
                    SortOrder = number,
                    Now = now
                },
                transaction: tx, cancellationToken: ct));
            // The count goes up only after the insert returns. A failing insert throws out of the
            // loop, and the rows already written stay or go with the caller's transaction.
            created++;
        }

        // skipped = zaten var olan silinmemis masa sayisi (acilis oncesi durum); created = olusturulan.
        return new RestaurantTableProvisionResult(created, existing.Count, hallId!);
    }
}

/// <param name="TablesCreated">Bu cagrida yeni olusturulan masa sayisi (<c>INSERT</c> yapilan).</param>
/// <param name="TablesSkipped">Cagri oncesinde salonda zaten var olan silinmemis masa sayisi.</param>
/// <param name="HallId">Salon hall'unun gercek id'si (mevcutsa mevcut; yoksa az once INSERT edilen).</param>
public sealed record RestaurantTableProvisionResult(int TablesCreated, int TablesSkipped, string HallId);
