using System;
using System.Linq;
using System.Threading;

namespace Drabeno.LocalCore.Features.Reports.Export;

/// <summary>
/// PDF/Excel export için eşzamanlılık sınırlayıcı (DoS önleme).
///
/// <para>Aynı anda en fazla <see cref="ReportsOptions.MaxConcurrentExports"/> (en az 1) export'a
/// izin verilir; izin yoksa <see cref="TryAcquire"/> beklemeden false döner.</para>
///
/// <para>Protokol:</para>
/// <list type="number">
///   <item>İstek gelir → limiter'e sor → izin varsa export yap.</item>
///   <item>İşi bitirince Release → izni serbest bırak.</item>
/// </list>
/// </summary>
public sealed class ReportExportConcurrencyLimiter
{
    /// <summary>
    /// Created without a max count, so a Release with no matching successful TryAcquire lets more
    /// exports run than the limit.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    public ReportExportConcurrencyLimiter(ReportsOptions options)
    {
        // A zero or negative setting still allows one export at a time.
        _semaphore = new SemaphoreSlim(Math.Max(1, options.MaxConcurrentExports));
    }

    /// <summary>
    /// Beklemeden izin almayı dener.
    /// </summary>
    /// <returns>İzin varsa true, yoksa false.</returns>
    public bool TryAcquire() => _semaphore.Wait(TimeSpan.Zero);

    /// <summary>
    /// İzni serbest bırakır — export bittiğinde mutlaka çağrılmalı.
    /// </summary>
    public void Release() => _semaphore.Release();
}
