/*
 * Immutable positional records for scale device upserts, per-product scale assignments and a
 * device summary with pending and failed job counts. As records, instances compare by value.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Scale.PriceLabel;

public sealed record UpsertScaleDeviceRequest(
    string Name,
    string? BranchId,
    string DeviceCode,
    string ScaleGroup,
    string? IpAddress,
    int? Port,
    bool Enabled,
    bool AutoSyncEnabled,
    string? RongtaInstallationPath,
    string? RongtaDataPath,
    string? TextEncoding,
    string? AgentBaseUrl,
    long? RowVersion,
    int AutoSyncIntervalMinutes = 0);

public sealed record ScaleAssignmentInput(string ScaleId, string Plu, bool Enabled);

public sealed record SetProductScaleAssignmentsRequest(bool ScaleEnabled, int TareGrams, IReadOnlyList<ScaleAssignmentInput> Assignments);

public sealed record ScaleDeviceDto(ScaleDeviceRow Device, long PendingJobs, long FailedJobs, long AssignedProducts = 0);
