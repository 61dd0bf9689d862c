namespace Drabeno.Drivers.Scale.Mock;

/// <summary>
/// Mock terazi davranışı — gerçek driver olmadan test sırasında farklı senaryolar
/// (kararsız okuma, bağlantı kesilmesi, gecikme) simüle edebilmek için.
/// </summary>
public sealed class MockScaleOptions
{
    /// <summary>Her okumada sabit olarak döndürülecek kg. Null ise rassal 0.1-2.0 aralığı.</summary>
    public decimal? FixedWeightKg { get; init; }

    /// <summary>Okumayı gerçekçi göstermek için gecikme (ms); varsayılan 0 (anında).</summary>
    public int LatencyMs { get; init; }

    /// <summary>True ise her ReadWeight'te terazi "kararsız" döner.</summary>
    public bool SimulateUnstable { get; set; }

    /// <summary>True ise her iki metot da E_CONN ile başarısız olur.</summary>
    public bool SimulateDisconnected { get; set; }
}
