/*
 * Holds the agent's settings and the JSON request shapes for its HTTP endpoints. FromConfiguration
 * builds one AgentConfig at startup, taking each value from an upper-case flat key first and an
 * Agent: section key second. It gets the token from ResolveToken, which may read a per-machine
 * file located through DefaultTokenFilePath. The records are bound from request bodies, so their
 * JsonPropertyName attributes fix the wire names.
 */
namespace Drabeno.RongtaSyncAgent;

public sealed class AgentConfig
{
    public string? Token { get; init; }
    public string WindowClass { get; init; } = "TRLS1000Form";
    public string? WindowTitle { get; init; }
    public string? DefaultRongtaExePath { get; init; }
    public string? DefaultDataPath { get; init; }

    /// <summary>BILKUR etiket programı kısayolu/yolu (ör. %ProgramData%\Microsoft\... Masaüstü\bilkur 0.2.lnk ya da bilkur.exe).</summary>
    public string? BilkurExePath { get; init; }

    /// <summary>Onay kutusu için en fazla bekleme süresi (sn, 0-35).</summary>
    public int BilkurConfirmSeconds { get; init; } = 25;

    /// <summary>BILKUR onay kutusunu tanımak için örnekleme periyodu (ms).</summary>
    public int BilkurConfirmPollMs { get; init; } = 500;
    /// <summary>
    /// FromConfiguration never sets this, BilkurConfirmPollMs, FullVirtualKey or FileLockRetryMs,
    /// so a config built there keeps their initializer values.
    /// </summary>
    public int IncrementalVirtualKey { get; init; } = 119;
    public int FullVirtualKey { get; init; } = 120;

    public int[] FileLockRetryMs { get; init; } = new[] { 250, 500, 1000, 2000 };

    /// <summary>
    /// The ?? chains only skip keys that are missing; a key that is present with an empty value
    /// wins over the later sources.
    /// </summary>
    public static AgentConfig FromConfiguration(IConfiguration cfg)
    {
        // BilkurConfirmSeconds is clamped to 0..35, so a configured 60 becomes 35 and -5 becomes
        // 0; when the key is absent, GetValue supplies 25.
        return new AgentConfig
        {
            Token = ResolveToken(cfg),
            WindowClass = cfg["RONGTA_WINDOW_CLASS"] ?? cfg["Agent:WindowClass"] ?? "TRLS1000Form",
            WindowTitle = cfg["RONGTA_WINDOW_TITLE"] ?? cfg["Agent:WindowTitle"],
            DefaultRongtaExePath = cfg["RONGTA_EXE_PATH"] ?? cfg["Agent:RongtaExePath"],
            DefaultDataPath = cfg["RONGTA_DATA_PATH"] ?? cfg["Agent:DataPath"],
            BilkurExePath = cfg["RONGTA_BILKUR_EXE"] ?? cfg["Agent:BilkurExePath"],
            BilkurConfirmSeconds = Math.Clamp(cfg.GetValue("Agent:BilkurConfirmSeconds", 25), 0, 35),
        };
    }

    /// <summary>
    /// Token çözümü: önce env/appsettings (RONGTA_AGENT_TOKEN, Agent:Token), yoksa per-machine token dosyası
    /// (RONGTA_AGENT_TOKEN_FILE, Agent:TokenFile, varsayılan %ProgramData%\Drabeno Retail\Config\rongta-agent.token).
    /// Dosya okunamıyor/boşsa null döner → loopback güven modu (uyarı loglanır).
    /// </summary>
    public static string? ResolveToken(IConfiguration cfg)
    {
        var fromConfig = cfg["RONGTA_AGENT_TOKEN"] ?? cfg["Agent:Token"];
        if (!string.IsNullOrWhiteSpace(fromConfig))
        {
            // A token from configuration is only trimmed and has no minimum length, unlike the
            // file token below.
            return fromConfig.Trim();
        }

        var tokenFile = cfg["RONGTA_AGENT_TOKEN_FILE"] ?? cfg["Agent:TokenFile"] ?? DefaultTokenFilePath();
        try
        {
            if (!string.IsNullOrWhiteSpace(tokenFile) && File.Exists(tokenFile))
            {
                var fromFile = File.ReadAllText(tokenFile).Trim();
                // File content shorter than 16 characters after trimming counts as no token: a
                // file holding "abc" yields null, and the agent then skips the header check.
                return fromFile.Length >= 16 ? fromFile : null;
            }
        }
        catch
        {
            // Okunamayan token dosyası servisi düşürmesin; loopback modunda devam edilir (uyarı loglanır).
        }

        return null;
    }

    /// <summary>
    /// DoNotVerify returns the path under the common application data folder even when that folder
    /// does not exist, leaving File.Exists to decide.
    /// </summary>
    public static string DefaultTokenFilePath() =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Drabeno Retail", "Config", "rongta-agent.token");
}

/// <summary>
/// One entry of AgentSyncRequest.Files: a file name plus its bytes as base64.
/// </summary>
public sealed record AgentFilePayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("contentBase64")] string ContentBase64);

/// <summary>
/// Body of both sync endpoints. ScaleIp comes last and defaults to null, so JSON without scaleIp
/// still binds.
/// </summary>
public sealed record AgentSyncRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("scaleId")] string ScaleId,
    [property: System.Text.Json.Serialization.JsonPropertyName("dataPath")] string? DataPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("installationPath")] string? InstallationPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("trigger")] string Trigger,
    [property: System.Text.Json.Serialization.JsonPropertyName("timeoutMs")] int? TimeoutMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("files")] IReadOnlyList<AgentFilePayload> Files,
    [property: System.Text.Json.Serialization.JsonPropertyName("scaleIp")] string? ScaleIp = null);
