namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>Hedef terazi dosya formatı: Bilkur "Harici Veri" ya da Rongta RLS1000 sınırlayıcılı TXT.</summary>
public enum ScaleFileFormat
{
    /// <summary>Bilkur "Harici Veri" formatı.</summary>
    BilkurExternalData = 0,

    /// <summary>Rongta RLS1000 TXT içe aktarma formatı — bkz. <see cref="RongtaTxLayout"/>.</summary>
    RongtaTxu = 1,

    /// <summary>026'nın adları: "rongta-txu" dışındaki her ayar Bilkur dış veri metnidir.</summary>
    Txt = BilkurExternalData,
    Txu = RongtaTxu
}
