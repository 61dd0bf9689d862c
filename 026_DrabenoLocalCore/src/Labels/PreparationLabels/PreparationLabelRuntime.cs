/*
 * Holds process-wide preparation-label state in statics that Initialize sets once: a logger, which
 * discards output until then, and the local terminal id. OwnerFor uses that id to decide which
 * terminal a job is written to. PreparationLabelQueueSignal wraps an unbounded string channel
 * whose writer and reader are exposed separately.
 */
using System.Threading.Channels;
using Drabeno.LocalCore.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.LocalCore.Labels.PreparationLabels;

/// <summary>
/// Hazırlama etiketi servisinin süreç geneli durumu: günlükçü ve bu terminalin kimliği. İşler,
/// onları işleyecek yerel terminale yazılır; bekleyen işler bu kimlikle süzülür.
/// </summary>
internal static class PreparationLabelRuntime
{
    public static ILogger Logger { get; private set; } = NullLogger.Instance;

    public static string? LocalTerminalId { get; private set; }

    public static void Initialize(ILogger logger, string? terminalId)
    {
        Logger = logger;
        // Blank or whitespace ids are stored as null, so OwnerFor falls back to the caller's
        // terminal instead of assigning jobs to an empty owner.
        LocalTerminalId = string.IsNullOrWhiteSpace(terminalId) ? null : terminalId;
    }

    /// <summary>
    /// Example: with LocalTerminalId "T1", every scope maps to "T1". With null, a scope whose
    /// TerminalId is "T2" gives "T2".
    /// </summary>
    public static string OwnerFor(AuthenticatedScope scope) => LocalTerminalId ?? scope.TerminalId;

    public static void NoteQueued() => Logger.LogDebug("Hazırlama etiketi işi kuyruğa alındı.");
}

public sealed class PreparationLabelQueueSignal
{
    /// <summary>
    /// Unbounded means writes never wait or drop, and items pile up if nothing reads them.
    /// </summary>
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();

    public ChannelWriter<string> Writer => _channel.Writer;

    public ChannelReader<string> Reader => _channel.Reader;
}

public sealed record PreparationLabelJobSummary(string JobId, string PrinterProfileId, int LabelCount);
