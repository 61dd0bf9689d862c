using System;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış etiketi içeriği.</summary>
public sealed record SaleLabelContent(
    SaleLabelItem Item,
    string DocumentNo,
    string CustomerName,
    string QrValue,
    SaleLabelOptions Options,
    DateTimeOffset? SoldAtLocal = null,
    SaleLabelHeader? Header = null,
    string? QrCaption = null);
