using System.Collections.Concurrent;
using System.Data;
using Dapper;

namespace Drabeno.LocalCore.PaymentMethods;

/// <summary>
/// OKC-dışı ödeme politikası: kiracı ayarı açıksa, hangi ödeme yöntemi kodlarının
/// OKC dışı ödeme sayılacağını belirler.
/// </summary>
public static class OkcDisiPolicy
{
    private static readonly HashSet<string> AllowedClasses = new(
        new[] { "CASH", "CARD" },
        StringComparer.Ordinal);

    private static readonly IReadOnlySet<string> EmptyKods = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Davranış sınıfı CASH veya CARD ise true.
    /// </summary>
    public static bool IsAllowedClass(string? davranisSinifi) =>
        davranisSinifi is not null && AllowedClasses.Contains(davranisSinifi);

    /// <summary>
    /// Ayarlar satırı durumu: sorgu tam olarak 1 döndürürse true; satır yok veya başka değerler için false.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        CancellationToken ct)
    {
        var value = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT okc_disi_odeme_enabled FROM fiscal_integration_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        // A missing row, a NULL setting or any value other than 1 all mean the feature is off.
        return value == 1;
    }

    /// <summary>
    /// OKC-dışı satış yöntem kodlarını yükler: davranış sınıfı CASH/CARD, <c>okc_disi=1</c>,
    /// sistem tanımlı değil, aktif. Ayar kapalıysa <see cref="EmptyKods"/> döner.
    /// </summary>
    public static async Task<IReadOnlySet<string>> LoadSaleKodsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        CancellationToken ct)
    {
        if (!await IsEnabledAsync(conn, tx, tenantId, ct))
        {
            // With no codes, IsOkcDisiLeg returns false for every payment leg.
            return EmptyKods;
        }

        // The class filter here must stay in step with AllowedClasses, or loaded codes could never
        // pass IsAllowedClass.
        var kods = await conn.QueryAsync<string>(new CommandDefinition(
            @"SELECT kod FROM odeme_yontemleri
 WHERE tenant_id=@TenantId AND okc_disi=1 AND sistem_tanimli=0 AND aktif=1
   AND davranis_sinifi IN ('CASH','CARD')",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        // Codes are matched case-sensitively and duplicates collapse. Only the leg's code is
        // trimmed before lookup, so a stored code with surrounding spaces never matches.
        return kods.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Ödeme satırının OKC-dışı olup olmadığını denetler: küme boş olmamalı, kod dolu olmalı,
    /// yöntem CASH/CARD olmalı ve kırpılmış kod kümede bulunmalı.
    /// </summary>
    public static bool IsOkcDisiLeg(
        IReadOnlySet<string> saleKods,
        string? method,
        string? paymentMethodKod) =>
        saleKods.Count > 0
            && !string.IsNullOrWhiteSpace(paymentMethodKod)
            && IsAllowedClass(method)
            && saleKods.Contains(paymentMethodKod.Trim());
}
