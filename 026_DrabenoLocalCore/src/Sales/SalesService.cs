/*
 * Declares the request records for a receipt return, which name the sale, a reason and the
 * quantity for each sale line.
 */
using System.Text.Json;
using Drabeno.LocalCore.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Sales;

public sealed record CreateReceiptReturnRequest(
    string SaleId, string ClientRequestId, string Reason, List<ReturnLineRequest> Lines);

/// <summary>
/// Disposition may be omitted and then defaults to null.
/// </summary>
public sealed record ReturnLineRequest(
    string SaleLineId, long Quantity, string? Disposition = null);
