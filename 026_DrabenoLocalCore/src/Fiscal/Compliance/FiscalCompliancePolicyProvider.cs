/*
 * Supplies the compliance policy the till should show. The built-in policy is active until
 * SetCentral installs a central one, after which GetActive always returns the central reference.
 * The central reference is kept in a volatile field, so readers on other threads see the latest
 * policy without locking.
 */
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.Fiscal.Compliance;

/// <summary>
/// Etkin mali uyum politikası. Merkezden doğrulanmış bir politika gelene kadar koda gömülü
/// politika (sürüm 1) geçerlidir; merkez politikaları sürüm 2'den başlar.
/// </summary>
public sealed class FiscalCompliancePolicyProvider
{
    /// <summary>
    /// These source tags travel with the active policy, marking where it came from.
    /// </summary>
    public const string EmbeddedSource = "embedded";
    public const string CentralSource = "central";

    /// <summary>
    /// The built-in policy covers all sectors and treats unknown sectors as in scope. It lists the
    /// supported providers, has no regulation links, and uses warning severity.
    /// </summary>
    public static readonly FiscalCompliancePolicy Embedded = new(
        Id: "tr-embedded-1",
        CountryCode: "TR",
        PolicyVersion: 1,
        NoticeVersion: 1,
        EffectiveFromUtc: "2026-01-01T00:00:00Z",
        ApprovalStatus: "PUBLISHED",
        SectorScope: IndustryTypes.All,
        UnknownSectorInScope: true,
        SupportedProviders:
        [
            "hugin-s1-pclink", "hugin-s1-cloud", "inpos-m530", "token-x30-tr", "token-x30-tr-wireless",
            "pavo-n86-rest", "odeal-d2d", "pluspay-cloud",
        ],
        IntegrationOffered: true,
        Severity: "warning",
        Notice: new PolicyNotice(
            Header: "Mali uyum",
            Title: "Bu kasada yazarkasa (ÖKC) entegrasyonu yok",
            Subtitle: null,
            Blocks:
            [
                new PolicyBlock(PolicyBlock.Paragraph, "Bu kasada yapılan satışlar bağlı bir mali cihaza (ÖKC) iletilmiyor."),
                new PolicyBlock(PolicyBlock.Bullet, "Satış belgelerinin mevzuata uygun düzenlenmesi işletmenin sorumluluğundadır."),
                new PolicyBlock(PolicyBlock.Bullet, "Desteklenen bir mali cihaz bağlamak için entegrasyon talebi gönderebilirsiniz."),
            ]),
        Declaration: new PolicyDeclaration(
            Blocks:
            [
                new PolicyBlock(PolicyBlock.Paragraph,
                    "İşletme adına, bu kasada yazarkasa entegrasyonu yaptırmadığımı ve satış belgelerinin mevzuata uygun düzenlenmesinin işletmenin sorumluluğunda olduğunu beyan ederim."),
            ],
            CheckboxText: "Okudum, işletme adına onaylıyorum."),
        RegulationLinks: []);

    /// <summary>
    /// Null until SetCentral is called. The volatile keyword makes a newly installed policy visible
    /// to other threads at once.
    /// </summary>
    private volatile ActiveFiscalCompliancePolicy? _central;
    /// <summary>
    /// Built once per provider instance and tagged as embedded.
    /// </summary>
    private readonly ActiveFiscalCompliancePolicy _embedded = Activate(Embedded, EmbeddedSource);

    /// <summary>
    /// Pairs a policy with its source tag, with no validation.
    /// </summary>
    public static ActiveFiscalCompliancePolicy Activate(FiscalCompliancePolicy policy, string source) => new(policy, source);

    /// <summary>
    /// The central policy wins whenever it is present.
    /// </summary>
    public ActiveFiscalCompliancePolicy GetActive() => _central ?? _embedded;

    public bool IsCentralActive => _central is not null;

    /// <summary>Yalnız imzası ve içeriği doğrulanmış merkez politikası verilir.</summary>
    public void SetCentral(ActiveFiscalCompliancePolicy active) => _central = active;
}
