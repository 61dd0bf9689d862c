namespace Drabeno.LocalCore.Security.Update;

/// <summary>Güncelleme feed'i: imzalı manifest ve paket indirme.</summary>
public interface IUpdateFeedClient
{
    Task<FeedManifest?> FetchManifestAsync(CancellationToken ct);

    Task DownloadPackageAsync(string packageVersion, string targetPath, IProgress<long>? progress, CancellationToken ct);
}
