namespace Drabeno.LocalCore.Labels.SaleLabels;
// 预览载荷
public sealed record SaleLabelPreview(
    string? PngBase64,
    decimal WidthMm,
    decimal HeightMm,
    int Dpi,
    bool RawCommandMode
);
