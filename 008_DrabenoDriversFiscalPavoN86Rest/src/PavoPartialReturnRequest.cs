/*
 * Immutable record holding the data for a partial return against an earlier sale identified by
 * RelatedSaleId, with returned items and payment details.
 */
using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// When omitted, the invoice fields and CardReadTimeout default to null and both flags default to
/// false.
/// </summary>
public sealed record PavoPartialReturnRequest(long RelatedSaleId, string RefererApp, string RefererAppVersion, IReadOnlyList<PavoReturnItem> AddedSaleItems, IReadOnlyList<PavoPaymentInformation> PaymentInformations, PavoReceiptInformation ReceiptInformation, string? InvoiceNo = null, string? InvoiceDate = null, int? CardReadTimeout = null, bool ShowCreditCardMenu = false, bool SendResponseBeforePrint = false);
