/*
 * Result records for fiscal operations: one reports a credit-collection receipt attempt's
 * identifiers, status and message; the other reports a fiscal return's status, with a shared
 * NotApplicable instance.
 */
using System.Data.Common;
using Dapper;
using Drabeno.DeviceSdk;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Domain;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public sealed record CreditCollectionReceiptOutcome(string SaleId, string CariId, string? DocumentNo, string Status, string? ReceiptNo, string Message, string? ErrorCode = null);

public sealed record FiscalReturnOutcome(FiscalReturnStatus Status, string? ReceiptNo, string? Message)
{
    public static readonly FiscalReturnOutcome NotApplicable = new(FiscalReturnStatus.NotApplicable, null, null);

    /// <summary>
    /// True only for Returned; NotApplicable and every other status give false.
    /// </summary>
    public bool DeviceHandledRefund => Status == FiscalReturnStatus.Returned;
}
