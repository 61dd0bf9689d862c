using System.Text.Json;

namespace Drabeno.DeviceSdk.Labels;

/// <summary>
/// Tek bir etiket öğesinin çözümlenmiş hâli.
/// </summary>
/// <param name="BarcodeError">
/// Barkod/QR rasterize başarısızlık nedeni; barkod/QR öğesi değilse ya da
/// başarılıysa <c>null</c>.
/// </param>
public sealed record ResolvedLabelElement(
    JsonElement Element,
    string Id,
    string Type,
    bool Visible,
    string? BindingValue,
    IReadOnlyList<bool>? BarcodeModules,
    string? BarcodeError,
    bool[,]? QrMatrix
);
