namespace Drabeno.LocalCore.Sales;

/// <summary>
/// The first five fields are required; variant, modifiers, ikram, note and ScaleLabel default to
/// null.
/// </summary>
public sealed record CreateSaleLineRequest(string ProductId, long Quantity, long? UnitPriceOverride, long DiscountAmount,
    string? SourceBarcode, string? VariantId = null, List<string>? ModifierOptionIds = null,
    long? IkramAmount = null, string? IkramReason = null, string? Note = null,
    // Terazi etiketi (EAN-13 ağırlık/fiyat): miktar+tutar kuralını atlar,
    // çözülen tutar = satır toplamı olarak satılır.
    bool? ScaleLabel = null);

/// <summary>Ödemenin HANGİ satırları kapattığı. Satır konsolide (bir satır 10 adet
/// eklenmiş olabilir); ödeme birini ödeyip kalanı ödememiş olabilir.</summary>
public sealed record CreateSalePaymentAllocationRequest(int LineIndex, long? Quantity, long Amount);

/// <summary>
/// Method, Amount, ChangeGiven and Reference are required; Allocations, OdenmezKisiId and
/// PaymentMethodKod default to null when omitted.
/// </summary>
public sealed record CreateSalePaymentRequest(string Method, long Amount, long ChangeGiven, string Reference,
    string? CustomerId = null, string? DueDate = null, string? Note = null,
    List<CreateSalePaymentAllocationRequest>? Allocations = null,
    // Method=IKRAM iken zorunlu: hizmet sunan ödemez, sunulan kişi öder.
    string? OdenmezKisiId = null,
    // Birleşik tahsil kod alanı (restoranda tip seçici hep = yöntem; kart alt-kodu
    // Ingenico milli tip / mock tip.kod'u taşır). Mağaza ödemeleri null gönderir.
    string? PaymentMethodKod = null);
