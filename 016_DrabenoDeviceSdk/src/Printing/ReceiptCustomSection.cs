namespace Drabeno.DeviceSdk.Printing;

/// <summary>Fişe el ile eklenen metin bölümü.</summary>
/// <param name="Title">Başlık metni</param>
/// <param name="Body">Gövde metin</param>
/// <param name="Position">Fiş üzerindeki konumu</param>
public sealed record ReceiptCustomSection(
    string Title,
    string Body,
    ReceiptSectionPosition Position);
