namespace Drabeno.LocalCore.Labels;

/// <summary>Park edilmiş satış etiketi (58×40 mm). api_type kolonunda 'PARKED_SALE_LABEL' sanal değer
/// kullanılır; DB'ye PRODUCT_LABEL + purpose=PARKED_SALE olarak yazılır.</summary>
public static class LabelTemplatePurpose
{
    /// <summary>
    /// Stored purpose value. ToApi maps any row carrying it back to ParkedSaleLabelType whatever
    /// its api_type, so ToDb and ToApi round-trip.
    /// </summary>
    public const string ParkedSale = "PARKED_SALE";
    /// <summary>
    /// Exists only on the API side; the database holds PRODUCT_LABEL instead.
    /// </summary>
    public const string ParkedSaleLabelType = "PARKED_SALE_LABEL";
    public static readonly decimal ParkedWidthMm = 58m;
    public static readonly decimal ParkedHeightMm = 40m;

    /// <summary>Api'den gelen sanal tipi DB değerlerine çevirir: 'PARKED_SALE_LABEL' dışındaki
    /// değerler olduğu gibi geçer.</summary>
    public static (string TemplateType, string? Purpose) ToDb(string apiType) =>
        apiType == ParkedSaleLabelType ? ("PRODUCT_LABEL", ParkedSale) : (apiType, null);

    /// <summary>DB'den dönen (api_type, purpose) çiftini Api'ye çevirir.</summary>
    public static string ToApi(string dbType, string? purpose) =>
        purpose == ParkedSale ? ParkedSaleLabelType : dbType;
}
