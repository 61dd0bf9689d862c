/*
 * Holds the read view of one check (header, line counts, payments and lines) and turns it into
 * short diagnostic text. CloseProblem inspects the state after a close or cancel and returns a
 * message or null, and Summary builds a single-line description, optionally with a trail of client
 * operations. Amounts are stored in minor units and formatted with Money, while line quantities
 * are thousandths and are divided by 1000 in Format.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Drabeno.LocalCore.Infrastructure.Logging;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Bir adisyonun okunmuş — istemciye taşınacak kadar küçük — görünümü (bkz. <see cref="CheckSnapshotService.ReadAsync"/>).</summary>
public sealed record CheckSnapshot(CheckHeader Header, LineStats LineStats, IReadOnlyList<PaymentRow> Payments, IReadOnlyList<CheckLineRow> Lines)
{
    /// <summary>Kapanış/iptal sonrasında dönüş değeri beklenir; hâlen uygunsa null.</summary>
    public string? CloseProblem(string operation)
    {
        // A check still "Open" is always a problem. Any operation other than "cancel" gets the
        // closing message.
        if (Header.Lifecycle == "Open")
        {
            return operation == "cancel"
                ? "iptal sonrası adisyon hâlâ açık"
                : "kapanış sonrası adisyon hâlâ açık (mali fiş kesilemedi → geri alındı ya da kapanmadı)";
        }

        // A closed check is still a problem when its sale is Completed but the fiscal status is
        // pending, failed or awaiting recovery. Otherwise the result is null.
        return Header.FiscalStatus is "FiscalPending" or "FiscalFailed" or "FiscalRecoveryRequired" && Header.SaleStatus == "Completed"
            ? $"satış mali fiş bekliyor (fiscal={Header.FiscalStatus})"
            : null;
    }

    public string Summary(CheckTrail? trail)
    {
        var header = Header;
        var text = new StringBuilder();
        text.Append("adisyon=").Append(header.Id).Append(" no=").Append(header.CheckNo).Append(" tür=").Append(header.CheckType);
        // A null source or "POS" is left out, so only other order sources appear.
        if (header.OrderSource is not null and not "POS") text.Append(" sipariş=").Append(header.OrderSource);
        if (header.TableName is not null) text.Append(" masa=").Append(header.TableName);
        text.Append(" kişi=").Append(header.GuestCount);
        text.Append(" durum=").Append(header.Lifecycle).Append('/').Append(header.Settlement);
        text.Append(" satır=").Append(LineStats.Total);
        if (LineStats.Voided > 0) text.Append(" (iptal=").Append(LineStats.Voided).Append(')');
        text.Append(" toplam=").Append(Money(header.GrandTotal)).Append(" ödenen=").Append(Money(header.PaidTotal));
        // Remaining and discount appear only when they are nonzero.
        if (header.Remaining != 0) text.Append(" kalan=").Append(Money(header.Remaining));
        if (header.DiscountTotal != 0) text.Append(" indirim=").Append(Money(header.DiscountTotal));

        // Geçerli (Posted/TransferredToSale) ödemeler: yöntem = toplam — teşhiste "neye karşı ödendi" sorusu.
        var valid = Payments.Where(p => p.Status is "Posted" or "TransferredToSale").ToList();
        // Payments are summed per method in the order each method first appears. For example, Cash
        // 1000 and 250 plus Card 500 give "Cash:12.50+Card:5.00".
        if (valid.Count > 0)
            text.Append(" ödeme=").Append(string.Join("+", valid.GroupBy(p => p.Method).Select(g => $"{g.Key}:{Money(g.Sum(p => p.Amount))}")));
        // Cancelled payments are only counted, not summed.
        var voidedPayments = Payments.Count(p => p.Status == "Cancelled");
        if (voidedPayments > 0) text.Append(" iptalÖdeme=").Append(voidedPayments);

        // The duration is omitted when OpenedAt does not parse.
        if (Duration() is { } duration) text.Append(" süre=").Append(LifecycleMonitorWorker.Duration(duration));
        text.Append(" açan=").Append(header.OpenedBy);
        if (header.SaleId is not null) text.Append(" satış=").Append(header.SaleId).Append(" mali=").Append(header.FiscalStatus ?? "-");
        // The clients list is always written when a trail is given, even if empty, while users
        // appear only if there are any.
        if (trail is not null)
        {
            text.Append(" işlem=").Append(trail.TotalOps);
            text.Append(" istemci=").Append(string.Join(",", trail.Clients));
            var users = trail.Users.ToList();
            if (users.Count > 0) text.Append(" kullanıcılar=").Append(string.Join(",", users));
        }

        return text.ToString();
    }

    private TimeSpan? Duration()
    {
        // Timestamps without an offset are read as UTC. A missing or unparsable ClosedAt measures
        // up to now, as for a check that is still open.
        if (!DateTimeOffset.TryParse(Header.OpenedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var opened))
            return null;
        var end = DateTimeOffset.TryParse(Header.ClosedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var closed) ? closed : DateTimeOffset.UtcNow;
        return end - opened;
    }

    /// <summary>
    /// Decimal division is exact, so 12345 gives "123.45" and -50 gives "-0.50".
    /// </summary>
    internal static string Money(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Adisyon başlığı + ödeme özeti için okunan satır.</summary>
public sealed class CheckHeader
{
    public string Id { get; set; } = string.Empty;
    public string CheckNo { get; set; } = string.Empty;
    public string CheckType { get; set; } = string.Empty;
    /// <summary>"POS" = normal adisyon; diğer değerler farklı sipariş kaynaklarıdır.</summary>
    public string? OrderSource { get; set; }
    public string? TableName { get; set; }
    public long GuestCount { get; set; }
    public string Lifecycle { get; set; } = string.Empty;
    public string Settlement { get; set; } = string.Empty;
    public long GrandTotal { get; set; }
    public long PaidTotal { get; set; }
    public long Remaining { get; set; }
    public long DiscountTotal { get; set; }
    public string? OpenedAt { get; set; }
    public string? ClosedAt { get; set; }
    public string? OpenedBy { get; set; }
    public string? SaleId { get; set; }
    public string? FiscalStatus { get; set; }
    public string? SaleStatus { get; set; }
}

/// <summary>Satır sayısı + iptal edilenler ayrı — "20 satır" 19 aktif + 1 iptal olabiliyor, bu teşhiste kilit.</summary>
public sealed class LineStats
{
    public long Total { get; set; }
    public long Voided { get; set; }
}

/// <summary>Bir satırın tam görünümü: fiyat/tutar <b>kuruş</b>, miktar <b>gramaj</b>.</summary>
public sealed class CheckLineRow
{
    public long LineNo { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// Thousandths of the unit: 1500 prints as "1.5" and 2000 as "2".
    /// </summary>
    public long Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public long UnitPrice { get; set; }
    public long LineTotal { get; set; }
    /// <summary>
    /// Format treats only the value 1 as voided.
    /// </summary>
    public long IsVoided { get; set; }
    public string KitchenStatus { get; set; } = string.Empty;
    public string? AddedBy { get; set; }
    public string? Source { get; set; }
    public string? AddedAt { get; set; }

    public string Format() =>
        $"#{LineNo} {ProductName} ({ProductId}) miktar={(Quantity / 1000m).ToString("0.###", CultureInfo.InvariantCulture)} {Unit} "
        + $"fiyat={CheckSnapshot.Money(UnitPrice)} tutar={CheckSnapshot.Money(LineTotal)} mutfak={KitchenStatus}"
        + (IsVoided == 1 ? " İPTAL" : string.Empty)
        + $" ekleyen={AddedBy ?? "-"} giriş={Source ?? "-"} eklendi={AddedAt ?? "-"}";
}

/// <summary>Bir ödemenin özeti: tutar kuruş; <c>Method</c> yöntem kodu, <c>Status</c> ödeme durumu.</summary>
public sealed class PaymentRow
{
    public long Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
