/*
 * Immutable record shapes describing a kiosk cart update as a list of lines.
 */
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Kiosk;

public sealed record KioskCartUpdateRequest(IReadOnlyList<KioskCartLineInput> Lines);

/// <summary>
/// Only product id and quantity are required; the other fields default to null.
/// </summary>
public sealed record KioskCartLineInput(
    string ProductId,
    long Quantity,
    string? VariantId = null,
    IReadOnlyList<string>? ModifierOptionIds = null,
    string? Note = null,
    string? BundleGroupId = null,
    string? BundleId = null);
