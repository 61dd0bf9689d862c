/*
 * Immutable request records describe a sale's lines and payments; a payment can carry a list of
 * allocations, each holding an integer LineIndex, an optional quantity and an amount.
 */
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Only the first five values must be given; every later one defaults to null or false, except
/// VariantId, which defaults to an empty string.
/// </summary>
public sealed record CreateSaleLine(
    string ProductId,
    QuantityScaled Quantity,
    MoneyMinor? UnitPriceOverride,
    MoneyMinor DiscountAmount,
    string? SourceBarcode,
    IReadOnlyList<SelectedModifierLine>? Modifiers = null,
    string? VariantId = "",
    IReadOnlyList<string>? ModifierOptionIds = null,
    MoneyMinor? IkramAmount = null,
    string? IkramReason = null,
    string? Note = null,
    string? NameOverride = null,
    VatRateBp? VatRateOverride = null,
    string? ExternalItemRef = null,
    bool? PriceIncludesVat = null,
    bool ScaleLabel = false);

/// <summary>
/// Quantity may be null, but Amount is always required.
/// </summary>
public sealed record CreateSalePaymentAllocation(
    int LineIndex,
    QuantityScaled? Quantity,
    MoneyMinor Amount);

/// <summary>
/// Method, Amount, ChangeGiven and Reference are positional and required; Allocations defaults to
/// null, ExternallyCollected to false.
/// </summary>
public sealed record CreateSalePayment(
    string Method,
    MoneyMinor Amount,
    MoneyMinor ChangeGiven,
    string? Reference,
    string? CustomerId = null,
    string? DueDate = null,
    string? Note = null,
    IReadOnlyList<CreateSalePaymentAllocation>? Allocations = null,
    bool ExternallyCollected = false,
    string? OdenmezKisiId = null,
    string? PaymentMethodKod = null);
