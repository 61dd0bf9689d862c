namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// None means no log line. The other members each give a reason to write one.
/// </summary>
public enum ClockSkewLogKind
{
    None,
    /// <summary>Offset mevcut, ilk defa gösterildi.</summary>
    WarnFirst,
    /// <summary>Offset mevcut, offset değişikliğiyle yeniden yayınlandı.</summary>
    WarnChanged,
    /// <summary>Offset tekrar aynı; özet sayıyla tekrar log.</summary>
    Summary,
    /// <summary>Offset geri normale döndü.</summary>
    Recovered,
}
