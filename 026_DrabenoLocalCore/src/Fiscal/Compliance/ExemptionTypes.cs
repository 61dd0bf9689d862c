namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>Exemption type constants.</summary>
public static class ExemptionTypes
{
    public const string EArchive483M6 = "EARCHIVE_483_M6";

    /// <summary>
    /// IsAlternativeSystem matches only this exact casing.
    /// </summary>
    public const string Gmoebys507 = "GMOEBYS_507";

    public const string KdvOkcMuafiyet = "KDV_OKC_MUAFIYET";

    public const string Other = "OTHER";

    /// <summary>
    /// Whether an exemption of this type is an alternative system. Only
    /// <see cref="Gmoebys507"/> qualifies.
    /// </summary>
    public static bool IsAlternativeSystem(string type) => type == Gmoebys507;

    /// <summary>
    /// The comparer is ordinal, so membership is case-sensitive and culture-independent, and
    /// "other" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        EArchive483M6, Gmoebys507, KdvOkcMuafiyet, Other,
    };
}
