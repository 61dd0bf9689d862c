/*
 * Defines a generic result wrapper that carries either a value or an error, plus an immutable
 * record holding a compliance declaration. Success is judged by whether an error code is present.
 */
using System;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>Uniform result carrying a value or an error code and message.</summary>
public sealed record ComplianceResult<T>(T? Value, int StatusCode, string? Code, string? Message)
{
    /// <summary>
    /// Fixes the status at 200 and leaves the code and message null, so IsSuccess is true.
    /// </summary>
    public static ComplianceResult<T> Ok(T value) => new(value, 200, null, null);

    /// <summary>
    /// Value is set to default, for example null for a reference T or 0 for int.
    /// </summary>
    public static ComplianceResult<T> Fail(int status, string code, string message) => new(default, status, code, message);

    /// <summary>
    /// Only Code is checked; StatusCode is ignored, so Fail(200, "X", "m") still counts as a
    /// failure.
    /// </summary>
    public bool IsSuccess => Code is null;
}

/// <summary>Immutable compliance declaration.</summary>
public sealed record ComplianceDeclarationRecord(
    string Id,
    string DeclarationType,
    string? SupersedesId,
    string TenantId,
    string BranchId,
    string TerminalId,
    string UserId,
    string UserDisplayName,
    string UserRoles,
    string AuthMethod,
    string AppRunId,
    string EventId,
    string PolicyId,
    int PolicyVersion,
    int NoticeVersion,
    string NoticeText,
    string DeclarationText,
    string CheckboxText,
    string FiscalConfiguration,
    DateTimeOffset AcceptedAtUtc,
    int LocalOffsetMinutes,
    string ContentHash,
    string SyncStatus);
