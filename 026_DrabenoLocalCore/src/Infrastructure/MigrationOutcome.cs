/*
 * Carries a migration run's result: success, versions applied, the failing version and error, any
 * backup path, and optional schema-ahead details.
 */
namespace Drabeno.LocalCore.Infrastructure;

public sealed record MigrationOutcome(
    bool Success,
    IReadOnlyList<string> AppliedVersions,
    string? FailedVersion,
    string? ErrorMessage,
    string? BackupPath,
    SchemaAheadInfo? SchemaAhead = null)
{
    public bool DatabaseUnreachable { get; init; }
}

public sealed record SchemaAheadInfo(
    string DatabaseMaxVersion,
    string BundledMaxVersion,
    int AheadCount);
