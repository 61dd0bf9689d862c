/*
 * Carries a branch's sale-label header and feedback-QR settings, together with the tenant-name and
 * branch-phone fallbacks, plus a partial update request.
 */
namespace Drabeno.LocalCore.Labels.SaleLabels;

public sealed record SaleLabelCompanyInfo(
    bool ShowCompanyName,
    string? CompanyName,        // null/boş → DefaultCompanyName
    bool ShowWebsite,
    string? Website,
    bool ShowPhone,
    string? Phone,              // null/boş → DefaultPhone
    string? FeedbackUrl,
    string? FeedbackCaption,    // null/boş → SaleLabelCompanyInfoStore.DefaultFeedbackCaption
    string DefaultCompanyName,
    string? DefaultPhone);

/// <summary>
/// A null member leaves the stored value as it is, while a blank string clears it.
/// </summary>
public sealed record SaveSaleLabelCompanyInfoRequest(
    bool? ShowCompanyName = null,
    string? CompanyName = null,
    bool? ShowWebsite = null,
    string? Website = null,
    bool? ShowPhone = null,
    string? Phone = null,
    string? FeedbackUrl = null,
    string? FeedbackCaption = null);
