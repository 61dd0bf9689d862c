/*
 * Positional record bundling refund items, payment type, card EFTPOS flag and two timeouts.
 */
using System.Collections.Generic;
namespace Drabeno.InposSidecar;
public sealed record RefundExecuteRequest(
    IReadOnlyList<SaleItemDto> Items,
    int PaymentType,
    bool OpenEftposForCard,
    uint SaleTimeoutMs,
    uint StepTimeoutMs);
