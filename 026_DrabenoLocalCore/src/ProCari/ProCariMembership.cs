/*
 * Immutable membership record holding identifiers, a status string, a start time, optional
 * progression and end fields, and a row version.
 */
using System;

namespace Drabeno.LocalCore.ProCari;

public sealed record ProCariMembership(
    string Id,
    string CariId,
    string RuleId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? ProgressionFrom,
    DateTimeOffset? EndedAt,
    string? EndReason,
    long RowVersion);
