/*
 * Carries the outcome of a catalog submission: a status, an accepted count, per-item rejections
 * and an optional HTTP status, built through three factories.
 */
namespace Drabeno.LocalCore.CentralCatalog;

public sealed record CentralCatalogSubmitResult(
    CentralCatalogSubmitStatus Status,
    int AcceptedCount,
    IReadOnlyList<CentralCatalogRejectedItem> Rejected,
    int? HttpStatus = null)
{
    /// <summary>
    /// Empty by default, and no factory sets it, so it is filled only through an object initializer
    /// or a with-expression.
    /// </summary>
    public IReadOnlyList<string> WantImages { get; init; } = [];

    public static CentralCatalogSubmitResult Accepted(int accepted, IReadOnlyList<CentralCatalogRejectedItem> rejected) =>
        new(CentralCatalogSubmitStatus.Accepted, accepted, rejected, null);

    public static CentralCatalogSubmitResult Unavailable() =>
        new(CentralCatalogSubmitStatus.Unavailable, 0, Array.Empty<CentralCatalogRejectedItem>(), null);

    /// <summary>
    /// Only this factory records an HTTP status; Accepted and Unavailable leave it null.
    /// </summary>
    public static CentralCatalogSubmitResult RejectedBatch(int httpStatus) =>
        new(CentralCatalogSubmitStatus.RejectedBatch, 0, Array.Empty<CentralCatalogRejectedItem>(), httpStatus);
}
