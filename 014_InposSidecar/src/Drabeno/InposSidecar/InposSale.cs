/*
 * Drives sales, refunds, cancellation and X/Z reports on the fiscal device. Each public operation
 * runs as a single delegate passed to EcrWorker.RunAsync, so its native calls follow one another
 * inside that delegate. A sale moves the device into Sale state, maps each line to a section 1..8,
 * adds the lines and an optional total-discount line, adds the payments, ends the sale and polls
 * until the device leaves it. It then reads the receipt, VAT and device time. Any failure after
 * preparation cancels the sale and returns the code with a stage label. A zero receipt number
 * after polling yields the "Uncertain" result -1. The section map is instance state shared by all
 * calls.
 */
using System.Diagnostics;

namespace Drabeno.InposSidecar;

/// <summary>
/// İş mantığı katmanı (inpos-ecr.h sözleşmesine göre).
/// Tüm cihaz çağrıları tek worker üzerinde sırayla çalışır, başkası araya giremez.
/// </summary>
public sealed class InposSale
{
    /// <summary>
    /// Every public method passes its work through this worker; no native call here is made outside
    /// a RunAsync delegate.
    /// </summary>
    private readonly EcrWorker _worker;
    private readonly Microsoft.Extensions.Logging.ILogger<InposSale> _logger;
    /// <summary>
    /// Loaded again on each sale until every section read succeeds, then reused, so a change to
    /// section rates on the device is not seen until restart.
    /// </summary>
    private Dictionary<int, byte>? _sectionMap; // vatBasisPoints → section(1..8), ilk çağrıda cihazdan yüklenir
    /// <summary>
    /// False when any of the eight SectionData reads failed; together with the null check it
    /// decides whether EnsureSectionMap reloads.
    /// </summary>
    private bool _sectionMapComplete;

    public InposSale(EcrWorker worker, Microsoft.Extensions.Logging.ILogger<InposSale> logger)
    {
        _worker = worker;
        _logger = logger;
    }

    public Task<SaleExecuteResult> ExecuteSaleAsync(SaleExecuteRequest req) => _worker.RunAsync(() =>
    {
        // A zero timeout falls back to a default: 3000 ms for each native call, and 120000 ms
        // overall for card waits and completion polling.
        uint step = req.StepTimeoutMs == 0 ? 3000 : req.StepTimeoutMs;
        uint saleTimeout = req.SaleTimeoutMs == 0 ? 120_000 : req.SaleTimeoutMs;

        // A failed preparation returns at once without CancelSale.
        int pre = PrepareForSale(step);
        if (pre != 0) return Err(pre, "prepare");

        // The map must be loaded before the lines are resolved; lines with an explicit section
        // never consult it.
        EnsureSectionMap(step);

        var totals = new InposNative.SaleTotals();
        int itemIndex = 0;
        foreach (var it in req.Items)
        {
            itemIndex++;
            if (!TryResolveSection(it, out var section))
            {
                InposNative.CancelSale(step);
                // Code 901 is not an Error value. The detail slot carries the line's
                // VatBasisPoints, which shows the rate that had no section.
                return new SaleExecuteResult(901, "NoSectionForVat", it.VatBasisPoints, $"section(line {itemIndex})", 0, 0, 0, 0, 0, Array.Empty<VatBucketDto>());
            }

            var item = BuildItem(it, section);
            int r = InposNative.AddSaleItem(step, ref item, ref totals);
            if (r != 0)
            {
                // ErrorDetail is read before CancelSale, so the detail belongs to the failed add.
                int detail = InposNative.ErrorDetail();
                InposNative.CancelSale(step);
                return Err(r, $"add_item(line {itemIndex})", detail);
            }
        }

        // Toplu indirim: birim fiyatı sıfır, indirim tutarı dolu ayrı bir
        // satır olarak kısım 1'e gönderilir.
        if (req.TotalDiscountMinor > 0)
        {
            // The unset fields stay zero: Multiplier 0, DiscountRate 0 and Unit 0 (Quantity). For
            // example, TotalDiscountMinor 250 becomes a zero-price line in section 1 with
            // DiscountAmount 250.
            var disc = new InposNative.SaleItem
            {
                Name = new byte[97],
                UnitPrice = 0,
                Section = 1,
                DiscountAmount = (ulong)req.TotalDiscountMinor,
            };
            int r = InposNative.AddSaleItem(step, ref disc, ref totals);
            if (r != 0)
            {
                int detail = InposNative.ErrorDetail();
                InposNative.CancelSale(step);
                return Err(r, "total_discount", detail);
            }
        }

        // The lines are already on the device at this point, so an empty payment list cancels the
        // sale and returns InvalidArgumentError (4) with stage "no_payment".
        if (req.Payments.Count == 0)
        {
            InposNative.CancelSale(step);
            return Err((int)InposNative.Error.InvalidArgumentError, "no_payment");
        }

        // Ödeme: her ödemeden sonra kart işlemi tamamlanana kadar beklenir.
        int payType = 1;
        foreach (var p in req.Payments)
        {
            // payType ends as the last payment's type, which EndSale uses. Its initial 1 (Cash)
            // never reaches EndSale, because an empty list has already returned.
            payType = p.Type;
            // A nonzero Acquirer selects the extended call, which also carries the issuer.
            int r = p.Acquirer > 0
                ? InposNative.AddPaymentExt((InposNative.PaymentType)p.Type, (ulong)p.AmountMinor, p.Acquirer, p.Issuer)
                : InposNative.AddPayment((InposNative.PaymentType)p.Type, (ulong)p.AmountMinor);
            if (r != 0)
            {
                int detail = InposNative.ErrorDetail();
                InposNative.CancelSale(step);
                return Err(r, "add_payment", detail);
            }
            // The wait does not report a timeout; the loop moves to the next payment either way.
            WaitWhileCardProcessing(step, saleTimeout);
        }

        // EndSale runs only when the device is still in Sale state (5) after the payments. Its
        // return code is not checked; the receipt query below decides the outcome.
        if (InposNative.EcrSaleState(step, out int ecr0, out _) == 0 && ecr0 == (int)InposNative.EcrState.Sale)
        {
            InposNative.EndSale((InposNative.PaymentType)payType);
            WaitWhileCardProcessing(step, saleTimeout);
        }

        // Fiş ve toplamlar ana menüye dönüşten önce ve gerekirse sonra
        // yeniden sorgulanır.
        var receipt = new InposNative.SaleReceipt();
        var sum = new InposNative.SaleTotals();
        // The receipt is read once before polling. If it is still zero after polling, it is read
        // again, and a zero then returns -1 "Uncertain" with pollErr as the detail and the queried
        // totals.
        InposNative.SaleStateQuery(step, out int completeSaleState, ref sum, ref receipt);
        // pollErr is 0 when the device reaches the main menu or finalized data, a native error if
        // the state query fails, or ConnectionError (2) on timeout.
        int pollErr = PollUntilMainMenu(step, saleTimeout);
        if (receipt.ReceiptNo == 0) InposNative.SaleStateQuery(step, out completeSaleState, ref sum, ref receipt);
        if (receipt.ReceiptNo == 0)
        {
            return new SaleExecuteResult(-1, "Uncertain", pollErr, "await_complete", 0, 0, 0, (long)sum.TotalAmount, (long)sum.AmountToPay, Array.Empty<VatBucketDto>());
        }

        var vat = ReadVat(step);
        InposNative.EcrDateTime(step, out int ecrDt);

        return new SaleExecuteResult(0, "NoError", 0, "done",
            receipt.ReceiptNo, receipt.ZNo, ecrDt, (long)sum.TotalAmount, (long)sum.AmountToPay, vat);
    });

    /// <summary>
    /// Same flow as a sale, with these differences: the items must not be empty, the default
    /// overall timeout is 60000 ms, and the sale type is switched to ReturnedItemsSlip. There are
    /// no payment calls, and the slip ends with the request's PaymentType.
    /// </summary>
    public Task<SaleExecuteResult> ExecuteRefundAsync(RefundExecuteRequest req) => _worker.RunAsync(() =>
    {
        uint step = req.StepTimeoutMs == 0 ? 3000 : req.StepTimeoutMs;
        uint saleTimeout = req.SaleTimeoutMs == 0 ? 60_000 : req.SaleTimeoutMs;
        if (req.Items.Count == 0) return Err((int)InposNative.Error.InvalidArgumentError, "no_items");

        int pre = PrepareForSale(step);
        if (pre != 0) return Err(pre, "prepare");

        int tr = InposNative.SetSaleType(step, InposNative.SaleType.ReturnedItemsSlip);
        // Conversion is tried only when setting the type fails; if both fail, the conversion's
        // error code is returned.
        if (tr != 0) tr = InposNative.ConvertSaleType(step, InposNative.SaleType.ReturnedItemsSlip);
        if (tr != 0)
        {
            int detail = InposNative.ErrorDetail();
            InposNative.CancelSale(step);
            return Err(tr, "set_sale_type", detail);
        }

        EnsureSectionMap(step);
        var totals = new InposNative.SaleTotals();
        int idx = 0;
        foreach (var it in req.Items)
        {
            idx++;
            if (!TryResolveSection(it, out var section))
            {
                InposNative.CancelSale(step);
                return new SaleExecuteResult(901, "NoSectionForVat", it.VatBasisPoints, $"section(line {idx})", 0, 0, 0, 0, 0, Array.Empty<VatBucketDto>());
            }
            var item = BuildItem(it, section);
            int r = InposNative.AddSaleItem(step, ref item, ref totals);
            if (r != 0)
            {
                int detail = InposNative.ErrorDetail();
                InposNative.CancelSale(step);
                return Err(r, $"add_item(line {idx})", detail);
            }
        }

        int e = InposNative.EndSaleWithReturnedItemsSlip((InposNative.PaymentType)req.PaymentType);
        if (e != 0)
        {
            int detail = InposNative.ErrorDetail();
            InposNative.CancelSale(step);
            return Err(e, "end_returned_items_slip", detail);
        }

        var receipt = new InposNative.SaleReceipt();
        var sum = new InposNative.SaleTotals();
        InposNative.SaleStateQuery(step, out _, ref sum, ref receipt);
        int pollErr = PollUntilMainMenu(step, saleTimeout);
        if (receipt.ReceiptNo == 0) InposNative.SaleStateQuery(step, out _, ref sum, ref receipt);
        if (receipt.ReceiptNo == 0)
        {
            return new SaleExecuteResult(-1, "Uncertain", pollErr, "await_complete", 0, 0, 0, (long)sum.TotalAmount, (long)sum.AmountToPay, Array.Empty<VatBucketDto>());
        }

        // The EFT-POS application opens only after a receipt number is confirmed, and its result
        // is not checked.
        if (req.OpenEftposForCard) InposNative.OpenEftposApplication(step);

        var vat = ReadVat(step);
        InposNative.EcrDateTime(step, out int ecrDt);

        return new SaleExecuteResult(0, "NoError", 0, "done",
            receipt.ReceiptNo, receipt.ZNo, ecrDt, (long)sum.TotalAmount, (long)sum.AmountToPay, vat);
    });

    /// <summary>
    /// Returns the raw native code without mapping it to a name.
    /// </summary>
    public Task<int> CancelSaleAsync(uint timeoutMs) => _worker.RunAsync(() => InposNative.CancelSale(timeoutMs));

    public Task<ReportResultDto> XReportAsync(uint timeoutMs) => _worker.RunAsync(() =>
    {
        // The Z number is read before the report runs, and the results of CurrentZ and EcrDateTime
        // are not checked; only the report's own code is named.
        InposNative.CurrentZ(timeoutMs, out uint z);
        int err = InposNative.XReport();
        InposNative.EcrDateTime(timeoutMs, out int dt);
        return new ReportResultDto(err, ((InposNative.Error)err).ToString(), z, dt);
    });

    public Task<ReportResultDto> ZReportAsync(uint timeoutMs) => _worker.RunAsync(() =>
    {
        // z is captured before ZReport runs, so it is the number that was current before the
        // report.
        InposNative.CurrentZ(timeoutMs, out uint z);
        int err = InposNative.ZReport();
        InposNative.EcrDateTime(timeoutMs, out int dt);
        return new ReportResultDto(err, ((InposNative.Error)err).ToString(), z, dt);
    });

    // ---------- iç ----------

    private int PrepareForSale(uint step)
    {
        // Works as a chain of state checks, and each step re-reads the state so that one call can
        // go from Login through MainMenu to Sale. A device already in Sale (5) passes without
        // StartSale. Any other final state returns InvalidEcrStateError (6).
        int err = InposNative.EcrSaleState(step, out int ecr, out int sale);
        if (err != 0) return err;

        if (ecr == (int)InposNative.EcrState.Login)
        {
            int e = InposNative.Login(step);
            if (e != 0) return e;
            InposNative.EcrSaleState(step, out ecr, out sale);
        }
        if (ecr == (int)InposNative.EcrState.ZReportRequired)
        {
            // Z raporu gerekiyorsa önce Z alınır, ardından satış başlatılır.
            InposNative.ZReport();
            System.Threading.Thread.Sleep(500);
            InposNative.EcrSaleState(step, out ecr, out sale);
        }
        if (ecr == (int)InposNative.EcrState.MainMenu || ecr == (int)InposNative.EcrState.Idle)
        {
            int e = InposNative.StartSale(step);
            if (e != 0) return e;
            InposNative.EcrSaleState(step, out ecr, out sale);
        }
        if (ecr != (int)InposNative.EcrState.Sale) return (int)InposNative.Error.InvalidEcrStateError;
        return 0;
    }

    private void EnsureSectionMap(uint step)
    {
        // Returns early only when a map exists and all eight section reads succeeded.
        if (_sectionMap != null && _sectionMapComplete) return;
        var map = new Dictionary<int, byte>();
        bool complete = true;
        for (byte s = 1; s <= 8; s++)
        {
            // A fresh 97-byte item is built for each section so that SectionData fills only that
            // section's data.
            var item = new InposNative.SaleItem { Name = new byte[97], Section = s };
            int err = InposNative.SectionData(step, ref item);
            if (err != 0) complete = false;
            // The first section reporting a given nonzero value keeps it, for example sections 1
            // and 2 both returning 1000 give 1000→1. Zero values and failed reads add nothing.
            if (err == 0 && item.Multiplier > 0 && !map.ContainsKey((int)item.Multiplier))
                map[(int)item.Multiplier] = s;
        }
        _sectionMap = map;
        _sectionMapComplete = complete;
        // The key is shown divided by 100 with integer division, so 1800 logs as %18 and 850 as
        // %8.
        _logger.LogInformation("Inpos kısım haritası: {Map}", string.Join(", ", map.Select(kv => $"%{kv.Key / 100}→{kv.Value}")));
    }

    /// Satırın hangi KDV kısmına düşeceği: satırdaki Section (1..8)
    /// öncelikli; boşsa oranı haritaya sor.
    /// İkisi de tutmuyorsa false.
    private bool TryResolveSection(SaleItemDto it, out byte section)
    {
        // An explicit section wins even when the line's rate differs from that section's rate; 0
        // or values above 8 fall through to the map lookup by VatBasisPoints.
        if (it.Section >= 1 && it.Section <= 8)
        {
            section = (byte)it.Section;
            return true;
        }
        if (_sectionMap != null && _sectionMap.TryGetValue(it.VatBasisPoints, out var s))
        {
            section = s;
            return true;
        }
        section = 0;
        return false;
    }

    private static InposNative.SaleItem BuildItem(SaleItemDto it, byte section)
    {
        var item = new InposNative.SaleItem
        {
            UnitPrice = (ulong)Math.Max(0, it.UnitPriceMinor),
            Multiplier = (uint)Math.Max(0, it.QuantityScaled),
            DiscountRate = it.DiscountRate,
            DiscountAmount = (ulong)Math.Max(0, it.DiscountAmountMinor),
            Name = new byte[97],
            Section = section,
            Unit = it.Unit,
        };
        if (!string.IsNullOrEmpty(it.Name))
        {
            // The name is encoded as UTF-8 and truncated to 96 bytes, which leaves the 97th byte
            // zero after the fresh allocation.
            var bytes = System.Text.Encoding.UTF8.GetBytes(it.Name);
            Array.Copy(bytes, item.Name, Math.Min(bytes.Length, 96));
        }
        return item;
    }

    /// <summary>Kart ödemesi sırasında, satış durumu işlemin tamamlanmasını
    /// beklediği sürece salt okunur durum sorgusuyla bekler; hata ya da başka
    /// bir durum görülünce ya da süre dolunca döner.</summary>
    private static void WaitWhileCardProcessing(uint step, uint overallMs)
    {
        // Polls every 500 ms; with the 120000 ms default that is at most about 240 state queries,
        // each of which may itself take up to step milliseconds.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < overallMs)
        {
            int err = InposNative.EcrSaleState(step, out int ecr, out int ss);
            if (err != 0) return;
            if (ss != (int)InposNative.SaleState.WaitingForTransactionCompleted) return;
            Thread.Sleep(500);
        }
    }

    /// Cihaz ana menüye dönene ya da satış verisi kesinleşene kadar poll.
    private static int PollUntilMainMenu(uint step, uint overallMs)
    {
        // Polls every 300 ms. It returns ConnectionError (2) on timeout even when every state
        // query succeeded.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < overallMs)
        {
            int err = InposNative.EcrSaleState(step, out int ecr, out int ss);
            if (err != 0) return err;
            if (ecr == (int)InposNative.EcrState.MainMenu || ss == (int)InposNative.SaleState.DataFinalized) return 0;
            Thread.Sleep(300);
        }
        return (int)InposNative.Error.ConnectionError;
    }

    private static IReadOnlyList<VatBucketDto> ReadVat(uint step)
    {
        // Each array is allocated with 8 elements to match the inline sizes declared in VatData.
        var data = new InposNative.VatData { VatRates = new uint[8], VatAmounts = new ulong[8], Amounts = new ulong[8] };
        var buckets = new List<VatBucketDto>();
        // Yalnız tutarı olan KDV kısımları döndürülür.
        if (InposNative.VatDataOfSale(step, ref data) == 0)
        {
            for (int i = 0; i < 8; i++)
            {
                // Buckets keep slot order 0..7. If the VAT call fails, the list is empty and the
                // sale still reports success.
                if (data.Amounts[i] > 0) buckets.Add(new VatBucketDto((int)data.VatRates[i], (long)data.VatAmounts[i], (long)data.Amounts[i]));
            }
        }
        return buckets;
    }

    /// <summary>
    /// The name comes from the Error enum, so codes it does not define format as digits; every
    /// other numeric field is zero.
    /// </summary>
    private static SaleExecuteResult Err(int code, string stage, int detail = 0)
        => new(code, ((InposNative.Error)code).ToString(), detail, stage, 0, 0, 0, 0, 0, Array.Empty<VatBucketDto>());
}
