namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Optional body for POST /sales/{id}/cancel. The cashier attests whether the
/// card refund was completed on the external terminal OUTSIDE this system (the
/// host app cannot automate the external POS). true → cancel pending-refund,
/// false → leave pending, null/omitted → unset (back-compat; treated like false
/// for the pending-refund decision, but NOT counted as an unverified refund).
/// </summary>
public sealed record CancelSaleRequest(bool? ExternalCardRefunded = null);
