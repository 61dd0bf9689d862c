namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>Paket türleri: "starter" (başlangıç paketi) ve "demo" (kaldırılabilir demo paketi).</summary>
public static class SectorTemplateKind
{
    public const string Starter = "starter";
    public const string Demo = "demo";

    /// <summary>Sıralı, büyük/küçük harf duyarlı karşılaştırma; null ve boş geçersizdir.</summary>
    public static bool IsValid(string? kind) => kind is Starter or Demo;
}
