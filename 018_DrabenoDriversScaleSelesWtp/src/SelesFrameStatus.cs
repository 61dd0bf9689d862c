namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Seles WTP frame durum kodu.
/// </summary>
public enum SelesFrameStatus
{
    /// <summary>Kararlı — "ST".</summary>
    Stable,
    /// <summary>Dengesiz — "US".</summary>
    Unstable,
    /// <summary>Tartı kapasitesi aşıldı — "OL". Fail-closed: reddedilir.</summary>
    Overload,
    /// <summary>Tanınmayan durum kodu.</summary>
    Unknown
}
