using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// outbound loyalty wiring, read from the <c>Loyalty</c>
/// configuration section (env var <c>Loyalty__*</c>).
/// </summary>
public sealed class LoyaltyOptions
{
    /// <summary>Base URL of the loyalty module, e.g. http://host:8800</summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Master switch. Off by default.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Seconds. Like the other numeric settings, this is not range-checked when read, so zero or
    /// negative configured values come through unchanged.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 5;

    /// <summary>Shared v1 ops secret; B&amp;G clients send it as a Bearer token.</summary>
    public string? AgentToken { get; init; }

    /// <summary>How often the background sync pushes catalog state to the SaaS.</summary>
    public int CatalogSyncMinutes { get; init; } = 30;

    /// <summary>Background drain tick.</summary>
    public int PollSeconds { get; init; } = 15;

    public int BatchSize { get; init; } = 50;

    /// <summary>Non-retryable (4xx) rejections after this many tries → dead.</summary>
    public int MaxAttempts { get; init; } = 12;

    /// <summary>Retry backoff floor — first retry waits ~this long.</summary>
    public int BaseBackoffSeconds { get; init; } = 10;

    /// <summary>Retry backoff ceiling (jitter is added on top).</summary>
    public int MaxBackoffSeconds { get; init; } = 900;

    /// <summary>
    /// Master switch for pulling operator commands from the SaaS
    /// (the close-the-mailbox-loop piece). OFF by default: when enabled the pod
    /// accepts real operator-mailbox commands, so production must opt in.
    /// </summary>
    public bool CommandsEnabled { get; init; }

    /// <summary>How often the agent asks the SaaS for new operator commands.</summary>
    public int CommandPollSeconds { get; init; } = 10;

    /// <summary>Lease window per pulled batch — a crashed apply redelivers after expiry.</summary>
    public int CommandLeaseSeconds { get; init; } = 60;

    /// <summary>This pod's provider code — the pull-scope and the accept `provider` field.</summary>
    public string CommandProviderCode { get; init; } = "drabeno-superapp";

    /// <summary>Accept (this pod will run it) vs refuse each pulled command.</summary>
    public bool CommandAutoAccept { get; init; } = true;

    /// <summary>
    /// Keys absent from configuration fall back to the listed default. The provider code also falls
    /// back when the binder yields null, so it is never null.
    /// </summary>
    public static LoyaltyOptions FromConfiguration(IConfiguration configuration)
    {
        // GetSection never returns null. A missing Loyalty section yields an empty one, so every
        // key below takes its default and both master switches read false.
        var section = configuration.GetSection("Loyalty");
        // The defaults passed to GetValue repeat the property initializers. Change both together,
        // or an object built directly and one read from configuration will disagree.
        return new LoyaltyOptions
        {
            BaseUrl = section.GetValue<string?>("BaseUrl"),
            Enabled = section.GetValue<bool>("Enabled"),
            TimeoutSeconds = section.GetValue<int>("TimeoutSeconds", 5),
            AgentToken = section.GetValue<string?>("AgentToken"),
            PollSeconds = section.GetValue<int>("PollSeconds", 15),
            BatchSize = section.GetValue<int>("BatchSize", 50),
            MaxAttempts = section.GetValue<int>("MaxAttempts", 12),
            BaseBackoffSeconds = section.GetValue<int>("BaseBackoffSeconds", 10),
            MaxBackoffSeconds = section.GetValue<int>("MaxBackoffSeconds", 900),
            CatalogSyncMinutes = section.GetValue<int>("CatalogSyncMinutes", 30),
            CommandsEnabled = section.GetValue<bool>("CommandsEnabled"),
            CommandPollSeconds = section.GetValue<int>("CommandPollSeconds", 10),
            CommandLeaseSeconds = section.GetValue<int>("CommandLeaseSeconds", 60),
            CommandProviderCode = section.GetValue<string?>("CommandProviderCode", "drabeno-superapp") ?? "drabeno-superapp",
            CommandAutoAccept = section.GetValue<bool>("CommandAutoAccept", true),
        };
    }
}
