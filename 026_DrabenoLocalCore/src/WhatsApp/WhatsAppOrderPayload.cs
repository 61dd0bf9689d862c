using System.Collections.Generic;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Sohbet taslağından gelen sipariş gövdesi; <c>WhatsAppMarketplaceProvider</c> bunu normalize siparişe çevirir.
/// </summary>
public sealed class WhatsAppOrderPayload
{
    /// <summary>Makine tarafından üretilen taslak kimliği; normalize siparişin dış sipariş kimliği olur.</summary>
    public string DraftId { get; set; } = string.Empty;
    /// <summary>"DELIVERY" veya "PICKUP".</summary>
    public string OrderType { get; set; } = "DELIVERY";
    /// <summary>"CASH" (kapıda nakit) veya "CARD" (kapıda kart).</summary>
    public string PaymentMethod { get; set; } = "CASH";
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? DeliveryRegion { get; set; }
    /// <summary>
    /// Minor currency units. The provider replaces this with 0 for PICKUP orders.
    /// </summary>
    public long DeliveryFeeMinor { get; set; }
    /// <summary>
    /// Becomes the normalized gross total as sent. It is never rebuilt from the items and the fee.
    /// </summary>
    public long TotalMinor { get; set; }
    /// <summary>Müşteri notu (ör. "kapı çalmayın").</summary>
    public string? CustomerNote { get; set; }
    public List<WhatsAppOrderItem> Items { get; set; } = new();
}

public sealed class WhatsAppOrderItem
{
    public string ProductId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Copied to the normalized item unchanged. Modifiers carry no quantity and are normalized with
    /// a fixed 1000.
    /// </summary>
    public long Quantity { get; set; }
    public long UnitPriceMinor { get; set; }
    /// <summary>
    /// The normalized items subtotal is the sum of these values, not unit price times quantity.
    /// </summary>
    public long TotalPriceMinor { get; set; }
    public string? Note { get; set; }
    public List<WhatsAppOrderModifier> Modifiers { get; set; } = new();
}

public sealed class WhatsAppOrderModifier
{
    public string OptionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long UnitPriceMinor { get; set; }
}
