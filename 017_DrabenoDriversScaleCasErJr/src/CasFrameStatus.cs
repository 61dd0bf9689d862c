namespace Drabeno.Drivers.Scale.CasErJr;

/// <summary>
/// <see cref="CasFrameParseResult" /> icindeki tartim durumu.
/// </summary>
public enum CasFrameStatus
{
    /// <summary>Stabil tartim ("ST").</summary>
    Stable,

    /// <summary>Dengelenmemis tartim.</summary>
    Unstable,

    /// <summary>Kapasite asimi; agirlik 0 olarak doner ve gecerli degildir.</summary>
    Overload,

    /// <summary>Bilinmeyen durum.</summary>
    Unknown
}
