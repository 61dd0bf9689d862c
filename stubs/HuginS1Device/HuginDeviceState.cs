// Stand-in for a Hugin S1 fiscal printer's PC-Link interface: the printer's memory (known POS
// hardware, the open document, recent documents, EFT transactions, Z period) and its rules.
using System.Globalization;
using System.Text.Json.Nodes;

namespace HuginS1Device;

public sealed class HuginDeviceState
{
    /// <summary>How many closed documents getstatus reports; older ones fall out of the window.</summary>
    public const int LastDocumentsWindow = 20;

    private const int AcquirerId = 46;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly object _gate = new();
    private readonly HashSet<string> _pairedHardware = new(StringComparer.Ordinal);
    private readonly List<Document> _closed = [];
    private readonly List<Eft> _efts = [];
    private readonly HashSet<string> _dropResponse = new(StringComparer.Ordinal);
    private Document? _active;
    private int _documentNo;
    private int _zNo = 1;
    private int _receiptNo;
    private long _transactionId = 9000;

    public HuginDeviceState(string serial) => Serial = serial;

    public string Serial { get; }

    /// <summary>When set, the bank declines every card.</summary>
    public bool DeclineCards { get; set; }

    /// <summary>The next call of <paramref name="path"/> is carried out but its answer is dropped.</summary>
    public void DropNextResponse(string path)
    {
        lock (_gate) _dropResponse.Add(path);
    }

    internal bool TakeDroppedResponse(string path)
    {
        lock (_gate) return _dropResponse.Remove(path);
    }

    internal object Handle(string path, string softwareId, string hardwareId, JsonObject body)
    {
        lock (_gate)
        {
            try
            {
                if (path == "pair")
                {
                    if (softwareId.Length == 0 || hardwareId.Length == 0)
                        throw new HuginFault("ERR_NOT_PAIRED", "Software ID ve Hardware ID zorunludur.");
                    _pairedHardware.Add(hardwareId);
                    return Success(Info());
                }

                if (!_pairedHardware.Contains(hardwareId))
                    throw new HuginFault("ERR_NOT_PAIRED", "Bu kasa yazarkasayla eşleştirilmemiş.");
                return Success(path switch
                {
                    "getinfo" => Info(),
                    "getstatus" => new
                    {
                        state = "READY",
                        activeDocument = _active is null ? null : View(_active),
                        lastDocuments = Enumerable.Reverse(_closed).Take(LastDocumentsWindow).Select(View),
                    },
                    "setDocumentOpen" => Open(),
                    "eftInit" => EftInit(body),
                    "setDocumentFinalize" => Finalize(body),
                    "setDocumentCancel" => Cancel(),
                    "eftRefund" => Refund(body),
                    "getreport" => Report((string?)body["reportType"]),
                    _ => throw new HuginFault("ERR_UNKNOWN_COMMAND", "Bilinmeyen komut: " + path),
                });
            }
            catch (HuginFault fault)
            {
                return new { result = "ERROR", error = new { code = fault.Code, title = fault.Code, description = fault.Message }, metadata = Metadata() };
            }
        }
    }

    private object Open()
    {
        if (_active is not null) throw new HuginFault("ERR_INVALID_STATE", "Yazarkasada açık belge var.");
        _active = new Document { Id = $"{_zNo:D4}-{++_documentNo:D5}", Opened = DateTime.Now };
        return new { documentId = _active.Id, documentTime = Time(_active.Opened) };
    }

    private object EftInit(JsonObject body)
    {
        var document = _active ?? throw new HuginFault("ERR_INVALID_STATE", "Açık belge yok.");
        var eft = Charge(Amount(body["amount"]));
        document.Efts.Add(eft);
        return EftView(eft);
    }

    private object Finalize(JsonObject body)
    {
        var document = _active ?? throw new HuginFault("ERR_INVALID_STATE", "Açık belge yok.");
        var items = ((JsonArray)body["items"]!).Cast<JsonObject>().ToList();
        if (items.Count == 0) throw new HuginFault("ERR_TOTAL_MISMATCH", "Belgede satır yok.");
        foreach (var item in items)
        {
            if (Math.Round(Amount(item["quantity"]) * Amount(item["unitPrice"]), 2, MidpointRounding.AwayFromZero) != Amount(item["amount"]))
                throw new HuginFault("ERR_ITEM_AMOUNT", $"Satır tutarı tutmuyor: {item["name"]}");
        }

        var totals = (JsonObject)body["totals"]!;
        var documentTotal = items.Sum(i => Amount(i["amount"]));
        var discounts = (totals["discounts"] as JsonArray ?? []).Sum(d => Amount(d!["amount"]));
        var netTotal = documentTotal - discounts;
        if (documentTotal != Amount(totals["documentTotal"]) || netTotal != Amount(totals["netTotal"]))
            throw new HuginFault("ERR_TOTAL_MISMATCH", "Belge toplamı satırlarla tutmuyor.");

        var payments = ((JsonArray)body["payments"]!).Cast<JsonObject>().ToList();
        var recorded = payments.Where(p => (string?)p["type"] == "EFT_POS" && (bool?)p["detailedResponse"] != true).Sum(p => Amount(p["amount"]));
        if (recorded != document.Efts.Sum(e => e.Amount))
            throw new HuginFault("ERR_EFT_MISMATCH", "Belgedeki kart ödemeleri alınan EFT tutarıyla tutmuyor.");
        var paid = payments.Sum(p => Amount(p["amount"]));
        var cash = payments.Where(p => (string?)p["type"] == "CASH").Sum(p => Amount(p["amount"]));
        if (paid < netTotal || paid - netTotal > cash)
            throw new HuginFault("ERR_TOTAL_MISMATCH", "Ödemeler belge toplamını karşılamıyor.");

        // A card sent with detailedResponse is charged by the printer's own EFT terminal now.
        Eft? charged = null;
        foreach (var payment in payments.Where(p => (string?)p["type"] == "EFT_POS" && (bool?)p["detailedResponse"] == true))
        {
            charged = Charge(Amount(payment["amount"]));
            document.Efts.Add(charged);
        }

        var factor = documentTotal == 0 ? 1m : netTotal / documentTotal;
        var vat = items.Sum(i =>
        {
            var rate = (int)i["vatRate"]!;
            return Math.Round(Amount(i["amount"]) * factor * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);
        });
        Close(document, "COMPLETED", netTotal);
        return new
        {
            receiptNo = document.ReceiptNo,
            eftPayment = charged is null ? null : new
            {
                amount = Money(charged.Amount),
                authorizationCode = charged.AuthorizationCode,
                additionalData = new { acquirerId = AcquirerId, bankReferenceNo = charged.BankReferenceNo },
            },
            totals = new { documentTotal = Money(netTotal), vatTotal = Money(vat), cashReturn = Money(paid - netTotal) },
        };
    }

    private object Cancel()
    {
        var document = _active ?? throw new HuginFault("ERR_INVALID_STATE", "Açık belge yok.");
        // Cards already taken for the open document are voided with it.
        foreach (var eft in document.Efts)
        {
            eft.Refunded = eft.Amount;
        }

        Close(document, "CANCELLED", 0m);
        return new { documentStatus = "CANCELLED", eDocumentNo = (string?)null, receiptNo = document.ReceiptNo };
    }

    private object Refund(JsonObject body)
    {
        var reference = (string?)body["bankReferenceNo"];
        var eft = _efts.FirstOrDefault(e => e.BankReferenceNo == reference && (int?)body["acquirerId"] == AcquirerId
                && _closed.Any(d => d.Status == "COMPLETED" && d.Efts.Contains(e)))
            ?? throw new HuginFault("ERR_REFUND_NOT_ALLOWED", "Bu referansla tamamlanmış kart ödemesi yok.");
        var amount = Amount(body["amount"]);
        if (amount <= 0 || amount > eft.Amount - eft.Refunded)
            throw new HuginFault("ERR_REFUND_AMOUNT_EXCEEDED", "İade tutarı iade edilebilir tutarı aşıyor.");
        eft.Refunded += amount;
        return new { transactionId = ++_transactionId, acquirerId = AcquirerId, amount = Money(amount), authorizationCode = $"R{_transactionId % 1000000:D6}" };
    }

    private object Report(string? type)
    {
        if (type is not ("X" or "Z")) throw new HuginFault("ERR_INVALID_PARAMETER", "Rapor tipi X ya da Z olmalı.");
        if (type == "Z" && _active is not null) throw new HuginFault("ERR_INVALID_STATE", "Açık belge varken Z raporu alınamaz.");
        var period = _closed.Where(d => d.ZNo == _zNo && d.Status == "COMPLETED").ToList();
        var header = new { receiptNo = (++_receiptNo).ToString("D4", Inv), receiptDate = Time(DateTime.Now) };
        var totals = new { documentCount = period.Count, total = Money(period.Sum(d => d.Total)) };
        if (type == "Z")
        {
            header = new { receiptNo = _zNo.ToString("D4", Inv), receiptDate = header.receiptDate };
            _zNo++;
            _receiptNo = 0;
        }

        return new { reportHeader = header, totals };
    }

    private Eft Charge(decimal amount)
    {
        if (DeclineCards) throw new HuginFault("ERR_EFT_DECLINED", "Banka işlemi onaylamadı (51 - yetersiz bakiye).");
        var id = ++_transactionId;
        var eft = new Eft { TransactionId = id, Amount = amount, AuthorizationCode = $"{id % 1000000:D6}", BankReferenceNo = $"{Serial}{id}" };
        _efts.Add(eft);
        return eft;
    }

    private void Close(Document document, string status, decimal total)
    {
        document.Status = status;
        document.Total = total;
        document.ReceiptNo = (++_receiptNo).ToString("D4", Inv);
        document.ZNo = _zNo;
        _closed.Add(document);
        _active = null;
    }

    private object Info() => new { serialNumber = Serial, model = "HUGIN S1", firmwareVersion = "2.1.0" };

    private object Success(object data) => new { result = "SUCCESS", data, metadata = Metadata() };

    private static object Metadata() => new { timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv) };

    private static object View(Document d) => new
    {
        documentId = d.Id,
        documentStatus = d.Status,
        amount = Money(d.Status == "OPEN" ? d.Efts.Sum(e => e.Amount) : d.Total),
        documentTime = Time(d.Opened),
        eftPayments = d.Efts.Select(e => new { paymentId = e.TransactionId, amount = Money(e.Amount) }),
        receiptNo = d.ReceiptNo,
    };

    private static object EftView(Eft eft) => new
    {
        transactionId = eft.TransactionId,
        amount = Money(eft.Amount),
        authorizationCode = eft.AuthorizationCode,
        additionalData = new { acquirerId = AcquirerId, bankReferenceNo = eft.BankReferenceNo },
    };

    private static decimal Amount(JsonNode? node)
        => decimal.Parse((string?)node ?? throw new HuginFault("ERR_INVALID_PARAMETER", "Tutar eksik."), NumberStyles.Number, Inv);

    private static string Money(decimal value) => value.ToString("0.00", Inv);

    private static string Time(DateTime value) => value.ToString("dd.MM.yyyy HH:mm", Inv);

    private sealed class HuginFault(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    private sealed class Document
    {
        public string Id = "";
        public string Status = "OPEN";
        public DateTime Opened;
        public decimal Total;
        public string? ReceiptNo;
        public int ZNo;
        public readonly List<Eft> Efts = [];
    }

    private sealed class Eft
    {
        public long TransactionId;
        public decimal Amount;
        public decimal Refunded;
        public string AuthorizationCode = "";
        public string BankReferenceNo = "";
    }
}
