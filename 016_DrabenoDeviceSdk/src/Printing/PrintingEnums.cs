namespace Drabeno.DeviceSdk.Printing;

public enum TextAlign
{
    Left,
    Center,
    Right
}

public enum CutType
{
    None,
    Full,
    Partial
}

/// <summary>
/// The value is the ESC p pin byte: 0 drives pin 2, 1 drives pin 5.
/// </summary>
public enum DrawerPin : byte
{
    Pin2 = 0,
    Pin5 = 1
}

public enum BarcodeSymbology
{
    Code128,
    Code39,
    Ean13,
    Ean8,
    Itf,
    UpcA
}

public enum QrErrorCorrectionLevel
{
    L,
    M,
    Q,
    H,
    Low = L,
    Medium = M,
    Quartile = Q,
    High = H
}

public enum ReceiptEncoding
{
    Cp857,
    Cp858,
    Cp1254,
    Iso8859_9,
    /// <summary>
    /// Text is drawn as raster images, so any character prints.
    /// </summary>
    RasterUtf8
}

public enum PaperWidth
{
    Mm58,
    Mm80,
    Width58mm = Mm58
}

/// <summary>
/// Document kind of a receipt; the Turkish document-type names are aliases.
/// </summary>
public enum ReceiptKind
{
    Sale,
    /// <summary>
    /// Sale whose fiscal receipt was issued on the fiscal device.
    /// </summary>
    SaleFiscal,
    Return,
    Gift,
    Purchase,
    Collection,
    Payment,
    GoodsIssue,
    Direct,
    Test,
    Refund = Return,
    IadeFisi = Return,
    HediyeFisi = Gift,
    AlisFisi = Purchase,
    TahsilatMakbuzu = Collection,
    CollectionReceipt = Collection
}

public enum ReceiptEDocumentKind
{
    EArsiv,
    EFatura,
    EAdisyon,
    EArchive = EArsiv,
    EInvoice = EFatura
}

/// <summary>
/// Where a custom section prints on a sale receipt. The template designer's names are aliases of
/// the four positions.
/// </summary>
public enum ReceiptSectionPosition
{
    Header,
    BeforeLines,
    AfterLines,
    Footer,
    BeforeHeader = Header,
    TopOfReceipt = Header,
    AfterHeader = BeforeLines,
    AfterReceiptInfo = BeforeLines,
    BeforeTotals = BeforeLines,
    AfterItems = AfterLines,
    AfterTotals = AfterLines,
    BeforeFooter = Footer,
    BottomOfReceipt = Footer
}

public enum ReceiptCustomerBlockPosition
{
    BeforeMeta,
    AfterMeta,
    AfterTotals,
    AboveLines = AfterMeta
}

/// <summary>
/// Where a custom section prints on a preparation ticket.
/// </summary>
public enum PrepSectionPosition
{
    Header,
    BeforeLines,
    AfterLines,
    Footer,
    AboveOrderInfo = Header,
    AboveItems = BeforeLines,
    AboveOrderTotal = AfterLines,
    BottomOfTicket = Footer
}

public enum PrepFontSize
{
    Normal,
    Small,
    Large,
    Kucuk = Small,
    Buyuk = Large
}
