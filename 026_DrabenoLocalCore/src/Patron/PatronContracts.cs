namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Returned by PatronEnableOrchestrator after the four phases.
/// POST /api/patron/enable 应在 200 响应里同时包含:
///   data.InstallationId    — 报给自己(写本地安装档案)
///   data.ServiceSecret     — Sync KEK 对应的 service token,本地持久化
///   data.Installation      — 4 phase 完成后的快照,前端 Card 用
/// </summary>
public sealed record PatronEnableResult(
    string InstallationId,
    string ServiceSecret,
    PatronInstallationInfo Installation);

// ─── Server-Pull proxied login（前端只接触本地 8088） ─────────────────────

/// <summary>
/// POST /api/patron/login body。设备沿用 install 时的 DeviceId/DeviceLabel ——
/// 不让客户端填设备身份,防止误用一个未注册的 deviceId 造成孤立 session。
/// </summary>
public sealed record PatronLoginRequest(
    string Email,
    string Password,
    string DeviceId,
    string DeviceLabel);

/// <summary>
/// 本地登录响应投影。Tokens / userId / session id / displayName 全部从 PatronSyncClient
/// 透传, LocalCore 不解释也不缓存。
/// </summary>
public sealed record PatronLoginOutcome(
    bool Success,
    string? Code,
    string? PatronUserId,
    string? SessionId,
    string? RefreshToken,
    string? AccessToken,
    DateTimeOffset? AccessTokenExpiresAt,
    bool MustChangePassword,
    string? DisplayName);

/// <summary>POST /api/patron/refresh body。RefreshToken 由本地 secure storage 提供。</summary>
public sealed record PatronRefreshRequest(string RefreshToken);

/// <summary>POST /api/patron/change-password body。CurrentPassword 即 login 时用的旧密码。</summary>
public sealed record PatronChangePasswordRequest(
    string PatronUserId,
    string CurrentPassword,
    string NewPassword);

/// <summary>GET /api/patron/validate-session 响应投影。</summary>
public sealed record PatronSessionValidation(
    bool Valid,
    string? PatronUserId,
    string? DisplayName,
    string? Email);
