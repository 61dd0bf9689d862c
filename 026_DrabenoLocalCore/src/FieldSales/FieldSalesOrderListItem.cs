namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// One row of the salesperson's "我的订单" list.
/// </summary>
public sealed record FieldSalesOrderListItem(
    string Id,
    string OrderNo,
    string Status,
    string CustomerId,
    string CustomerName,
    string SalespersonUserId,
    long GrandTotal,
    long LineCount,
    string CreatedAt,
    string UpdatedAt);
