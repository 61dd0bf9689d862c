namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// 自動更新的對外狀態快照。
///
/// 欄位語意:
///   <see cref="Available"/>    是否偵測到比本機更新的版本。
///   <see cref="CurrentVersion"/>  本機運行中的版本。
///   <see cref="AvailableVersion"/> 可用的最新版本號(若 <see cref="Available"/> 為 false 則為 null)。
///   <see cref="LastCheckedUtc"/> 最後一次檢查的 UTC 時間;從未檢查時為 null。
///   <see cref="Note"/>          狀態說明。
///   <see cref="MandatoryAutoApply"/> 是否為強制自動更新。
///   <see cref="LastOutcome"/>  最近一次更新結果代碼(null=尚未發生過更新結果)。
///   <see cref="LastOutcomeDetail"/> 最近一次更新結果的詳細說明。
///   <see cref="LastOutcomeUtc"/> 最近一次更新結果發生時間;從未發生過時為 null。
///   <see cref="LastOutcomeToVersion"/> 最近一次更新結果的目標版本。
///   <see cref="Phase"/>     目前狀態階段,預設為 idle。
///   <see cref="PhaseVersion"/> 目前狀態階段對應的版本號。
///   <see cref="DownloadedBytes"/> 下載階段已下載位元組。
///   <see cref="TotalBytes"/> 下載階段總位元組。
///   <see cref="PhaseStartedUtc"/> 目前階段開始時間。
///   <see cref="PhaseError"/> 失敗階段的錯誤訊息。
///   <see cref="PhaseErrorDetail"/> 失敗階段的補充診斷。
///   <see cref="LastResult"/> 最近一次更新執行的結果;若從未執行過則為 null。
///   <see cref="Cancellable"/> 目前階段是否可取消。
/// </summary>
public sealed record UpdateStatus(
    bool Available,
    string CurrentVersion,
    string? AvailableVersion,
    DateTimeOffset? LastCheckedUtc,
    string Note,
    bool MandatoryAutoApply = false,
    // 最近一次更新結果:代碼、說明文字、發生時間與目標版本。
    string? LastOutcome = null,
    string? LastOutcomeDetail = null,
    DateTimeOffset? LastOutcomeUtc = null,
    string? LastOutcomeToVersion = null,

    // 目前自動更新的狀態階段與進度。
    string Phase = "idle",
    string? PhaseVersion = null,
    long DownloadedBytes = 0L,
    long TotalBytes = 0L,
    DateTimeOffset? PhaseStartedUtc = null,
    string? PhaseError = null,
    string? PhaseErrorDetail = null,

    // 最近一次自動更新的執行結果;null 代表從未執行過。
    UpdateResult? LastResult = null,

    // 目前是否可取消。
    bool Cancellable = false);

/// <summary>
/// 觸發套用更新的結果。Started 為 true 表示已啟動更新;
/// false 表示未啟動,ReasonCode 與 Detail 解釋原因。
/// </summary>
public sealed record UpdateApplyResult(bool Started, string ReasonCode, string Detail);
