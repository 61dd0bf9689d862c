namespace Drabeno.LocalCore.Fiscal.Compliance;

public enum ComplianceSyncPassOutcome
{
    NotConfigured,
    Paused,
    MoreRemaining,
    Synced,
}

/// <summary>Bir senkronizasyon turunun sonucu ve merkezin onayladığı olay/beyan sayıları.</summary>
public sealed record ComplianceSyncPassResult(ComplianceSyncPassOutcome Outcome, int EventsAcked, int DeclarationsAcked);
