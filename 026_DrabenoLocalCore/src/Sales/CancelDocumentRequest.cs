using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Drabeno.LocalCore.Auth;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Façade-shaped cancel DTO mirroring <see cref="CreateSaleRequest"/>. The caller
/// re-supplies the original sale's lines plus a <see cref="Reason"/>; the controller
/// stamps tenant/branch/terminal/user from the authenticated scope and dispatches a
/// <see cref="CancelDocumentCommand"/> through the pipeline.
/// </summary>
public sealed record CancelDocumentRequest(
    [Required, StringLength(64)] string ShiftId,
    [Required, Range(0, long.MaxValue)] long TotalDiscount,
    [Required] List<CreateSaleLineRequest> Lines,
    string? Reason = null)
{
    /// <summary>
    /// Tenant, branch, terminal and user are taken only from the authenticated scope, never from
    /// the request body, so the command always carries the caller's own identity. A missing price
    /// override stays null, meaning no override, while a missing VariantId becomes an empty string.
    /// </summary>
    public CancelDocumentCommand ToCommand(string idempotencyKey, AuthenticatedScope scope) => new(
        IdempotencyKey: idempotencyKey,
        TenantId: scope.TenantId,
        BranchId: scope.BranchId,
        TerminalId: scope.TerminalId,
        UserId: scope.UserId,
        ShiftId: ShiftId,
        TotalDiscount: new MoneyMinor(TotalDiscount),
        Lines: Lines.Select(l => new CancelDocumentLine(
            ProductId: l.ProductId,
            Quantity: new QuantityScaled(l.Quantity),
            UnitPriceOverride: l.UnitPriceOverride.HasValue ? new MoneyMinor(l.UnitPriceOverride.Value) : null,
            DiscountAmount: new MoneyMinor(l.DiscountAmount),
            SourceBarcode: l.SourceBarcode,
            VariantId: l.VariantId ?? "")).ToList(),
        Reason: Reason);
}
