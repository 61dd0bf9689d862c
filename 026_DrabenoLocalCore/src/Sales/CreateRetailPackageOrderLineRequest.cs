/*
 * Immutable request record for one retail package order line: product and optional variant,
 * quantity, optional unit price override, discount, scanned barcode, note, and optional
 * IkramAmount with IkramReason.
 */
using System.Text.Json;
using JsonName = System.Text.Json.Serialization.JsonPropertyNameAttribute;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Security;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Sales;

public sealed record CreateRetailPackageOrderLineRequest(
    string ProductId,
    long Quantity,
    long? UnitPriceOverride,
    long DiscountAmount,
    string? SourceBarcode,
    long? IkramAmount = null,
    string? IkramReason = null,
    string? Note = null,
    string? VariantId = null);
