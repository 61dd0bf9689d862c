/*
 * Immutable positional records that carry e-invoice settings, per-series numbering status, and a
 * request and response pairing for one series.
 */
namespace Drabeno.LocalCore.EInvoice;

using System;
using System.Collections.Generic;

/// <summary>
/// The vendor counter and the three timestamps are nullable and may be absent.
/// </summary>
public sealed record EInvoiceSeriesStatus(
    int AppType,
    string Prefix,
    int Year,
    long LocalLast,
    long? VendorLast,
    DateTimeOffset? SyncedAtUtc,
    DateTimeOffset? AdoptedAtUtc,
    DateTimeOffset? ConflictAtUtc,
    string State);

public sealed record EInvoiceSettingsResponse(
    bool Enabled,
    string Provider,
    string Environment,
    bool HasCredentials,
    string ApiKeyMasked,
    EInvoiceFirm Firm,
    string PrefixEArsiv,
    string PrefixEFatura,
    string DefaultSendType,
    DateTimeOffset? LastLoginAtUtc,
    string LastError,
    DateTimeOffset? UpdatedAtUtc,
    IReadOnlyList<EInvoiceSeriesStatus> Series,
    IReadOnlyList<string> SeriesWarnings);

/// <summary>
/// AppType is null when the caller omits it.
/// </summary>
public sealed record EInvoiceSeriesAdoptRequest(int? AppType = null);

/// <summary>
/// Wraps one series status with a flag and a message.
/// </summary>
public sealed record EInvoiceSeriesAdoptResponse(
    bool Adopted,
    string Message,
    EInvoiceSeriesStatus Series);
