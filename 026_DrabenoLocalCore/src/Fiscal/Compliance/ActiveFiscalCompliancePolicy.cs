namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Etkin politika ve ondan türetilen metin/özetler. Challenge bu özetlere kilitlenir; beyan
/// kaydına metinler olduğu gibi yazılır.
/// </summary>
public sealed class ActiveFiscalCompliancePolicy
{
    public ActiveFiscalCompliancePolicy(FiscalCompliancePolicy policy, string source)
    {
        Policy = policy;
        Source = source;
        // Politika metninin özeti, zarftaki contentHash ile aynı biçimde (kanonik JSON).
        ContentHash = FiscalComplianceCanonicalJson.Sha256Hex(FiscalComplianceCanonicalJson.Serialize(policy));
        NoticeText = Flatten(new[] { policy.Notice.Header, policy.Notice.Title, policy.Notice.Subtitle }, policy.Notice.Blocks);
        DeclarationText = Flatten([], policy.Declaration.Blocks);
        NoticeHash = FiscalComplianceCanonicalJson.Sha256Hex(FiscalComplianceCanonicalJson.Serialize(policy.Notice));
        DeclarationHash = FiscalComplianceCanonicalJson.Sha256Hex(FiscalComplianceCanonicalJson.Serialize(policy.Declaration));
    }

    public FiscalCompliancePolicy Policy { get; }

    /// <summary><c>embedded</c> ya da <c>central</c>.</summary>
    public string Source { get; }

    public string ContentHash { get; }
    public string NoticeHash { get; }
    public string DeclarationHash { get; }
    public string NoticeText { get; }
    public string DeclarationText { get; }

    private static string Flatten(IEnumerable<string?> head, IReadOnlyList<PolicyBlock> blocks) =>
        string.Join('\n', head.Where(h => !string.IsNullOrWhiteSpace(h))
            .Concat(blocks.Select(b => b.Url is null ? b.Text : $"{b.Text} ({b.Url})")));
}
