/*
 * Declares an asynchronous source of the current SiteState that callers can cancel.
 */
namespace Drabeno.PatronGateway;

public interface ISiteStateSource
{
    Task<SiteState> GetAsync(CancellationToken ct);
}
