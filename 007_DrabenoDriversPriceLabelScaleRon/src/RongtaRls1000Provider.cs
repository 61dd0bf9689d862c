/*
 * Turns a scale target and catalog into one encoded file and hands it to the local agent through
 * RongtaAgentClient. Every failure comes back as a failed result rather than an exception: bad
 * encoding, an unreachable or timed-out agent, an unparseable reply, or an error code from the
 * agent. The format fixed in the constructor picks the serializer, file name, trigger and endpoint
 * for each push. It also decides which process flag the health check reports and whether
 * PushSetupAsync applies at all.
 */
using System.Diagnostics;
using System.Net.Http;
using Drabeno.DeviceSdk.PriceLabelScale;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Linq;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Rongta RLS1000 etiketli terazi sürücüsü. Ürün kataloğunu Rongta TX dosyası ya da Bilkur dış
/// veri dosyası olarak üretir, seçili kodlamayla kodlar ve yerel senkronizasyon ajanı
/// (RongtaSyncAgent) üzerinden teraziye gönderir; ajan hatalarını sürücü hata türlerine eşler.
/// </summary>
public sealed class RongtaRls1000Provider : IPriceLabelScaleProvider
{
    /// <summary>
    /// Returned unchanged through ProviderCode.
    /// </summary>
    public const string Code = "rongta-rls1000";

    /// <summary>
    /// In TX format the incremental push writes PLU.TXU with trigger "F8" to /sync/incremental, and
    /// the full push writes PLU.TXP with trigger "F9" to /sync/full.
    /// </summary>
    public const string IncrementalFileName = "PLU.TXU";
    public const string FullFileName = "PLU.TXP";

    /// <summary>Bilkur dış veri dosyası adı.</summary>
    public const string BilkurFileName = "DRABENO.PLU";

    /// <summary>
    /// Only Bilkur pushes use these: the constructor's bilkurReload flag picks BILKUR_RELOAD when
    /// true and NONE when false.
    /// </summary>
    public const string NoTrigger = "NONE";
    public const string BilkurReloadTrigger = "BILKUR_RELOAD";

    private readonly RongtaAgentClient _agent;
    private readonly RongtaTxLayout _layout;
    private readonly BilkurLayout _bilkurLayout;
    /// <summary>
    /// Read on every call, never reassigned, so one provider instance always speaks a single
    /// format.
    /// </summary>
    private readonly ScaleFileFormat _format;
    private readonly string _bilkurTrigger;
    private readonly ILogger _log;

    /// <summary>
    /// With only the required arguments you get Bilkur external-data format, the default layouts,
    /// reload trigger on, and a NullLogger, so _log is never null.
    /// </summary>
    public RongtaRls1000Provider(HttpClient http, string agentToken, RongtaTxLayout? layout = null, ILogger? logger = null,
        ScaleFileFormat format = ScaleFileFormat.BilkurExternalData, BilkurLayout? bilkurLayout = null, bool bilkurReload = true)
    {
        // An empty token means RongtaAgentClient sends no X-Agent-Token header at all.
        _agent = new RongtaAgentClient(http, agentToken);
        _layout = layout ?? RongtaTxLayout.Default;
        _bilkurLayout = bilkurLayout ?? BilkurLayout.Default;
        _format = format;
        _bilkurTrigger = bilkurReload ? BilkurReloadTrigger : NoTrigger;
        _log = logger ?? NullLogger.Instance;
    }

    public string ProviderCode => Code;

    /// <summary>Bilkur dış veri biçiminde her senkronda tam katalog gönderilir.</summary>
    public bool RequiresFullCatalogEachSync => _format == ScaleFileFormat.BilkurExternalData;

    private static string ResolveBaseUrl(PriceLabelScaleTarget target) =>
        string.IsNullOrWhiteSpace(target.AgentBaseUrl) ? RongtaAgentClient.DefaultBaseUrl : target.AgentBaseUrl!;

    public async Task<PriceLabelScaleResult<AgentHealth>> CheckHealthAsync(PriceLabelScaleTarget target, CancellationToken ct)
    {
        try
        {
            // GetHealthAsync returns null for any non-success status, and that is reported as
            // AgentDown just like a refused connection.
            var info = await _agent.GetHealthAsync(ResolveBaseUrl(target), ct);
            if (info is null) return PriceLabelScaleResult<AgentHealth>.Fail(AgentDown());
            // In Bilkur format the Bilkur process flag wins, but if the agent leaves it null the
            // Rongta flag is used instead.
            var rongtaRunning = _format == ScaleFileFormat.BilkurExternalData
                ? info.BilkurProcessRunning ?? info.RongtaProcessRunning  // Bilkur biçimi → botu/Bilkur'u sor
                : info.RongtaProcessRunning;
            // The first argument is true because reaching this line means the agent answered.
            return PriceLabelScaleResult<AgentHealth>.Ok(new AgentHealth(true, rongtaRunning, info.AgentVersion, info.LastBilkurReloadAtUtc));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return PriceLabelScaleResult<AgentHealth>.Fail(AgentDown());
        }
    }

    /// <summary>Bilkur dış veri yapılandırmasını (DisVeri.ini, <see cref="BilkurExternalDataSerializer.BuildDisVeriIni"/>)
    /// ajan üzerinden Bilkur kurulumuna yazdırır. Yalnızca Bilkur dış veri biçiminde geçerlidir.</summary>
    public async Task<PriceLabelScaleResult<string>> PushSetupAsync(PriceLabelScaleTarget target, CancellationToken ct)
    {
        // Refuses before any network call, and marks the error non-retryable because retrying
        // cannot change the format.
        if (_format != ScaleFileFormat.BilkurExternalData)
            return PriceLabelScaleResult<string>.Fail(new PriceLabelScaleError(PriceLabelScaleErrorKind.UnknownError, "RONGTA_SETUP_NOT_APPLICABLE",
                "Bilkur yapılandırması yalnızca Bilkur Dış Veri biçiminde geçerlidir.", "format != bilkur", false));
        // The data path is required because DisVeri.ini embeds the absolute path of DRABENO.PLU.
        if (string.IsNullOrWhiteSpace(target.RongtaDataPath))
            return PriceLabelScaleResult<string>.Fail(new PriceLabelScaleError(PriceLabelScaleErrorKind.UnknownError, "RONGTA_DATA_PATH_NOT_FOUND",
                "Rongta veri klasörü tanımlı değil; DisVeri.ini içindeki dosya yolu üretilemiyor.", "RongtaDataPath null", false));

        // Trailing separators are trimmed so Combine produces e.g. "C:\Data\DRABENO.PLU" from
        // "C:\Data\".
        var iniText = BilkurExternalDataSerializer.BuildDisVeriIni(
            System.IO.Path.Combine(target.RongtaDataPath!.TrimEnd('\\', '/'), BilkurFileName), _bilkurLayout);

        byte[] bytes;
        // The ini text is encoded with the same per-target encoding as the catalog files; any
        // exception becomes a non-retryable InvalidEncoding error.
        try { bytes = RongtaEncoding.GetBytes(iniText, target.Encoding); }
        catch (Exception e) { return PriceLabelScaleResult<string>.Fail(new PriceLabelScaleError(PriceLabelScaleErrorKind.InvalidEncoding, "RONGTA_ENCODING_ERROR", "DisVeri.ini kodlanamadı.", e.Message, false)); }

        AgentConfigureResponse? response;
        try
        {
            // The agent receives the installation path plus the ini bytes as base64 and decides
            // where to write them.
            response = await _agent.ConfigureAsync(ResolveBaseUrl(target),
                new AgentConfigureRequest(target.RongtaInstallationPath, Convert.ToBase64String(bytes)), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return PriceLabelScaleResult<string>.Fail(AgentDown());
        }
        // Null means the body was not valid JSON (ConfigureAsync swallows JsonException) or was
        // the JSON literal null; this is flagged retryable.
        if (response is null)
            return PriceLabelScaleResult<string>.Fail(new PriceLabelScaleError(PriceLabelScaleErrorKind.ProtocolError, "RONGTA_PROTOCOL_ERROR", "Terazi agent'ından geçersiz yanıt.", "null response", true));
        if (!response.Success)
            return PriceLabelScaleResult<string>.Fail(MapAgentError(response.ErrorCode, response.Message));
        // Reports the path the agent wrote to, or the bare name "DisVeri.ini" when the agent
        // returns none.
        return PriceLabelScaleResult<string>.Ok(response.Path ?? "DisVeri.ini");
    }

    public async Task<PriceLabelScaleResult<AgentInfo>> TestConnectionAsync(PriceLabelScaleTarget target, CancellationToken ct)
    {
        try
        {
            // A missing /info endpoint (404) or any other non-success status yields null and is
            // reported as AgentDown, not as a protocol error.
            var info = await _agent.GetInfoAsync(ResolveBaseUrl(target), ct);
            if (info is null) return PriceLabelScaleResult<AgentInfo>.Fail(AgentDown());
            // A null version is shown as "unknown"; the protocol version and process flag pass
            // through unchanged.
            return PriceLabelScaleResult<AgentInfo>.Ok(new AgentInfo(info.Version ?? "unknown", info.ProtocolVersion, info.RongtaProcessRunning));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return PriceLabelScaleResult<AgentInfo>.Fail(AgentDown());
        }
    }

    public Task<ScaleSyncOutcome> PushIncrementalAsync(PriceLabelScaleTarget target, IReadOnlyList<ScaleSyncEntry> entries, CancellationToken ct)
    {
        // Entries are flattened to plain items so PushAsync can run the name encoding check on
        // them in both formats.
        var items = new List<ScaleCatalogItem>(entries.Count);
        foreach (var e in entries) items.Add(e.Item);
        if (_format == ScaleFileFormat.BilkurExternalData)
        {
            // Bilkur has no delta file: the incremental push rebuilds the whole file from the
            // given items and differs from a full push only in its endpoint.
            var bilkurFile = BilkurExternalDataSerializer.BuildFile(items, _bilkurLayout);
            return PushAsync(target, "/sync/incremental", _bilkurTrigger, BilkurFileName, bilkurFile, items, items.Count, ct);
        }
        // TX delta is built from the entries themselves, not the flattened items, so whatever the
        // entry carries beyond Item reaches the serializer.
        var file = RongtaTxSerializer.BuildDelta(entries, _layout);
        return PushAsync(target, "/sync/incremental", "F8", IncrementalFileName, file, items, entries.Count, ct);
    }

    public Task<ScaleSyncOutcome> PushFullAsync(PriceLabelScaleTarget target, IReadOnlyList<ScaleCatalogItem> items, CancellationToken ct)
    {
        if (_format == ScaleFileFormat.BilkurExternalData)
        {
            var bilkurFile = BilkurExternalDataSerializer.BuildFile(items, _bilkurLayout);
            return PushAsync(target, "/sync/full", _bilkurTrigger, BilkurFileName, bilkurFile, items, items.Count, ct);
        }
        var file = RongtaTxSerializer.BuildFull(items, _layout);
        return PushAsync(target, "/sync/full", "F9", FullFileName, file, items, items.Count, ct);
    }

    private async Task<ScaleSyncOutcome> PushAsync(PriceLabelScaleTarget target, string path, string trigger, string fileName, string text, IReadOnlyList<ScaleCatalogItem> items, int itemCount, CancellationToken ct)
    {
        // Elapsed time covers the encoding check, encoding and the agent round-trip; serialization
        // happens before this method is called.
        var sw = Stopwatch.StartNew();

        // Kayıpsız-kodlama ön denetimi: gönderimden önce her ürün adının seçili kodlamayla
        // temsil edilip edilemediği kontrol edilir.
        foreach (var it in items)
            if (!RongtaEncoding.IsLossless(it.Name1, target.Encoding)
                || it.Name2 is not null && !RongtaEncoding.IsLossless(it.Name2, target.Encoding))
            {
                // Only Name1 and a non-null Name2 are checked, and the first failing item stops
                // the whole batch. Example: under AsciiTransliterated "Şeker" becomes "Seker" and
                // passes, but "€ Kampanya" turns '€' into '?' and fails. The failure still reports
                // the full itemCount.
                _log.LogWarning("Rongta: '{Name}' (PLU {Plu}) seçili kodlama ({Encoding}) ile kayıpsız temsil edilemiyor; sync durduruldu (bozuk veri gönderilmedi).", it.Name1, it.Plu, target.Encoding);
                return ScaleSyncOutcome.Failed(new PriceLabelScaleError(PriceLabelScaleErrorKind.InvalidEncoding, "RONGTA_ENCODING_ERROR", $"'{it.Name1}' ürünü seçili terazi kodlamasıyla gönderilemiyor. Kodlamayı değiştirin.", $"Lossy encoding {target.Encoding} for PLU {it.Plu}", false), itemCount, sw.ElapsedMilliseconds);
            }

        byte[] bytes;
        // Encodes the whole serialized file text, not just the names checked above.
        try { bytes = RongtaEncoding.GetBytes(text, target.Encoding); }
        catch (Exception ex) { return ScaleSyncOutcome.Failed(new PriceLabelScaleError(PriceLabelScaleErrorKind.InvalidEncoding, "RONGTA_ENCODING_ERROR", "Terazi verisi kodlanamadı.", ex.Message, false), itemCount, sw.ElapsedMilliseconds); }

        var request = new AgentSyncRequest(
            target.ScaleId,
            target.RongtaDataPath,
            target.RongtaInstallationPath,
            trigger,
            30_000,
            new[] { new AgentFilePayload(fileName, Convert.ToBase64String(bytes)) },
            string.IsNullOrWhiteSpace(target.IpAddress) ? null : target.IpAddress!.Trim());

        AgentSyncResponse? response;
        try
        {
            // SyncAsync parses the body whatever the HTTP status, so an error status with a JSON
            // body still arrives here and is handled through Success and ErrorCode.
            response = await _agent.SyncAsync(ResolveBaseUrl(target), path, request, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The base URL is resolved again only to put it in the log.
            _log.LogWarning(e, "Rongta agent'a ulaşılamadı ({BaseUrl}).", ResolveBaseUrl(target));
            return ScaleSyncOutcome.Failed(AgentDown(), itemCount, sw.ElapsedMilliseconds);
        }

        // Null means the reply body was not valid JSON or was literal null; unlike encoding errors
        // this is retryable.
        if (response is null)
            return ScaleSyncOutcome.Failed(new PriceLabelScaleError(PriceLabelScaleErrorKind.ProtocolError, "RONGTA_PROTOCOL_ERROR", "Terazi agent'ından geçersiz yanıt.", "null/invalid agent response", true), itemCount, sw.ElapsedMilliseconds);

        if (!response.Success)
            return ScaleSyncOutcome.Failed(MapAgentError(response.ErrorCode, response.Message), itemCount, sw.ElapsedMilliseconds);

        // Only "CONFIRMED" in any letter case counts as confirmed; any other state, including
        // null, is treated as merely uploaded.
        var state = string.Equals(response.State, "CONFIRMED", StringComparison.OrdinalIgnoreCase)
            ? ScaleSyncState.Confirmed
            : ScaleSyncState.Uploaded;
        return ScaleSyncOutcome.Ok(state, itemCount, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Every agent-unreachable path returns this same retryable error, each time as a new instance.
    /// </summary>
    private static PriceLabelScaleError AgentDown() => new(
        PriceLabelScaleErrorKind.AgentNotRunning, "RONGTA_AGENT_NOT_RUNNING",
        "Terazi senkronizasyon aracına (RongtaSyncAgent) ulaşılamadı.",
        "Agent localhost HTTP çağrısı başarısız.", true);

    public static PriceLabelScaleError MapAgentError(string? code, string? message)
    {
        // Codes are trimmed and upper-cased before matching, so " rongta_file_locked " maps to
        // ScaleFileLocked. A null code becomes RONGTA_TRIGGER_FAILED, which lands in the default
        // branch.
        var c = code?.Trim().ToUpperInvariant() ?? "RONGTA_TRIGGER_FAILED";
        // Any unrecognized code, including an empty string, maps to a retryable TriggerFailed but
        // keeps its own normalized code.
        var (kind, retryable, categoryMessage) = c switch
        {
            "RONGTA_EXECUTABLE_NOT_FOUND" => (PriceLabelScaleErrorKind.ExecutableNotFound, false, "Rongta RLS1000 yazılımı bulunamadı."),
            "RONGTA_PROCESS_START_FAILED" => (PriceLabelScaleErrorKind.ProcessStartFailed, true, "Rongta yazılımı başlatılamadı."),
            "RONGTA_WINDOW_NOT_FOUND" => (PriceLabelScaleErrorKind.WindowNotFound, true, "Rongta yazılım penceresi bulunamadı."),
            "RONGTA_DATA_PATH_NOT_FOUND" => (PriceLabelScaleErrorKind.ScaleFilePathNotFound, false, "Rongta veri klasörü bulunamadı."),
            "RONGTA_FILE_WRITE_FAILED" => (PriceLabelScaleErrorKind.ScaleFileWriteFailed, true, "Terazi dosyası yazılamadı."),
            "RONGTA_FILE_LOCKED" => (PriceLabelScaleErrorKind.ScaleFileLocked, true, "Terazi dosyası kilitli (Rongta kullanıyor)."),
            "RONGTA_SYNC_TIMEOUT" => (PriceLabelScaleErrorKind.ScaleSyncTimeout, true, "Terazi güncellemesi zaman aşımına uğradı."),
            "RONGTA_INVALID_PLU" => (PriceLabelScaleErrorKind.InvalidPlu, false, "Geçersiz PLU."),
            "RONGTA_DUPLICATE_PLU" => (PriceLabelScaleErrorKind.DuplicatePlu, false, "Aynı PLU birden fazla üründe."),
            "RONGTA_ENCODING_ERROR" => (PriceLabelScaleErrorKind.InvalidEncoding, false, "Metin kodlama hatası."),
            "RONGTA_INVALID_PRICE" => (PriceLabelScaleErrorKind.Validation, false, "Geçersiz fiyat."),
            "RONGTA_FULL_SYNC_FAILED" => (PriceLabelScaleErrorKind.FullSyncFailed, true, "Tam senkronizasyon başarısız."),
            "RONGTA_SCALE_UNREACHABLE" => (PriceLabelScaleErrorKind.ScaleUnreachable, true, "Bilkur teraziye ulaşamadı; terazinin ağ bağlantısını kontrol edin."),
            _ => (PriceLabelScaleErrorKind.TriggerFailed, true, "Terazi güncellemesi tetiklenemedi."),
        };
        // The user message comes from the category table. The agent's message becomes the detail,
        // or the normalized code when the message is null.
        return new PriceLabelScaleError(kind, c, categoryMessage, message ?? c, retryable);
    }
}
