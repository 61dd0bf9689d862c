// Stand-in for a Pavo N86 fiscal terminal: the device's memory (pairings, sequence numbers, sales,
// payments, fiscal documents, reports, kiosk mode) and the rules it applies to each method.
using System.Globalization;
using System.Text.Json.Nodes;

namespace PavoN86Device;

public sealed class PavoDeviceState
{
    private const int Cash = 1;
    private const int Card = 2;

    private readonly object _gate = new();
    private readonly HashSet<string> _pairedFingerprints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _lastSequence = new(StringComparer.Ordinal);
    private readonly List<Sale> _sales = [];
    private readonly List<Report> _reports = [];
    private readonly HashSet<string> _dropResponse = new(StringComparer.Ordinal);
    private long _nextId = 1;
    private int _zNo = 1;
    private int _receiptNo;
    private bool _unattended;
    private int _terminalDataVersion;

    public PavoDeviceState(string serial) => Serial = serial;

    public string Serial { get; }

    /// <summary>When set, card payments are declined by the bank and the sale stays suspended.</summary>
    public bool DeclineCards { get; set; }

    /// <summary>The next call of <paramref name="method"/> is carried out but its answer is dropped.</summary>
    public void DropNextResponse(string method)
    {
        lock (_gate) _dropResponse.Add(method);
    }

    internal bool TakeDroppedResponse(string method)
    {
        lock (_gate) return _dropResponse.Remove(method);
    }

    internal object Handle(string method, JsonObject body)
    {
        lock (_gate)
        {
            var handle = body["TransactionHandle"] as JsonObject;
            var fingerprint = (string?)handle?["Fingerprint"] ?? "";
            try
            {
                if (!string.Equals((string?)handle?["SerialNumber"], Serial, StringComparison.Ordinal))
                    throw new PavoFault(71, "serialNumberMisMatch");
                if (method != "Pairing" && !_pairedFingerprints.Contains(fingerprint))
                    throw new PavoFault(74, "fingerPrintMisMatch");
                var sequence = (long?)handle?["TransactionSequence"] ?? 0;
                if (_lastSequence.TryGetValue(fingerprint, out var last) && sequence <= last)
                    throw new PavoFault(73, "posTransactionNumberNotUnique");
                _lastSequence[fingerprint] = sequence;

                var data = Dispatch(method, body, fingerprint);
                return Envelope(false, null, null, fingerprint, sequence, data);
            }
            catch (PavoFault fault)
            {
                return Envelope(true, fault.Code, fault.Message, fingerprint, (long?)handle?["TransactionSequence"] ?? 0, null);
            }
        }
    }

    private object? Dispatch(string method, JsonObject body, string fingerprint)
    {
        var sale = body["Sale"] as JsonObject;
        switch (method)
        {
            case "Pairing":
                _pairedFingerprints.Add(fingerprint);
                return null;
            case "Ping":
            case "AbortCurrentPayment":
                return null;
            case "GetDeviceInfo":
                // NetworkStatus is always true in this stub, whatever the host's connection,
                // whereas a real terminal reports whether its link is actually up.
                return new
                {
                    SerialNumber = Serial,
                    FingerPrint = fingerprint,
                    NetworkStatus = true,
                    TerminalSettings = new
                    {
                        TerminalId = "T" + Serial[^4..],
                        SerialNumber = Serial,
                        Model = "N86",
                        ApplicationVersion = "1.0." + _terminalDataVersion,
                        IsActive = "Aktif",
                        TerminalSalesType = "Standart",
                        IsUnattendedMode = _unattended,
                    },
                };
            case "EnterKioskMode":
            case "ExitKioskMode":
                _unattended = method == "EnterKioskMode";
                return new { IsAttended = !_unattended };
            case "UpdateTerminalData":
                _terminalDataVersion++;
                return new { Response = $"Terminal parametreleri güncellendi (sürüm {_terminalDataVersion})." };
            case "CompleteSale":
                return View(CompleteSale(sale!));
            case "AddPayment":
            case "AddPaymentAndFinalizeSale":
                return View(AddPayment(sale!, method == "AddPaymentAndFinalizeSale"));
            case "CompleteUncompletedSale":
                return View(CompleteUncompleted(sale!));
            case "AbandonSuspendedSale":
                return View(Abandon(sale!));
            case "CancelSale":
                return View(Cancel(sale!));
            case "GetSaleResult":
            case "GetCancellationResult":
                return View(Find(sale!));
            case "ListPendingSaleWithDetail":
                var pending = _sales.Where(s => s.StatusId is 1 or 2 or 23).ToList();
                if (pending.Count == 0) throw new PavoFault(228, "Askıda satış yok.");
                return new
                {
                    Sales = pending.Select(s => new
                    {
                        s.Id, s.SaleNumber, s.OrderNo, TotalPrice = s.Total, s.StatusId,
                        AddedPayments = s.Payments.Select(PaymentView), IsSuspendedSale = true,
                        SaleDate = s.SaleDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    }),
                    SalesCount = pending.Count,
                };
            case "GetReturnableSale":
                return Returnable(Find(sale!));
            case "PartialReturn":
                return View(PartialReturn(sale!));
            case "CreateReport":
                return CreateReport((string?)body["ReportType"]);
            case "ListReports":
                return ListReports((JsonObject)body["ReportData"]!);
            default:
                throw new PavoFault(9, "Bilinmeyen metot: " + method);
        }
    }

    private Sale CompleteSale(JsonObject request)
    {
        var orderNo = (string?)request["OrderNo"];
        if (_sales.Any(s => !s.IsReturn && s.OrderNo == orderNo && s.StatusId is not (7 or 11 or 13)))
            throw new PavoFault(129, "Sipariş numarası daha önce kullanıldı.");
        var items = request["AddedSaleItems"] as JsonArray;
        if (items is null || items.Count == 0) throw new PavoFault(28, "Satış kalemi yok.");

        var sale = new Sale { Id = _nextId++, OrderNo = orderNo, SaleDate = DateTime.Now };
        sale.SaleNumber = "S" + sale.Id.ToString("D6", CultureInfo.InvariantCulture);
        foreach (var item in items.Cast<JsonObject>())
        {
            var quantity = (decimal)item["ItemQuantity"]!;
            var unitPrice = (decimal)item["UnitPriceAmount"]!;
            var total = (decimal)item["TotalPriceAmount"]!;
            if (Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero) != total)
                throw new PavoFault(21, $"Kalem tutarı tutmuyor: {item["Name"]}");
            var rate = (string?)item["TaxGroupCode"] switch
            {
                "KDV20" => 20, "KDV10" => 10, "KDV1" => 1,
                _ => throw new PavoFault(24, "Tanımsız vergi grubu."),
            };
            sale.Lines.Add(new Line
            {
                Id = _nextId++, Name = (string)item["Name"]!, Quantity = quantity, UnitPrice = unitPrice, Total = total,
                VatRate = rate, UnitCode = (string?)item["UnitCode"] ?? "C62",
            });
        }

        sale.Gross = sale.Lines.Sum(l => l.Total);
        if (sale.Gross != (decimal)request["GrossPrice"]!) throw new PavoFault(22, "Brüt tutar kalemlerle tutmuyor.");
        var discount = (decimal?)request["PriceEffect"]?["Amount"] ?? 0m;
        sale.Total = sale.Gross - discount;
        if (sale.Total != (decimal)request["TotalPrice"]!) throw new PavoFault(23, "Toplam tutar indirimle tutmuyor.");
        var payments = (request["PaymentInformations"] as JsonArray ?? []).Cast<JsonObject>().ToList();
        if (payments.Sum(p => (decimal)p["Amount"]!) != sale.Total) throw new PavoFault(59, "Ödeme toplamı satış tutarına eşit değil.");

        _sales.Add(sale);
        TakePayments(sale, payments);
        FinalizeIfPaid(sale);
        return sale;
    }

    private Sale AddPayment(JsonObject request, bool finalize)
    {
        var sale = Pending((string?)request["SaleNumber"]);
        var payments = (request["PaymentInformations"] as JsonArray ?? []).Cast<JsonObject>().ToList();
        if (Paid(sale) + payments.Sum(p => (decimal)p["Amount"]!) > sale.Total) throw new PavoFault(186, "Ödeme kalan tutarı aşıyor.");
        TakePayments(sale, payments);
        if (finalize) FinalizeIfPaid(sale);
        return sale;
    }

    private Sale CompleteUncompleted(JsonObject request)
    {
        var sale = Pending((string?)request["SaleNumber"]);
        var remaining = sale.Total - Paid(sale);
        if (remaining > 0)
        {
            // The device takes the rest with the first tool it is allowed to use.
            var mediator = (int?)request["AllowedPaymentMediators"]?[0]?["Mediator"] ?? Cash;
            TakePayments(sale, [new JsonObject { ["Mediator"] = mediator, ["Amount"] = remaining }]);
        }

        FinalizeIfPaid(sale);
        return sale;
    }

    private Sale Abandon(JsonObject request)
    {
        var sale = Pending((string?)request["SaleNumber"]);
        ReversePayments(sale);
        sale.StatusId = 7;
        return sale;
    }

    private Sale Cancel(JsonObject request)
    {
        var sale = Find(request);
        if (sale.StatusId is 11 or 13) throw new PavoFault(3, "Satış zaten iptal edilmiş.");
        if (sale.StatusId != 6 || sale.IsReturn) throw new PavoFault(6, "Satış tamamlanmamış.");
        if (sale.Lines.Any(l => l.ReturnedQuantity > 0)) throw new PavoFault(3, "İadesi yapılmış satış iptal edilemez.");
        ReversePayments(sale);
        sale.StatusId = 11;
        return sale;
    }

    private Sale PartialReturn(JsonObject request)
    {
        var original = _sales.FirstOrDefault(s => s.Id == (long)request["RelatedSaleId"]!)
            ?? throw new PavoFault(1, "Satış bulunamadı.");
        if (original.StatusId != 6) throw new PavoFault(6, "Satış tamamlanmamış.");
        var document = new Sale { Id = _nextId++, OrderNo = original.OrderNo, SaleDate = DateTime.Now, IsReturn = true };
        document.SaleNumber = "R" + document.Id.ToString("D6", CultureInfo.InvariantCulture);
        foreach (var item in ((JsonArray)request["AddedSaleItems"]!).Cast<JsonObject>())
        {
            var line = original.Lines.FirstOrDefault(l => l.Id == (long)item["RelatedSaleItemId"]!)
                ?? throw new PavoFault(111, "İade kalemi satışta yok.");
            var quantity = (decimal)item["ItemQuantity"]!;
            var amount = (decimal)item["ReturnAmount"]!;
            if (quantity > line.Quantity - line.ReturnedQuantity || amount > line.Total - line.ReturnedAmount)
                throw new PavoFault(111, "İade miktarı/tutarı iade edilebilir olanı aşıyor.");
            line.ReturnedQuantity += quantity;
            line.ReturnedAmount += amount;
            document.Lines.Add(new Line
            {
                Id = _nextId++, Name = line.Name, Quantity = quantity, UnitPrice = line.UnitPrice, Total = amount,
                VatRate = line.VatRate, UnitCode = line.UnitCode,
            });
        }

        document.Gross = document.Total = document.Lines.Sum(l => l.Total);
        foreach (var refund in (request["PaymentInformations"] as JsonArray ?? []).Cast<JsonObject>())
        {
            var related = (long?)refund["RelatedPaymentId"];
            var paid = original.Payments.FirstOrDefault(p => p.Id == related);
            document.Payments.Add(new Payment
            {
                Id = _nextId++, Amount = (decimal)refund["Amount"]!, Mediator = (int)refund["Mediator"]!, StatusId = 2,
                OperationTypeId = 2, RelatedPaymentId = related, Online = paid?.Online is null ? null : Online(paid.Online.AcquirerId, approved: true),
            });
        }

        if (document.Payments.Count > 0 && document.Payments.Sum(p => p.Amount) != document.Total)
            throw new PavoFault(200, "İade ödemesi iade tutarına eşit değil.");
        document.StatusId = 6;
        document.Invoices.Add($"IADE{_zNo:D4}-{++_receiptNo:D4}");
        _sales.Add(document);
        return document;
    }

    private object CreateReport(string? type)
    {
        if (type is not ("XReport" or "ZReport")) throw new PavoFault(9, "Rapor tipi geçersiz.");
        var periodStart = _reports.LastOrDefault(r => r.Type == "Z")?.Created ?? DateTime.MinValue;
        var period = _sales.Where(s => s.SaleDate > periodStart).ToList();
        var report = new Report
        {
            BatchId = _nextId++,
            Type = type[..1],
            ZReportNo = type == "ZReport" ? _zNo.ToString("D4", CultureInfo.InvariantCulture) : "",
            TotalPayment = period.Where(s => s.StatusId == 6).Sum(s => s.IsReturn ? -s.Total : s.Total),
            TotalCancelled = period.Where(s => s.StatusId is 11 or 13).Sum(s => s.Total),
            Created = DateTime.Now,
        };
        _reports.Add(report);
        if (type == "ZReport")
        {
            _zNo++;
            _receiptNo = 0;
        }

        return null!;
    }

    private object ListReports(JsonObject query)
    {
        var from = DateTime.Parse((string)query["StartDate"]!, CultureInfo.InvariantCulture);
        var to = DateTime.Parse((string)query["EndDate"]!, CultureInfo.InvariantCulture).AddDays(1);
        var type = (string?)query["ReportType"];
        return new
        {
            Reports = _reports
                .Where(r => r.Created >= from && r.Created < to && (type is null || r.Type == type))
                .Select(r => new
                {
                    r.BatchId, BatchType = r.Type, r.ZReportNo, TotalPaymentAmount = r.TotalPayment,
                    TotalCancelledAmount = r.TotalCancelled,
                    CreateDate = r.Created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                }),
        };
    }

    private void TakePayments(Sale sale, List<JsonObject> payments)
    {
        foreach (var info in payments)
        {
            var mediator = (int)info["Mediator"]!;
            if (mediator is not (Cash or Card)) throw new PavoFault(17, "Ödeme aracı tanımlı değil.");
            // Card approval here depends only on DeclineCards, and a decline always carries
            // response code 51 with the same text, while the acquirer id is always "62". A real
            // terminal sends the card to the acquiring bank, whose answer decides the payment and
            // whose codes can vary.
            var declined = mediator == Card && DeclineCards;
            sale.Payments.Add(new Payment
            {
                Id = _nextId++, Amount = (decimal)info["Amount"]!, Mediator = mediator, StatusId = declined ? 3 : 2,
                Online = mediator == Card ? Online("62", approved: !declined) : null,
            });
        }
    }

    private void FinalizeIfPaid(Sale sale)
    {
        if (Paid(sale) != sale.Total)
        {
            // A declined or missing payment leaves the sale suspended on the device.
            sale.StatusId = 23;
            return;
        }

        sale.StatusId = 6;
        sale.Invoices.Add($"{_zNo:D4}-{++_receiptNo:D4}");
    }

    private void ReversePayments(Sale sale)
    {
        foreach (var paid in sale.Payments.Where(p => p.StatusId == 2 && p.OperationTypeId == 1).ToList())
        {
            sale.Payments.Add(new Payment
            {
                Id = _nextId++, Amount = paid.Amount, Mediator = paid.Mediator, StatusId = 2, OperationTypeId = 2,
                RelatedPaymentId = paid.Id,
            });
        }
    }

    private static decimal Paid(Sale sale)
    {
        var reversed = sale.Payments.Where(p => p.RelatedPaymentId is not null).Select(p => p.RelatedPaymentId).ToHashSet();
        return sale.Payments.Where(p => p.OperationTypeId == 1 && p.StatusId == 2 && !reversed.Contains(p.Id)).Sum(p => p.Amount);
    }

    private Sale Pending(string? saleNumber)
        => _sales.FirstOrDefault(s => s.SaleNumber == saleNumber && s.StatusId is 1 or 2 or 23)
            ?? throw new PavoFault(1, "Satış bulunamadı.");

    private Sale Find(JsonObject query)
    {
        var orderNo = (string?)query["OrderNo"];
        var saleNumber = (string?)query["SaleNumber"];
        var invoiceNo = (string?)query["InvoiceNo"];
        return _sales.LastOrDefault(s => !s.IsReturn
                && (saleNumber is null || s.SaleNumber == saleNumber)
                && (orderNo is null || s.OrderNo == orderNo)
                && (invoiceNo is null || s.Invoices.Contains(invoiceNo))
                && (saleNumber ?? orderNo ?? invoiceNo) is not null)
            ?? throw new PavoFault(1, "Satış bulunamadı.");
    }

    private OnlineInfo Online(string acquirerId, bool approved)
    {
        var id = _nextId++;
        return new OnlineInfo(acquirerId, approved ? (100000 + id).ToString(CultureInfo.InvariantCulture) : null,
            id.ToString(CultureInfo.InvariantCulture), _zNo.ToString(CultureInfo.InvariantCulture),
            approved ? "00" : "51", approved ? null : "Yetersiz bakiye", $"{Serial}-{id}");
    }

    private object View(Sale sale)
    {
        var factor = sale.Gross == 0 ? 1m : sale.Total / sale.Gross;
        var groups = sale.Lines.GroupBy(l => l.VatRate).ToList();
        var taxes = new List<(decimal TaxRate, decimal TotalTaxAmount, decimal TotalAmount)>();
        var allocated = 0m;
        for (var i = 0; i < groups.Count; i++)
        {
            // The total discount is spread over the VAT groups; the last group takes the remainder.
            var amount = i == groups.Count - 1
                ? sale.Total - allocated
                : Math.Round(groups[i].Sum(l => l.Total) * factor, 2, MidpointRounding.AwayFromZero);
            allocated += amount;
            var rate = groups[i].Key;
            taxes.Add((rate, Math.Round(amount * rate / (100 + rate), 2, MidpointRounding.AwayFromZero), amount));
        }

        return new
        {
            sale.Id, sale.SaleNumber, SaleUid = "U" + sale.Id, sale.OrderNo, sale.StatusId,
            SaleDate = sale.SaleDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            GrossPrice = sale.Gross, TotalPrice = sale.Total,
            TotalVATAmount = taxes.Sum(t => t.TotalTaxAmount), IsOffline = false,
            Taxes = taxes.Select(t => new { t.TaxRate, t.TotalTaxAmount, t.TotalAmount }), AddedPayments = sale.Payments.Select(PaymentView),
            FinancialDocuments = sale.Invoices.Select(n => new { InvoiceNo = n, DocumentNo = n }),
        };
    }

    private object Returnable(Sale sale)
    {
        if (sale.StatusId != 6) throw new PavoFault(6, "Satış tamamlanmamış.");
        return new
        {
            sale.Id, sale.SaleNumber, sale.OrderNo, sale.StatusId,
            AddedSaleItems = sale.Lines.Select(l => new
            {
                l.Id, l.Name, ItemQuantity = l.Quantity, UnitPriceAmount = l.UnitPrice, GrossPriceAmount = l.Total,
                TotalPriceAmount = l.Total, VATAmount = Math.Round(l.Total * l.VatRate / (100 + l.VatRate), 2, MidpointRounding.AwayFromZero),
                VATRate = (decimal)l.VatRate, UnitName = l.UnitCode, TaxGroupId = l.VatRate, IsGeneric = false, ConvertedTotal = l.Total,
                ReturnedQuantity = l.ReturnedQuantity, ReturnedAmount = l.ReturnedAmount,
                ReturnableQuantity = l.Quantity - l.ReturnedQuantity, ReturnableAmount = l.Total - l.ReturnedAmount,
            }),
            AddedPayments = sale.Payments.Select(PaymentView),
            FinancialDocuments = sale.Invoices.Select(n => new { InvoiceNo = n, DocumentNo = n }),
        };
    }

    private static object PaymentView(Payment p) => new
    {
        p.Id, PaymentAmount = p.Amount, PaymentTypeId = p.Mediator, PaymentMediatorId = p.Mediator, p.StatusId,
        IsExternal = false, OnlinePayment = p.Online, p.OperationTypeId, p.RelatedPaymentId,
    };

    private object Envelope(bool hasError, int? code, string? message, string fingerprint, long sequence, object? data) => new
    {
        HasError = hasError,
        ErrorCode = code,
        Message = message,
        TransactionHandle = new
        {
            SerialNumber = Serial,
            Fingerprint = fingerprint,
            TransactionSequence = sequence,
            TransactionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        },
        Data = data,
    };

    private sealed class PavoFault(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    private sealed record OnlineInfo(string AcquirerId, string? AuthorizationCode, string TransactionNo, string BatchNo,
        string ResponseCode, string? ResponseDescription, string AcquirerTransaction);

    private sealed class Sale
    {
        public long Id;
        public string SaleNumber = "";
        public string? OrderNo;
        public int StatusId = 2;
        public DateTime SaleDate;
        public decimal Gross;
        public decimal Total;
        public bool IsReturn;
        public readonly List<Line> Lines = [];
        public readonly List<Payment> Payments = [];
        public readonly List<string> Invoices = [];
    }

    private sealed class Line
    {
        public long Id;
        public string Name = "";
        public decimal Quantity;
        public decimal UnitPrice;
        public decimal Total;
        public int VatRate;
        public string UnitCode = "C62";
        public decimal ReturnedQuantity;
        public decimal ReturnedAmount;
    }

    private sealed class Payment
    {
        public long Id;
        public decimal Amount;
        public int Mediator;
        public int StatusId;
        public int OperationTypeId = 1;
        public long? RelatedPaymentId;
        public OnlineInfo? Online;
    }

    private sealed class Report
    {
        public long BatchId;
        public string Type = "";
        public string ZReportNo = "";
        public decimal TotalPayment;
        public decimal TotalCancelled;
        public DateTime Created;
    }
}
