using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// PATCH /api/orders/{id}/status:給內場 App 回報
/// Preparing / ReadyForPickup / Served(送上桌)/ Cancelled / Failed。
/// ClientRequestId 用於冪等:同一 request id 重試不會重複記狀態(會回當前狀態)。
/// </summary>
public sealed record UpdateFulfillmentStatusRequest(
    string ClientRequestId,
    string Status,
    string CourierUserId,
    string FailureReason,
    string? CourierId = null);

/// <summary>一次多選翻單(列印杯標前置動作;依此值 DB 驗證,非文案字串)。</summary>
public sealed record BulkFulfillmentStatusRequest(
    string[] CheckIds,
    string Status);

/// <summary>Bulk 略過項:格式錯誤、不支援狀態或 check 不存在。不影響同批其餘項。</summary>
public sealed record BulkFulfillmentSkippedItem(string CheckId, string Reason);

/// <summary>Bulk 結果(Updated + Skipped;列印交由呼叫端對 Updated 清單執行)。</summary>
public sealed record BulkFulfillmentStatusResponse(
    int Updated,
    IReadOnlyList<BulkFulfillmentSkippedItem> Skipped);

/// <summary>
/// 內場 App 把整桌移到另一桌。
/// ClientRequestId 冪等:同 id 重試會照原本的結果回一次(不會重複搬)。
/// NewTableId 必須是已存在的桌號。
/// ExpectedVersion(可選,樂觀鎖):呼叫端讀取 check 時記下 version,搬桌時送出;
/// 若中間有別人改過這張 check,回 optimistic_lock_failed。
/// </summary>
public sealed record TransferTableRequest(
    string ClientRequestId,
    string NewTableId,
    long? ExpectedVersion = null);

/// <summary>
/// 把來源 check 合併到目的 check。
/// ExpectedVersion(可選,樂觀鎖,同搬桌):若來源 check 中間被改過,回 optimistic_lock_failed。
/// DestinationWaiterId:目的單需指定服務員時帶入。
/// CustomerResolution:來源 check 有未處理的客戶互動時帶入的處理結果。
/// </summary>
public sealed record MergeCheckRequest(
    string ClientRequestId,
    string SourceCheckId,
    long? ExpectedVersion = null,
    string? DestinationWaiterId = null,
    string? CustomerResolution = null
);

/// <summary>
/// 撤銷併桌。ClientRequestId 冪等。
/// </summary>
public sealed record UnmergeCheckRequest(
    string ClientRequestId);

/// <summary>
/// 內場 App 覆蓋出菜單位(course)。
/// </summary>
public sealed record SetLineCourseRequest(
    int CourseNo);

/// <summary>
/// 內場 App 送小費金額。
/// </summary>
public sealed record SetTipRequest(
    long Amount);
