namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>Change feed'in bir sayfası.</summary>
public sealed record CentralCatalogChangesPage(
    IReadOnlyList<CentralCatalogChange> Items,
    long NextSince,
    bool HasMore);

/// <summary>Resim byte'ları + içerik türü.</summary>
public sealed record CentralCatalogImage(byte[] Bytes, string ContentType);
