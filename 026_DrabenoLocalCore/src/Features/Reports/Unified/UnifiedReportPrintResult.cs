using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>ESC/POS 印表目標（已解析好的印表機設定、印表機設定檔與紙寬）。</summary>
public sealed record UnifiedPrintTarget(PrinterProfileRow Printer, ReceiptPrinterProfile Profile, int Width);

/// <summary>一次 ESC/POS 印表的實際結果（單一來源；<c>PrintAsync</c> 從此映射到自己已發布的欄位）。</summary>
public sealed record UnifiedPrintOutcome(
    bool Sent,
    int ChunksSent,
    int ChunkCount,
    long BytesSent,
    int LineCount,
    string? PrinterId,
    string? PrinterName,
    string? ErrorCode,
    string? ErrorMessage);
