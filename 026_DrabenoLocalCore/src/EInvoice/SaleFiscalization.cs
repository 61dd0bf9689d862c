/*
 * The routes a sale's e-invoice can take, and the outcomes of a sale e-invoice action.
 */
namespace Drabeno.LocalCore.EInvoice;

public enum EInvoiceSaleRoute
{
    Device,
    EConnect,
    Unavailable,
}

public enum SaleEInvoiceActionOutcome
{
    Ok,
    NotFound,
    NotAllowed,
    NotSupported,
    ReasonRequired,
}
