using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>Result of reprinting an X or Z report.</summary>
public sealed record ReportResult(string ReportNo, DateTimeOffset PrintedAtUtc, MoneyMinor Total);
