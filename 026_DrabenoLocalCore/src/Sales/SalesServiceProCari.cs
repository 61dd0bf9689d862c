/*
 * Defines the request and result records for a ProCari preview of a sale: the command carries
 * scope, CariId, lines and total discount.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.ProCari;
using Drabeno.Primitives;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Sales;

public sealed record ProCariPreviewCommand(
    string TenantId,
    string BranchId,
    string TerminalId,
    string WarehouseId,
    string UserId,
    string CariId,
    string Channel,
    IReadOnlyList<CreateSaleLine> Lines,
    MoneyMinor TotalDiscount);

/// <summary>
/// Only IsPro is required; every other part of the preview is nullable and may be absent.
/// </summary>
public sealed record ProCariPreviewResult(
    bool IsPro,
    ProCariMembership? Membership,
    ProCariRule? Rule,
    ProCariStats? Stats,
    ProCariProgress? Progress,
    ProCariCalculation? Calculation);
