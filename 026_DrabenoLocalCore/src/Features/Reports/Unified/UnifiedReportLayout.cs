namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Bayi profilinin/özellik bayraklarının rapora etkisi:
/// restoran adisyonları, paket servis ve online modül bayrakları.
/// </summary>
public sealed record UnifiedReportLayout(bool RestaurantChecks, bool PackageService, bool OnlineModule)
{
    /// <summary>Her bayrağı açık düzen.</summary>
    public static readonly UnifiedReportLayout Full = new(true, true, true);
}
