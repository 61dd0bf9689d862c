/*
 * Keeps this agent's single pairing in memory behind a lock and mirrors it to pairing.json, with
 * the device secret wrapped by the protector before it is written. The constructor loads the file
 * once. Save and Clear then update both the file and the cached value. Load turns a missing,
 * unreadable or unprotectable file into "unpaired" (null). AgentPaths picks the directory the
 * store is built on. It tries a command-line argument first, then an environment variable, then
 * the common application data folder.
 */
using System.Text.Json;

namespace Drabeno.ClientAgent;

/// <summary>
/// Holds the (fixed) pairing of this agent. Persisted to
/// <c>%ProgramData%\Drabeno Retail\ClientAgent\pairing.json</c> with the secret wrapped
/// by <see cref="ISecretProtector"/>.
/// </summary>
public sealed class AgentConfigStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and Load reads with the same
    /// options that Save writes with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly object _gate = new();
    private AgentPairing? _current;

    public AgentConfigStore(string directory, ISecretProtector protector)
    {
        _path = Path.Combine(directory, "pairing.json");
        _protector = protector;
        // The file is read only here, so Current reflects later changes only when they come
        // through Save or Clear on this instance.
        _current = Load();
    }

    public AgentPairing? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>Persists <paramref name="pairing"/> (the secret is protected at rest). Atomic.</summary>
    public void Save(AgentPairing pairing)
    {
        // The secret is wrapped before the lock is taken, so only the file write and the swap of
        // _current are serialized.
        var stored = new StoredPairing(
            pairing.ServerHost, pairing.ServerPort, pairing.CertSha256, pairing.DeviceId,
            _protector.Protect(pairing.DeviceSecret), pairing.TerminalId, pairing.TerminalName);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a sibling .tmp file and moving it over pairing.json means the target is
            // either the old file or the complete new one. If the write or the move throws,
            // _current keeps its previous pairing.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Json));
            File.Move(tmp, _path, overwrite: true);
            _current = pairing;
        }
    }

    /// <summary>Forgets the pairing. Idempotent.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _current = null;
            // Deleting a file that is already gone does not throw, so repeat calls succeed. Only
            // IOException is swallowed, and _current is already null by then.
            try { File.Delete(_path); } catch (IOException) { /* best effort */ }
        }
    }

    private AgentPairing? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var stored = JsonSerializer.Deserialize<StoredPairing>(File.ReadAllText(_path), Json);
            if (stored is null) return null;
            // A null from Unprotect is treated like a missing file, so the agent starts unpaired.
            var secret = _protector.Unprotect(stored.ProtectedDeviceSecret);
            if (secret is null) return null;
            return new AgentPairing(stored.ServerHost, stored.ServerPort, stored.CertSha256,
                stored.DeviceId, secret, stored.TerminalId, stored.TerminalName);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these three exception types mean "unpaired"; any other exception escapes from
            // the constructor.
            return null;
        }
    }

    /// <summary>
    /// On-disk shape of a pairing: the same fields as AgentPairing, but holding the protected
    /// secret instead of the plain one.
    /// </summary>
    private sealed record StoredPairing(
        string ServerHost, int ServerPort, string CertSha256,
        string DeviceId, string ProtectedDeviceSecret, string? TerminalId, string? TerminalName);
}

/// <summary>
/// Where the ClientAgent keeps its persistent state: `--ClientAgent:DataDirectory=`,
/// then the <c>ClientAgent__DataDirectory</c> environment variable, then
/// <c>%ProgramData%\Drabeno Retail\ClientAgent</c>.
/// </summary>
public static class AgentPaths
{
    public static string ResolveDataDirectory(string[] args)
    {
        // The first argument with this prefix wins, matched case-insensitively.
        // "--clientagent:datadirectory=D:\x" yields "D:\x", while a bare prefix yields "" and
        // falls through to the environment variable.
        var fromArgs = args.FirstOrDefault(a => a.StartsWith("--ClientAgent:DataDirectory=", StringComparison.OrdinalIgnoreCase));
        var fromArg = fromArgs is null ? null : fromArgs["--ClientAgent:DataDirectory=".Length..];
        if (!string.IsNullOrWhiteSpace(fromArg)) return fromArg;

        var env = Environment.GetEnvironmentVariable("ClientAgent__DataDirectory");
        if (!string.IsNullOrWhiteSpace(env)) return env;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Drabeno Retail", "ClientAgent");
    }
}
