/*
 * Defines a record for one retail package order row and an exception that pairs a user-facing
 * message with a code.
 */
namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Every parameter after SaleId has a default, so a row for an order without dispatch can be built
/// from the first nine values alone.
/// </summary>
public sealed record RetailPackageOrderListItem(
    string PackageOrderId,
    DateTimeOffset CreatedAt,
    string Cashier,
    string DeclaredMethod,
    string Status,
    long GrandTotal,
    int LineCount,
    string DocumentNo,
    string SaleId,
    string? DispatchId = null,
    string? CourierId = null,
    string? CourierName = null,
    string? DispatchStatus = null,
    string? DispatchSettlementStatus = null,
    string? DispatchedAt = null,
    string? DepartedAt = null,
    string? DeliveredAt = null,
    bool SettledAtOrder = false,
    long RefundedTotal = 0,
    string? TerminalName = null,
    long? DeclaredTenderedAmount = null);

/// <summary>
/// The user message is passed to Exception, so Message returns it; Code holds the separate code
/// string.
/// </summary>
public sealed class RetailPackageOrderValidationException(string userMessage, string code) : Exception(userMessage)
{
    public string Code { get; } = code;
}
