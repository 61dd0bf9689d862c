using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Represents filtered Z-report data.
/// </summary>
/// <param name="Reports">Reports returned by the API.</param>
public sealed record PavoReportsData(IReadOnlyList<PavoReportRow> Reports);

/// <summary>
/// Represents one Z-report row.
/// </summary>
/// <param name="BatchId">Batch identifier.</param>
/// <param name="BatchType">Batch type.</param>
/// <param name="ZReportNo">Z-report number.</param>
/// <param name="TotalPaymentAmount">Total payment amount.</param>
/// <param name="TotalCancelledAmount">Total cancelled amount.</param>
/// <param name="CreateDate">Creation date text.</param>
public sealed record PavoReportRow(
    long BatchId,
    string BatchType,
    string ZReportNo,
    decimal TotalPaymentAmount,
    decimal TotalCancelledAmount,
    string CreateDate);

/// <summary>
/// Represents Z-report query parameters.
/// </summary>
/// <param name="StartDate">Start date.</param>
/// <param name="EndDate">End date.</param>
/// <param name="ReportType">Report type.</param>
public sealed record PavoReportQuery(string StartDate, string EndDate, string ReportType);
