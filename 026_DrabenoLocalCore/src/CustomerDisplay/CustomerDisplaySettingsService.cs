/*
 * Declares the input records for editing customer display settings, uploading, reordering and
 * refitting media, and uploading a logo, plus internal row classes holding settings and media
 * values. No code in this file reads or writes them.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.CustomerDisplay;

/// <summary>
/// RowVersion travels with every edit; the trailing nullable fields default to null, so callers may
/// leave them out.
/// </summary>
public sealed record UpdateCustomerDisplaySettingsRequest(
    string Title,
    string Subtitle,
    bool DefaultActive,
    string Theme,
    string TextColor,
    long RowVersion,
    bool? PaymentStatusEnabled = null,
    string? FarewellText = null,
    int? SuccessHoldSeconds = null,
    bool? ReceiptReminderEnabled = null);

/// <summary>
/// Base64 carries the file content as text; nothing here checks Extension, MediaType or FitMode.
/// </summary>
public sealed record UploadCustomerDisplayMediaRequest(
    string Base64,
    string Extension,
    string MediaType,
    long DisplaySeconds,
    string FitMode);

public sealed record CustomerDisplayMediaOrderItem(string Id, long SortOrder);

public sealed record ReorderCustomerDisplayMediaRequest(
    IReadOnlyList<CustomerDisplayMediaOrderItem> Items);

public sealed record UpdateCustomerDisplayMediaFitRequest(string FitMode);

public sealed record UploadCustomerDisplayLogoRequest(string Base64, string Extension);

/// <summary>
/// Unassigned properties keep their defaults: theme "navy", text color "white", an 8-second success
/// hold, and payment status and receipt reminder on.
/// </summary>
internal sealed class CustomerDisplaySettingsRow
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? LogoPath { get; set; }
    public bool DefaultActive { get; set; }
    public string Theme { get; set; } = "navy";
    public string TextColor { get; set; } = "white";
    public bool PaymentStatusEnabled { get; set; } = true;
    public string? FarewellText { get; set; }
    public long SuccessHoldSeconds { get; set; } = 8;
    public bool ReceiptReminderEnabled { get; set; } = true;
    public long RowVersion { get; set; }
}

internal sealed class CustomerDisplayMediaRow
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public long DisplaySeconds { get; set; }
    /// <summary>
    /// FitMode stays "cover" unless assigned.
    /// </summary>
    public string FitMode { get; set; } = "cover";
    public long SortOrder { get; set; }
}

/// <summary>
/// Holds only Id and FilePath, a narrower shape than the full media row.
/// </summary>
internal sealed class CustomerDisplayMediaLookupRow
{
    public string Id { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
