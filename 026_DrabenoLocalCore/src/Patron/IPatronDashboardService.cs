using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Patron;

/// <summary>Patron ana ekran özeti (seçilen aralık ve önceki dönemle karşılaştırma).</summary>
public interface IPatronDashboardService
{
    Task<PatronDashboardSummary> GetSummaryAsync(AuthenticatedScope scope, PatronRangeRequest range, CancellationToken ct);
}
