/*
 * Holds one terminal's point-of-sale settings as a mutable property bag with no behaviour beyond
 * its properties. Properties without an initializer start at their type default: false for flags,
 * 0 for numbers and null for nullable strings. The initialized block from TileSize onward starts
 * with the listed values, mostly true flags and uppercase string tokens. Nothing in this class
 * checks or limits the values that are assigned.
 */
namespace Drabeno.LocalCore.Pos;

internal sealed class PosTerminalSettingsRow
{
    public bool QuickPickFreeSizingEnabled { get; set; }
    public bool QuickPickFreePositioningEnabled { get; set; }
    public bool QuickPickCategoryTwoRowsEnabled { get; set; }
    public bool QuickPickClassicVisualsEnabled { get; set; }
    public bool DarkThemeEnabled { get; set; }
    public bool AutoPrintParkedSaleTicketEnabled { get; set; }
    public bool AskPrintParkedSaleTicketEnabled { get; set; }
    public bool SecondPriceEnabled { get; set; }
    public bool CardPaymentConfirmEnabled { get; set; }
    /// <summary>
    /// Starts at 0 with no range check, so negative or very large counts are accepted as written.
    /// </summary>
    public long QuantityDecimalPlaces { get; set; }
    public bool RetailPackageServiceEnabled { get; set; }
    public bool AskPrintReceiptEnabled { get; set; }
    public bool CashManagementEnabled { get; set; }
    public bool CallerIdPopupAutoOpenEnabled { get; set; }
    public bool SelfServiceNameEnabled { get; set; }
    public bool MultiBarcodeEnabled { get; set; }
    public bool SelfServiceQueueNoEnabled { get; set; }
    public bool PrintGroupLinesEnabled { get; set; }
    public bool SaleLabelEnabled { get; set; }
    /// <summary>
    /// Both printer fields start null, which stays distinct from an empty string.
    /// </summary>
    public string? SaleLabelPrinterId { get; set; }
    public string? SaleLabelPrinterKind { get; set; }
    /// <summary>
    /// Reads always return true and any assigned value is discarded, so this flag cannot be turned
    /// off through this property.
    /// </summary>
    public bool SaleLabelShowFooter { get => true; set { } }
    /// <summary>
    /// Offsets start at 0 and accept negative values.
    /// </summary>
    public decimal SaleLabelOffsetXMm { get; set; }
    public decimal SaleLabelOffsetYMm { get; set; }
    public bool CancelReasonPromptEnabled { get; set; }
    public bool ParkedMergeConfirmEnabled { get; set; }
    public bool ParkedMergeButtonEnabled { get; set; }
    /// <summary>
    /// The only nullable flag, so null is a third state separate from true and false; with no
    /// initializer it starts null.
    /// </summary>
    public bool? OrderNoteButtonEnabled { get; set; }

    /// <summary>
    /// From here on each default differs from the type default, so a freshly constructed row
    /// already has these values.
    /// </summary>
    public string TileSize { get; set; } = "medium";
    public long GridColumns { get; set; } = 3;
    public bool CustomerDisplayActive { get; set; } = true;
    public long QuickPickGridRowHeight { get; set; } = 96;
    public long QuickPickTileGap { get; set; } = 8;
    public bool QuickPickTapSoundEnabled { get; set; } = true;
    public bool CashChangeScreenEnabled { get; set; } = true;
    public bool QuickPickShowStockEnabled { get; set; } = true;
    /// <summary>
    /// Stored independently of DarkThemeEnabled; nothing in this class keeps the two consistent.
    /// </summary>
    public string ThemeMode { get; set; } = "LIGHT";
    public bool ManualPriceEntryEnabled { get; set; } = true;
    public bool ShiftEnabled { get; set; } = true;
    public bool SaleGridShowStockEnabled { get; set; } = true;
    public bool MixedWeighingEnabled { get; set; } = true;
    public bool SalePriceStripEnabled { get; set; } = true;
    public bool QuickPickReorderEnabled { get; set; } = true;
    public bool MiscProductEnabled { get; set; } = true;
    public bool ReceiptPrintEnabled { get; set; } = true;
    public bool ReportsChartsEnabled { get; set; } = true;
    public bool DocumentCancelButtonEnabled { get; set; } = true;
    public bool CallerIdNotificationEnabled { get; set; } = true;
    public string CallerIdPresentationMode { get; set; } = "POPUP";
    public long CustomerDisplayFontScale { get; set; } = 4;
    public bool NotificationSoundEnabled { get; set; } = true;
    public string NotificationToastPosition { get; set; } = "BOTTOM_RIGHT";
    /// <summary>
    /// These per-target flags default true while PrintGroupLinesEnabled defaults false; this class
    /// does not combine them.
    /// </summary>
    public bool PrintGroupLinesAccount { get; set; } = true;
    public bool PrintGroupLinesKitchen { get; set; } = true;
    public bool PrintGroupLinesCourier { get; set; } = true;
    public bool PrintGroupLinesCancel { get; set; } = true;
    public bool PrintGroupLinesInfo { get; set; } = true;
    public bool PrintGroupLinesParked { get; set; } = true;
    public bool SaleLabelShowProductName { get; set; } = true;
    public bool SaleLabelShowPrice { get; set; } = true;
    public bool SaleLabelShowCustomer { get; set; } = true;
    public bool SaleLabelShowQr { get; set; } = true;
    public string SaleLabelMode { get; set; } = "PER_LINE";
    public string SaleLabelQrContent { get; set; } = "SALE_CODE";
    public string ParkedSaleTicketTarget { get; set; } = "RECEIPT";
    public string PrepLabelTiming { get; set; } = "ON_SEND";
    public bool QuantityTapDialogEnabled { get; set; } = true;
}
