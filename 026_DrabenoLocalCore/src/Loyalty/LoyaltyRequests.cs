/*
 * Immutable request records for loyalty operations: enrolling a customer, reserving against an
 * external sale, cancelling a sale, resolving an app member from a token, and scan-and-pay with an
 * optional JSON snapshot.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Loyalty;

public sealed record LoyaltyEnrollRequest(
    string CustomerId);

/// <summary>
/// RequestedPoints is carried as a string, and ProofToken defaults to null so callers may omit it.
/// </summary>
public sealed record LoyaltyReserveRequest(
    string ExternalSaleId,
    string MemberId,
    string? QuoteId,
    string? SaleFingerprint,
    string RequestedPoints,
    int? DiscountKurus,
    IReadOnlyList<string> SelectedRewardIds,
    string? ProofToken = null);

public sealed record LoyaltyCancelRequest(
    string ExternalSaleId,
    string? Reason);

public sealed record LoyaltyAppMemberRequest(
    string Token,
    string? CustomerId);

public sealed record LoyaltyScanPayRequest(
    string Token,
    string? ExternalSaleId,
    string? Amount,
    JsonElement? Snapshot);
