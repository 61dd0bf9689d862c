using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>Terazi satırı ile bekleyen/başarısız iş ve atanmış ürün sayıları.</summary>
internal sealed class ScaleDeviceWithCountsRow : ScaleDeviceRow
{
    /// <summary>
    /// Counts are long, the same type used for COUNT(*) results elsewhere.
    /// </summary>
    public long PendingJobs { get; set; }

    public long FailedJobs { get; set; }

    public long AssignedProducts { get; set; }
}
