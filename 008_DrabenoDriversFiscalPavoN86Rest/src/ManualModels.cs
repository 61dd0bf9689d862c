/*
 * Declares two immutable positional records for the fiscal driver: one gathers everything an
 * add-payment request carries, the other holds a returnable sale's identifiers, status, items,
 * payments and financial documents.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest
{
    /// <summary>
    /// Callers may omit the trailing flags; each then defaults to false, except SkipAmountCash,
    /// which defaults to true, and FinalizeAndReturnSale, which stays null.
    /// </summary>
    public sealed record PavoAddPaymentRequest(
        string RefererApp,
        string RefererAppVersion,
        string SaleNumber,
        string OrderNo,
        decimal GrossPrice,
        IReadOnlyList<PavoPaymentInformation> PaymentInformations,
        IReadOnlyList<PavoAllowedMediator> AllowedPaymentMediators,
        int? CardReadTimeout,
        PavoReceiptInformation ReceiptInformation,
        bool ManuelPaymentSelection = false,
        bool ShowCreditCardMenu = false,
        bool TryAgainOnPaymentFailure = false,
        bool ReferOtherMediatorsToRetryPayment = false,
        bool SkipAmountCash = true,
        bool SendResponseBeforePrint = false,
        bool? FinalizeAndReturnSale = null);

    /// <summary>
    /// The collections are exposed only as read-only lists.
    /// </summary>
    public sealed record PavoReturnableSaleData(
        long Id,
        string SaleNumber,
        string OrderNo,
        int StatusId,
        IReadOnlyList<PavoReturnableItem> AddedSaleItems,
        IReadOnlyList<PavoAddedPayment> AddedPayments,
        IReadOnlyList<PavoFinancialDocument> FinancialDocuments);
}
