/*
 * Immutable records for creating a product: the request, its result and the default units and VAT
 * rates for a new product.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Patron;

public sealed record PatronCreateProductRequest(
    string Name,
    string? Barcode,
    string Unit,
    long SalePriceMinor,
    long PurchasePriceMinor,
    int VatRateBp,
    string? CategoryId,
    string? CentralProductId,
    string? IdempotencyKey);

public sealed record PatronCreateProductResult(
    string ProductId,
    string Name,
    string Unit,
    long SalePriceMinor,
    bool AlreadyExisted);

/// <summary>
/// Pairs each default with its list of choices: DefaultUnit with Units, DefaultVatRateBp with
/// VatRates.
/// </summary>
public sealed record PatronNewProductDefaults(
    string DefaultUnit,
    IReadOnlyList<string> Units,
    int DefaultVatRateBp,
    IReadOnlyList<int> VatRates,
    string TaxMode);
