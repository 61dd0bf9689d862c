namespace Drabeno.LocalCore.Purchasing;

/// <summary>Alış faturası satırındaki ürünün adı ve birimi (products).</summary>
internal sealed class AlisFaturasiProductRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
}
