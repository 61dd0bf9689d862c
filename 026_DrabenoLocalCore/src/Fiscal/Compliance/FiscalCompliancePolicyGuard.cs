/*
 * Checks the meaning of an already signed compliance policy before it is shown at the till.
 * Validate tests the required fields in a fixed order and returns the first error code. It then
 * checks the notice, declaration and regulation-link blocks in that order, reporting the first bad
 * block with its list name and index. A null result means the policy passed.
 */
namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// İmzası doğrulanmış politikanın anlamsal kapısı: kasada gösterilecek metin ve bağlantılar
/// gösterilebilir olmalı. Hata varsa nedeni döner, yoksa null.
/// </summary>
public static class FiscalCompliancePolicyGuard
{
    /// <summary>
    /// Only these four block types are accepted, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> BlockTypes = new(StringComparer.Ordinal)
    { PolicyBlock.Heading, PolicyBlock.Paragraph, PolicyBlock.Bullet, PolicyBlock.Link };

    public static string? Validate(FiscalCompliancePolicy policy)
    {
        if (string.IsNullOrWhiteSpace(policy.Id))
            return "ID_MISSING";
        // A time without an offset is read as UTC, and only parseability is checked.
        if (!DateTimeOffset.TryParse(policy.EffectiveFromUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out _))
            return "EFFECTIVE_FROM_INVALID";
        if (policy.NoticeVersion < 1)
            return "NOTICE_VERSION_INVALID";
        // Empty scope lists pass, and only blank entries inside them fail.
        if (policy.SupportedProviders.Any(string.IsNullOrWhiteSpace) || policy.SectorScope.Any(string.IsNullOrWhiteSpace))
            return "SCOPE_INVALID";
        if (policy.Notice.Blocks.Count == 0)
            return "NOTICE_EMPTY";
        if (policy.Declaration.Blocks.Count == 0 || string.IsNullOrWhiteSpace(policy.Declaration.CheckboxText))
            return "DECLARATION_EMPTY";
        // Regulation links may be empty, since only the notice and declaration lists are required
        // to have blocks.
        return BlockError(policy.Notice.Blocks, "NOTICE")
            ?? BlockError(policy.Declaration.Blocks, "DECLARATION")
            ?? BlockError(policy.RegulationLinks, "REGULATION_LINKS");
    }

    private static string? BlockError(IReadOnlyList<PolicyBlock> blocks, string where)
    {
        // Error codes name the list and index, for example "NOTICE[2]: BLOCK_TEXT_EMPTY". Link
        // blocks need an absolute https URL, and any other type must carry no URL.
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            if (!BlockTypes.Contains(block.Type))
                return $"{where}[{i}]: BLOCK_TYPE_UNKNOWN";
            if (string.IsNullOrWhiteSpace(block.Text))
                return $"{where}[{i}]: BLOCK_TEXT_EMPTY";
            // Yalnız bağlantı bloğu adres taşır; adres https olmalı.
            if (block.Type == PolicyBlock.Link
                    ? !(Uri.TryCreate(block.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                    : block.Url is not null)
                return $"{where}[{i}]: BLOCK_URL_INVALID";
        }
        // Every block passed.
        return null;
    }
}
