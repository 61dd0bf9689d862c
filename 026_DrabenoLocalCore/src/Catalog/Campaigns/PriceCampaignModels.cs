/*
 * Immutable records describing price campaigns: a summary of one campaign with its counts and row
 * version, and a preview made of per-product rows plus a problem count.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Catalog.Campaigns;

public sealed record PriceCampaignSummary(
    string Id,
    string Name,
    string BranchId,
    string BranchName,
    string Kind,
    long Value,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string Status,
    int ItemCount,
    int AppliedCount,
    int ConflictCount,
    DateTimeOffset CreatedAt,
    string? CreatedBy,
    string? CreatedByName,
    DateTimeOffset? CancelledAt,
    long RowVersion);

/// <summary>
/// Both prices are nullable, so a row can exist without a current or campaign price; VariantId,
/// VariantName and Warning default to null when omitted.
/// </summary>
public sealed record PriceCampaignPreviewRow(
    string ProductId,
    string ProductName,
    string BranchId,
    string BranchName,
    long? CurrentPrice,
    long? CampaignPrice,
    long? DiscountBp,
    string? Problem,
    string? ProblemDetail,
    string? VariantId = null,
    string? VariantName = null,
    string? Warning = null);

/// <summary>
/// ProblemCount is passed in by the caller and is not computed from Rows.
/// </summary>
public sealed record PriceCampaignPreviewResponse(
    IReadOnlyList<PriceCampaignPreviewRow> Rows,
    int ProblemCount);
