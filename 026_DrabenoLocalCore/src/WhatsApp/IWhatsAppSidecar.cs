namespace Drabeno.LocalCore.WhatsApp;

/// <summary>WhatsApp role states as driven by the supervisor. All additive:
/// NOT_INSTALLED / UNSUPPORTED leave working offline POS unchanged.</summary>
public static class WhatsAppSidecarStates
{
    public const string Disabled = "DISABLED";
    public const string OtherTerminal = "OTHER_TERMINAL";
    public const string NotInstalled = "NOT_INSTALLED";
    public const string Unsupported = "UNSUPPORTED";
    public const string Starting = "STARTING";
    public const string Running = "RUNNING";
    public const string Restarting = "RESTARTING";
    public const string Installing = "INSTALLING";
}

/// <summary>Authors of order-draft messages: staff may supplement an
/// unsubmitted draft directly without losing customer-context continuity.</summary>
public static class WhatsAppAuthor
{
    public const string Customer = "CUSTOMER";
    public const string Bot = "BOT";
    public const string StaffPos = "STAFF_POS";
    public const string StaffPhone = "STAFF_PHONE";
}

/// <summary>Contract-visible draft statuses. SUBMITTED means the draft reached the normal
/// Main/Cloud order path — never a second order universe.</summary>
public static class WhatsAppDraftStatus
{
    public const string Building = "BUILDING";
    public const string AwaitingConfirm = "AWAITING_CONFIRM";
    public const string Submitted = "SUBMITTED";
    public const string Cancelled = "CANCELLED";
    public const string Expired = "EXPIRED";
}

/// <summary>Result of a loopback send. Only Sent is terminal
/// success; others stay retryable/visible and never silently drop the order.</summary>
public enum WhatsAppSendOutcome { Sent, NotConnected, Rejected, Failed }

/// <summary>Loopback API surface of the supervised sidecar. Implementations must only
/// accept the bundled loopback process: the launcher delivers the port and a randomized
/// bearer through private stdin, and clients send it on every request.</summary>
public interface IWhatsAppSidecarClient
{
    Task<WhatsAppSidecarRemoteState> GetStateAsync(CancellationToken ct);
    Task<string> GetQrAsync(CancellationToken ct);
    Task<WhatsAppSidecarRemoteState> LinkAsync(string method, string? phone, CancellationToken ct);
    Task<WhatsAppSidecarRemoteState> LogoutAsync(CancellationToken ct);
    Task<IReadOnlyList<WhatsAppSidecarEvent>> GetEventsAsync(long after, int waitSeconds, CancellationToken ct);
    Task AckAsync(long upTo, CancellationToken ct);
    /// <summary>
    /// Non-Sent outcomes remain retryable, so a retry of the same message should keep its
    /// clientMessageId.
    /// </summary>
    Task<WhatsAppSendResult> SendAsync(string clientMessageId, string chatKey, string text, CancellationToken ct);
}

/// <summary>One supervised sidecar process. ReadyPort resolves on the first valid
/// {"ready":true,"port":N} stdout line and faults if the process exits first
/// (readiness handshake). Disposing must terminate the process — no
/// orphan handsets.</summary>
public interface IWhatsAppSidecarProcess : IDisposable
{
    int Id { get; }
    /// <summary>
    /// Await this before CreateClient: the port is known only after the readiness line, and an
    /// early process exit faults the task instead of leaving it pending.
    /// </summary>
    Task<int> ReadyPort { get; }
    Task<int> WaitForExitAsync(CancellationToken ct);
    /// <summary>
    /// Dispose must also end the process, so a path that never reaches StopAsync still leaves no
    /// orphan.
    /// </summary>
    Task StopAsync();
}

/// <summary>Launcher seam for the LocalCore supervisor: absence of the bundled runtime
/// (NOT_INSTALLED) and non-Windows hosts (UNSUPPORTED) must never disturb the offline POS.</summary>
public interface IWhatsAppSidecarLauncher
{
    /// <summary>
    /// False on non-Windows hosts unless a sidecar is named explicitly; those surface as Unsupported
    /// while the offline POS keeps running.
    /// </summary>
    bool IsSupported { get; }
    (string ProgramPath, IReadOnlyList<string> BaseArguments)? Locate();
    IWhatsAppSidecarProcess Start(WhatsAppSidecarStartInfo info);
    /// <summary>
    /// token is the randomized bearer delivered at launch; the client sends it on every request so
    /// the sidecar can reject other callers.
    /// </summary>
    IWhatsAppSidecarClient CreateClient(int port, string token);
}
