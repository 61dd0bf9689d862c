namespace Drabeno.LocalCore.Security.Update;

/// <summary>Şema-ileri kurtarma kararının eylemi.</summary>
public enum SchemaAheadRecoveryAction
{
    Apply,
    RetryLater,
    ManualRequired,
}
