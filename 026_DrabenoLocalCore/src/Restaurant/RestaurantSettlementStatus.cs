namespace Drabeno.LocalCore.Restaurant;

/// <summary>Adisyonun ödeme durumu (restaurant_checks.settlement_status değerleri).</summary>
public enum RestaurantSettlementStatus
{
    Unpaid,
    PartiallyPaid,
    Paid,
}
