/*
 * Holds shared e-invoice constants (the provider name, numeric application types and string kinds
 * for e-Fatura and e-Arşiv, send-type codes, the consumer tax number, the VAT tax code and default
 * prefixes) plus an immutable positional record that describes the seller firm.
 */
namespace Drabeno.LocalCore.EInvoice;

/// <summary>Sabitler.</summary>
public static class EInvoiceConstants
{
    public const string ProviderHizli = "HizliTeknoloji";

    public const int AppTypeEFatura = 1;
    public const int AppTypeEArsiv = 3;

    public const string KindEFatura = "EFATURA";
    public const string KindEArsiv = "EARSIV";

    /// <summary>UTS gönderim şekli (AUTO/KAGIT/ELEKTRONIK).</summary>
    public const string SendTypeAuto = "AUTO";
    public const string SendTypePaper = "KAGIT";
    public const string SendTypeElectronic = "ELEKTRONIK";

    /// <summary>Nihai tüketici vergi numarası (e-Arşiv).</summary>
    public const string FinalConsumerTaxNumber = "11111111111";

    /// <summary>KDV tax code (UBL-TR).</summary>
    public const string VatTaxCode = "0015";

    /// <summary>Varsayılan önekler (e-Arşiv / e-Fatura).</summary>
    public const string DefaultPrefixEArsiv = "MPA";
    public const string DefaultPrefixEFatura = "MPF";

    /// <summary>
    /// Gathers the three send-type codes into one array, in the order AUTO, paper, electronic, so
    /// callers can enumerate or check them together without listing each constant.
    /// </summary>
    public static readonly string[] SendTypes = [SendTypeAuto, SendTypePaper, SendTypeElectronic];
}

/// <summary>Mükellef (satıcı) firma.</summary>
public sealed record EInvoiceFirm(string Vkn, string Title, string TaxOffice, string GbAlias, string BranchCode);
