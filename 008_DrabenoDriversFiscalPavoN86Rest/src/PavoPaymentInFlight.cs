/*
 * Keeps a per-device count of PaVo commands that open a payment or document step, with one lock
 * guarding it. Enter increments the count and returns a lease whose Dispose decrements it,
 * removing the key at zero. IsActive reports whether any lease for that device is still open.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Ödeme/belge sırası açan PaVo komutları için cihaz başına "kasaya dokunuyoruz" izini tutar.
/// </summary>
internal static class PavoPaymentInFlight
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Active = new(StringComparer.Ordinal);

    /// <summary>Bu komutun ödeme/belge sırası açıp açmadığı.</summary>
    public static bool OpensPaymentScreen(string method) => method
        is "CompleteSale" or "AddPayment" or "AddPaymentAndFinalizeSale" or "CompleteUncompletedSale";

    /// <summary>
    /// Cihaz için izi açar; dönen nesne dispose edilince iz kalkar.
    /// </summary>
    public static System.IDisposable Enter(string deviceKey)
    {
        lock (Gate)
        {
            // A device entered twice holds count 2 and stays active until both leases are
            // disposed.
            Active[deviceKey] = Active.TryGetValue(deviceKey, out var count) ? count + 1 : 1;
        }
        return new Lease(deviceKey);
    }

    public static bool IsActive(string deviceKey)
    {
        lock (Gate)
        {
            return Active.TryGetValue(deviceKey, out var count) && count > 0;
        }
    }

    private sealed class Lease : System.IDisposable
    {
        private string? _deviceKey;

        public Lease(string deviceKey) => _deviceKey = deviceKey;

        public void Dispose()
        {
            // Exchange clears the key, so a second Dispose on the same lease returns early and
            // cannot lower another holder's count.
            var key = Interlocked.Exchange(ref _deviceKey, null);
            if (key == null)
            {
                return;
            }
            lock (Gate)
            {
                if (!Active.TryGetValue(key, out var count))
                {
                    return;
                }
                if (count <= 1)
                {
                    Active.Remove(key);
                }
                else
                {
                    Active[key] = count - 1;
                }
            }
        }
    }
}
