using System.Data;
using Dapper;

namespace Drabeno.LocalCore.Loyalty;

// Satış servisinin kullandığı parçalar; servisin geri kalanı derlenene dek burada.
public sealed partial class LoyaltyRedemptionService
{
    private const string SelectColumns = """
SELECT id AS Id, tenant_id AS TenantId, sale_id AS SaleId, check_id AS CheckId, member_id AS MemberId,
       customer_id AS CustomerId, points AS Points, discount_kurus AS DiscountKurus, order_total_kurus AS OrderTotalKurus,
       reservation_id AS ReservationId, status AS Status, attempts AS Attempts
FROM loyalty_redemptions
""";

    /// <summary>Ödeme preview adımı: rezervasyonu doğrula (bulunamadı/bozuk → net hata) — İÇ yardımcı.</summary>
    public static async Task<LoyaltyRedemptionRow> LoadForSaleAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string redemptionId, string saleId, string? customerId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<LoyaltyRedemptionRow>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND id=@Id",
            new { TenantId = tenantId, Id = redemptionId }, tx, cancellationToken: ct))
            ?? throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_INVALID",
                "Puan kullanımı bulunamadı; puanı yeniden uygulayın.");
        // Check-mode redemptions are rejected here; they are resolved at check close through
        // ResolveForCheckCloseAsync.
        if (row.Status != "Reserved" || row.CheckId is not null)
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_INVALID",
                "Puan kullanımı artık geçerli değil; puanı yeniden uygulayın.");
        if (!string.Equals(row.SaleId, saleId, StringComparison.Ordinal))
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_INVALID",
                "Puan kullanımı bu satışa ait değil; puanı yeniden uygulayın.");
        // The sale's customer must equal the stored one. ReserveAsync always stores a non-empty
        // customer id, so a sale with no customer never matches.
        if (!string.Equals(row.CustomerId, customerId?.Trim(), StringComparison.Ordinal))
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_CUSTOMER",
                "Satışın müşterisi puanı kullanan müşteriyle aynı olmalı.");
        return row;
    }

    /// <summary>
    /// The status guard leaves rows that already left Reserved untouched. The affected count is not
    /// returned, so callers are not told.
    /// </summary>
    public static Task MarkAppliedAsync(IDbConnection conn, IDbTransaction tx, string tenantId, string redemptionId, DateTimeOffset now, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_redemptions SET status='Applied', updated_at=@Now WHERE tenant_id=@TenantId AND id=@Id AND status='Reserved'",
            new { TenantId = tenantId, Id = redemptionId, Now = now }, tx, cancellationToken: ct));
}
