/*
 * Covers the calls to a central catalog: single and batch barcode lookups, submitting
 * observations, demand signals and images, checking whether the catalog is enabled, paging changes
 * after a long cursor with a limit, and downloading an image. Every call except DownloadImageAsync
 * takes a tenant id, and every call takes a cancellation token.
 */
namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>Merkezi katalog istemci sözleşmesi.</summary>
public interface ICentralCatalogClient
{
    Task<CentralCatalogLookupResult> LookupByBarcodeAsync(
        string barcode, string tenantId, CancellationToken ct);

    Task<CentralCatalogSubmitResult> SubmitObservationsAsync(
        IReadOnlyList<CatalogObservation> items, string tenantId, CancellationToken ct);

    Task<CentralCatalogSubmitResult> SubmitDemandSignalsAsync(
        IReadOnlyList<CatalogDemandSignal> items, string tenantId, CancellationToken ct);

    Task<bool> IsEnabledAsync(string tenantId, CancellationToken ct);

    Task<CentralCatalogChangesPage> FetchChangesAsync(
        long since, int limit, string tenantId, CancellationToken ct);

    Task<IReadOnlyList<CentralCatalogProduct>> LookupBatchAsync(
        IReadOnlyList<string> barcodes, string tenantId, CancellationToken ct);

    Task<CentralCatalogImage?> DownloadImageAsync(string imageUrl, CancellationToken ct);

    Task<string?> SubmitImageAsync(
        string barcode, string contentType, byte[] bytes,
        string tenantId, CancellationToken ct);
}
