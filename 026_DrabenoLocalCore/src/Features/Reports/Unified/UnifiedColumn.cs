namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>泛用報表的欄位定義。<paramref name="Key"/> 為報表專屬、穩定、不含空白的鍵；<paramref name="Label"/> 為中文顯示文字；<paramref name="Kind"/> 的值須為 <see cref="UnifiedReportIdioms"/> 所列成員之一。</summary>
public sealed record UnifiedColumn(string Key, string Label, string Kind);
