using System.Collections.Generic;

namespace Drabeno.InposSidecar;

/// <summary>Строка VAT-корзины продажи для ответа.</summary>
public sealed record VatBucketDto(int RateBasisPoints, long VatMinor, long GrossMinor);

/// <summary>Наружный результат продажи.</summary>
public sealed record SaleExecuteResult(
    int Error,
    string ErrorName,
    int Detail,
    string Stage,
    uint ReceiptNo,
    uint ZNo,
    int EcrDateTimeUnix,
    long TotalAmountMinor,
    long AmountToPayMinor,
    IReadOnlyList<VatBucketDto> Vat);

/// <summary>Наружный результат отчётов.</summary>
/// <param name="ErrorName">То же что у <see cref="SaleExecuteResult.ErrorName"/>.</param>
public sealed record ReportResultDto(int Error, string ErrorName, uint ReportNo, int EcrDateTimeUnix);
