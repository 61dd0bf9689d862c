namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Token revokasyon sıklığını sınırlar.
///
/// <para>3 saatlik pencerede 3. ve sonraki revokasyonlar artan bir tutma süresi döndürür;
/// süre en fazla 6 saattir.</para>
/// </summary>
public sealed class DeviceTokenRevocationGuard
{
    /// <summary>Sınır pencere: 3 saat.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(3);

    /// <summary>Tek tutma üst sınırı: 6 saat.</summary>
    public static readonly TimeSpan MaxHold = TimeSpan.FromHours(6);

    /// <summary>Sınır sayı: 3 saat pencerede 3. revokasyon → tutma.</summary>
    public const int Threshold = 3;

    /// <summary>
    /// Oldest first. Trim only inspects the head, so revocations must be recorded in non-decreasing
    /// time order.
    /// </summary>
    private readonly Queue<DateTimeOffset> _revocations = new();

    /// <summary>Pencerede olan revokasyon sayısı ((now−<see cref="Window"/>, now] aralığındaki).</summary>
    public int CountInWindow(DateTimeOffset now)
    {
        Trim(now);
        return _revocations.Count;
    }

    /// <summary>
    /// (now) anında bir revokasyon kaydeder. Penceredeki sayı N ≥ Threshold ise tutma süresi
    /// 2 ^ min(N−Threshold, 3) saat: 3. → 1 s, 4. → 2 s, 5. → 4 s, 6. ve sonrası → <see cref="MaxHold"/>.
    /// (<see langword="null"/> — hold yok.)
    /// </summary>
    public TimeSpan? Record(DateTimeOffset now)
    {
        _revocations.Enqueue(now);
        // Enqueuing before Trim makes the current revocation part of N.
        Trim(now);

        var count = _revocations.Count;
        if (count < Threshold)
        {
            return null;
        }

        // The cap of 3 gives at most 2^3 = 8 h, which the next line clamps to MaxHold, so the 7th
        // revocation in the window also holds 6 h.
        var exponent = Math.Min(count - Threshold, 3);
        var hold = TimeSpan.FromHours(Math.Pow(2, exponent));
        return hold <= MaxHold ? hold : MaxHold;
    }

    /// <summary>Pencereden eski revokasyonları at (now − kayıt &gt; Window olanlar).</summary>
    private void Trim(DateTimeOffset now)
    {
        // Strict > keeps an entry exactly Window old: one recorded at t still counts at now = t +
        // 3 h.
        while (_revocations.Count > 0 && now - _revocations.Peek() > Window)
        {
            _revocations.Dequeue();
        }
    }
}
