namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Paketteki şema migration'larını uygular (<see cref="MigrationRunner"/>).</summary>
public interface IMigrationRunner
{
    Task<MigrationOutcome> ApplyPendingMigrationsAsync(CancellationToken ct);
}
