namespace Drabeno.LocalCore.Labels.SaleLabels;
// 销售小票标签测试打印请求
public sealed record SaleLabelTestPrintRequest(
    string PrinterId,
    string PrinterKind,
    bool? ShowProductName,
    bool? ShowPrice,
    bool? ShowCustomer,
    bool? ShowQr,
    bool? ShowFooter = null,
    decimal? OffsetXMm = null,
    decimal? OffsetYMm = null,
    string? Mode = null,
    string? QrContent = null,
    bool? ShowCompanyName = null,
    string? CompanyName = null,
    bool? ShowWebsite = null,
    string? Website = null,
    bool? ShowPhone = null,
    string? Phone = null,
    string? FeedbackUrl = null,
    string? FeedbackCaption = null);
