/*
 * Maps a movement type code to its display label through one switch expression, with no state or
 * call order to keep.
 */
namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>Movement type code to display label.</summary>
internal static class MovementTypeNames
{
    /// <summary>
    /// Any code not listed, including an empty string, is returned unchanged, so an unknown code is
    /// shown raw instead of failing; for example "MANUEL" becomes "Manuel Kasa Hareketi".
    /// </summary>
    public static string DisplayName(string kind)
        => kind switch
        {
            "SATIS"           => "Satış",
            "IADE"            => "İade",
            "TAHSILAT"        => "Cari Tahsilat",
            "ODEME"           => "Ödeme",
            "GIDER"           => "Gider",
            "TRANSFER_CIKIS"  => "Kasalar Arası Transfer (Çıkış)",
            "TRANSFER_GIRIS"  => "Kasalar Arası Transfer (Giriş)",
            "ACILIS_BAKIYESI" => "Açılış Bakiyesi",
            "DUZELTME"        => "Düzeltme/Ters Kayıt",
            "MANUEL"          => "Manuel Kasa Hareketi",
            _ => kind,
        };
}
