using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Drabeno.RongtaSyncAgent;

/// <summary>
/// Bilkur (BilkurTerazi.exe) süreç yönetimi.
///
/// BilkurTerazi.exe Dış Veri dosyasını (ini/DisVeri.ini) süreç açılırken yükler.
/// Bu yüzden dosya yazıldıktan sonra süreç sonlandırılıp yeniden başlatılır:
/// BaslatSure=3 sn → Dış Veri yükleme, ardından terazi gönderimi.
///
/// Dosyalar son başlatmadan önce yazılmışsa ve süreç çalışıyorsa restart
/// atlanır (birleştirme). Son gönderimde teraziye ulaşılamadıysa (UDP timeout)
/// birleştirme yapılmaz:
/// <see cref="ShouldSkipRestart(DateTimeOffset?, DateTimeOffset?, BilkurSendStatus)"/>.
/// </summary>
public sealed class BilkurController
{
    private const string ProcessName = "BilkurTerazi";

    /// <summary>Programın Dış Veri'de yüklediği dosyanın adı.</summary>
    private const string DisVeriFileName = "DisVeri.ini";

    /// <summary>Üzerine yazılmadan önce yapılan ilk yedeğin uzantısı
    /// (<c>DisVeri.ini.drabeno-yedek</c>) — tekrar eden yazımlar ilk (kurulu)
    /// sürümün yedeğini bozmaz.</summary>
    public const string BackupSuffix = ".drabeno-yedek";

    public BilkurController(AgentConfig config, ILogger<BilkurController> log, IBilkurStatusSource? status = null)
    {
        _config = config;
        _log = log;
        _status = status ?? new Win32BilkurStatusSource();
    }

    /// <summary>Son gerçek süreç başlatma anı (birleştirme için — restart
    /// atlanmışken değişmez).</summary>
    public DateTimeOffset? LastReloadAtUtc => _lastProcessStartUtc;

    public bool IsRunning()
    {
        try
        {
            return Process.GetProcessesByName(ProcessName).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Dosyalar son süreç başlatmasından önce (ya da aynı anda) yazılmışsa
    /// restart atlanabilir; iki değerden biri yoksa atlanmaz.
    /// </summary>
    public static bool ShouldSkipRestart(DateTimeOffset? filesWrittenAtUtc, DateTimeOffset? lastProcessStartUtc)
    {
        // Equal timestamps count as already loaded; a missing value on either side always forces a
        // restart.
        return lastProcessStartUtc is { } last
            && filesWrittenAtUtc is { } written
            && written <= last;
    }

    /// <summary>
    /// Aynı kural; ancak son gönderimde teraziye ulaşılamadıysa
    /// (<see cref="BilkurSendStatus.Unreachable"/>) restart her zaman yapılır.
    /// </summary>
    public static bool ShouldSkipRestart(
        DateTimeOffset? filesWrittenAtUtc,
        DateTimeOffset? lastProcessStartUtc,
        BilkurSendStatus lastStatus)
    {
        // An Unreachable result never coalesces: the next call restarts so the send to the scale
        // is tried again, even if the files are older than the last start.
        return lastStatus == BilkurSendStatus.Unreachable
            ? false
            : ShouldSkipRestart(filesWrittenAtUtc, lastProcessStartUtc);
    }

    /// <summary>
    /// Süreci (yeniden) başlatır ve onay süresi boyunca status.txt'i gözlemler.
    /// <paramref name="filesWrittenAtUtc"/> son başlatmadan önceyse ve süreç
    /// çalışıyorsa restart atlanır, son gönderim sonucu döner. Teraziye
    /// ulaşılamazsa <c>RONGTA_SCALE_UNREACHABLE</c> ile başarısız döner.
    /// </summary>
    public async Task<BilkurReloadResult> ReloadAsync(
        string? exeOverride,
        DateTimeOffset? filesWrittenAtUtc,
        string? scaleIp,
        CancellationToken ct)
    {
        var exe = ResolveExe(exeOverride);
        if (exe is null)
        {
            _log.LogWarning("BilkurTerazi.exe bulunamadı ({Path}); reload yapılamıyor.", exeOverride ?? _config.BilkurExePath ?? "(yapılandırılmadı)");
            return BilkurReloadResult.Failed("RONGTA_EXECUTABLE_NOT_FOUND");
        }

        try
        {
            // The gate serialises reloads so two callers cannot kill and start the process at the
            // same time or race on _lastProcessStartUtc and _lastOutcome.
            await _gate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting for the gate is reported as a timeout code rather than
            // thrown to the caller.
            return BilkurReloadResult.Failed("RONGTA_SYNC_TIMEOUT");
        }
        try
        {
            // Coalescing needs both a skip-eligible timestamp and a live process; if the program
            // died since the last start, a restart happens even when the files are older than that
            // start.
            if (ShouldSkipRestart(filesWrittenAtUtc, _lastProcessStartUtc, _lastOutcome.Status) && IsRunning())
            {
                _log.LogInformation(
                    "Bilkur reload birleştirildi: dosya {Written:O} son başlangıçtan ({Started:O}) önce yazılmış, restart atlandı (son gönderim: {Status}).",
                    filesWrittenAtUtc,
                    _lastProcessStartUtc,
                    _lastOutcome.Status);
                // Ok with Coalesced=true carries the previous send outcome, so a caller sees the
                // result of the start that already loaded these files.
                return new BilkurReloadResult(true, null, true, _lastOutcome);
            }

            // Cleared before restarting so that a failed restart does not leave an earlier
            // Unreachable or Sent result to drive the next coalescing decision.
            _lastOutcome = BilkurSendOutcome.None;
            var (ok, code) = await RestartCoreAsync(exe, ct);
            if (!ok)
            {
                return BilkurReloadResult.Failed(code);
            }

            var outcome = await WaitForSendOutcomeAsync(scaleIp, ct);
            _lastOutcome = outcome;
            if (outcome.Status == BilkurSendStatus.Unreachable)
            {
                // Süreç ayakta, ancak teraziye ulaşılamadı: ayrı hata kodu.
                _log.LogWarning("Bilkur teraziye ulaşamadı: {Text}", outcome.RawText);
                return new BilkurReloadResult(false, "RONGTA_SCALE_UNREACHABLE", false, outcome);
            }
            return new BilkurReloadResult(true, null, false, outcome);
        }
        finally
        {
            // Released only after the outcome has been stored, so the next waiter's skip decision
            // sees this call's result.
            _gate.Release();
        }
    }

    /// <summary>Eski çağrı biçimi; bkz. <see cref="ReloadAsync(string?, DateTimeOffset?, string?, CancellationToken)"/>.</summary>
    public async Task<(bool Ok, string? ErrorCode)> ReloadAsync(string? exeOverride, CancellationToken ct)
    {
        var result = await ReloadAsync(exeOverride, null, null, ct);
        return (result.Ok, result.ErrorCode);
    }

    /// <summary>
    /// Rongta gönderim durumunu (<c>status.txt</c>) onay süresi boyunca
    /// gözlemler; net sonuç görülürse hemen döner. Süre dolarsa son (boş veya
    /// belirsiz) sonucu getirir.
    /// </summary>
    private async Task<BilkurSendOutcome> WaitForSendOutcomeAsync(string? scaleIp, CancellationToken ct)
    {
        // Zero or a negative value turns observation off and returns Unknown at once.
        if (_config.BilkurConfirmSeconds <= 0)
        {
            return BilkurSendOutcome.None; // gözlem kapalı
        }

        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(_config.BilkurConfirmSeconds);
        var last = BilkurSendOutcome.None;
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Polled until a definite Sent or Unreachable line appears; Unknown keeps waiting
            // until the deadline or cancellation.
            var outcome = BilkurStatusParser.Classify(_status.ReadStatusText(), scaleIp);
            if (outcome.Status != BilkurSendStatus.Unknown)
            {
                _log.LogInformation("Bilkur gönderim sonucu: {Status} ({Count} ürün) — {Text}", outcome.Status, outcome.ItemCount, outcome.RawText);
                return outcome;
            }

            last = outcome;
            try
            {
                await Task.Delay(_config.BilkurConfirmPollMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _log.LogInformation(
            "Bilkur gönderim sonucu {Seconds} sn içinde görülmedi (son durum: {Text}); TRIGGERED.",
            _config.BilkurConfirmSeconds,
            last.RawText ?? "(boş)");
        // On timeout the last Unknown result, with its raw text, is returned and the reload still
        // counts as Ok.
        return last;
    }

    private async Task<(bool Ok, string? ErrorCode)> RestartCoreAsync(string exe, CancellationToken ct)
    {
        // GenelAyar.ini must already say to load on start before the new process launches,
        // otherwise the restart would not pick up DisVeri.ini.
        TryEnsureStartupAutoLoad(exe);

        // Çalışan örnekleri sonlandır (graceful değil — Drabeno ini yazdıktan sonra).
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            try
            {
                p.Kill();
                p.WaitForExit(3000);
            }
            catch
            {
                // best-effort
            }
        }

        try
        {
            // The short pause after killing lets the old instances release their files before the
            // new one starts.
            await Task.Delay(600, ct);
        }
        catch (OperationCanceledException)
        {
            return (false, "RONGTA_SYNC_TIMEOUT");
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            // Recorded just before Process.Start, so files written after this moment are always
            // newer and cannot be skipped; it also stays set if the start then throws.
            _lastProcessStartUtc = DateTimeOffset.UtcNow;
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "BilkurTerazi başlatılamadı: {Exe}", exe);
            return (false, "RONGTA_PROCESS_START_FAILED");
        }

        // Süreç yukarı gelsin diye yoklama — BaslatSure gecikmeli yüklemeyi tetikler.
        var deadline = DateTimeOffset.UtcNow + StartTimeout;
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Success here only means a process with this name exists; whether data reached the
            // scale is judged afterwards from status.txt.
            if (Process.GetProcessesByName(ProcessName).Length > 0)
            {
                _log.LogInformation("BilkurTerazi yeniden başlatıldı — Dış Veri yükleme + terazi gönderimi tetiklendi.");
                return (true, null);
            }

            try
            {
                await Task.Delay(500, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return (false, "RONGTA_PROCESS_START_FAILED");
    }

    /// <summary>
    /// Sunucudan gelen <c>DisVeri.ini</c> içeriğini kurulu programın <c>ini</c>
    /// klasörüne geçici dosya üzerinden yazar; mevcut dosya ilk seferde
    /// yedeklenir. Süreci yeniden başlatmaz.
    /// </summary>
    public async Task<(bool Ok, string? ErrorCode, string? Path)> WriteDisVeriIniAsync(
        string? exeOverride, byte[] content, CancellationToken ct)
    {
        var exe = ResolveExe(exeOverride);
        if (exe is null)
        {
            return (false, "RONGTA_EXECUTABLE_NOT_FOUND", null);
        }

        // İçerik boş olamaz; üst sınır 64 KB.
        if (content.Length == 0 || content.Length > 65536)
        {
            return (false, "RONGTA_INVALID_REQUEST", null);
        }

        var dir = Path.GetDirectoryName(exe);
        if (dir is null)
        {
            return (false, "RONGTA_EXECUTABLE_NOT_FOUND", null);
        }

        var iniDir = Path.Combine(dir, "ini");
        var final = Path.Combine(iniDir, DisVeriFileName);
        var tmp = final + ".tmp";
        try
        {
            Directory.CreateDirectory(iniDir);

            // Tesise özgü ayarlar mevcut dosyadan korunur.
            content = MergeWithExisting(final, content);

            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await fs.WriteAsync(content, ct);
                await fs.FlushAsync(ct);
            }
            // Writing to .tmp and then moving over the target means the program never reads a
            // half-written DisVeri.ini.
            File.Move(tmp, final, overwrite: true);

            _log.LogInformation("Bilkur DisVeri.ini yazıldı: {Path} ({Bytes} bayt).", final, content.Length);
            return (true, null, final);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
                // Yarı kalan geçici dosya — sonraki yazımda üzerine yazılır.
            }

            _log.LogWarning(ex, "Bilkur DisVeri.ini yazılamadı: {Path}", final);
            return (false, "RONGTA_FILE_WRITE_FAILED", null);
        }
    }

    /// <summary>
    /// Mevcut dosyadaki tesis ayarlarını sunucu içeriğine aktarır (Windows-1254).
    /// Mevcut dosyanın ilk hali bir kez yedeklenir (<see cref="BackupSuffix"/>).
    /// </summary>
    private byte[] MergeWithExisting(string final, byte[] content)
    {
        if (!File.Exists(final))
        {
            return content;
        }

        var cp1254 = Encoding.GetEncoding(1254);
        var existingBytes = File.ReadAllBytes(final);
        var backup = final + BackupSuffix;
        // Written only when no backup exists, so it always holds the first version that was found,
        // never a version written here later.
        if (!File.Exists(backup))
        {
            File.WriteAllBytes(backup, existingBytes);
            _log.LogInformation("Mevcut DisVeri.ini yedeklendi: {Path}", backup);
        }

        // Both texts are decoded as Windows-1254, which assumes the server sends that encoding as
        // well; this needs the CodePages provider to be registered.
        var merged = DisVeriIniMerger.PreserveSiteSettings(cp1254.GetString(content), cp1254.GetString(existingBytes));
        return cp1254.GetBytes(merged);
    }

    private string? ResolveExe(string? exeOverride)
    {
        // A blank override falls back to the configured path.
        var raw = string.IsNullOrWhiteSpace(exeOverride) ? _config.BilkurExePath : exeOverride;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (File.Exists(raw))
        {
            return raw;
        }

        // Klasör verildiyse standart exe adı eklenip denenir.
        if (Directory.Exists(raw))
        {
            var candidate = Path.Combine(raw, "BilkurTerazi.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private void TryEnsureStartupAutoLoad(string exe)
    {
        try
        {
            var dir = Path.GetDirectoryName(exe);
            if (dir is null)
            {
                return;
            }

            var generalIni = Path.Combine(dir, "ini", "GenelAyar.ini");
            if (!File.Exists(generalIni))
            {
                return;
            }

            // ini Windows-1254 kodlamasında.
            var cp1254 = Encoding.GetEncoding(1254);
            var content = cp1254.GetString(File.ReadAllBytes(generalIni));
            var updated = content;
            // SetKey only rewrites keys that already exist; a key missing from GenelAyar.ini is
            // not added, so the file may remain unchanged.
            updated = SetKey(updated, "Baslatma", "E");
            updated = SetKey(updated, "BaslatSure", "00:00:03");
            // Başlangıç yüklemesi açık; periyodik yükleme süresi 23:59:59.
            updated = SetKey(updated, "Periyodik", "E");
            updated = SetKey(updated, "PeriyodikSure", "23:59:59");

            // The file is written only when something changed, so repeated restarts do not rewrite
            // it.
            if (updated != content)
            {
                File.WriteAllBytes(generalIni, cp1254.GetBytes(updated));
                _log.LogInformation("BilkurTerazi [OtoYukleme] restart-yükleme için yapılandırıldı (Baslatma=E, BaslatSure=3sn, periyodik ~kapalı).");
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "GenelAyar.ini güncellenemedi (best-effort).");
        }
    }

    /// <summary>Mevcut key=value satırlarının değerini günceller.</summary>
    private static string SetKey(string ini, string key, string value)
    {
        var pattern = $@"(?m)^{Regex.Escape(key)}=.*$";
        // With (?m) every line starting with the key is replaced, whichever section it is in, and
        // the value is used as a regex replacement string.
        return Regex.Replace(ini, pattern, $"{key}={value}");
    }

    private readonly AgentConfig _config;
    private readonly ILogger<BilkurController> _log;
    private readonly IBilkurStatusSource _status;
    private DateTimeOffset? _lastProcessStartUtc;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private BilkurSendOutcome _lastOutcome = BilkurSendOutcome.None;

    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(12);
}

/// <summary>Bilkur reload/gönderim sonucu (bkz. <c>BilkurController.ReloadAsync</c>).
/// <see cref="Coalesced"/> restart'ın atlandığını belirtir.</summary>
public sealed record BilkurReloadResult(bool Ok, string? ErrorCode, bool Coalesced, BilkurSendOutcome Send)
{
    public static BilkurReloadResult Failed(string code) => new(false, code, false, BilkurSendOutcome.None);
}
