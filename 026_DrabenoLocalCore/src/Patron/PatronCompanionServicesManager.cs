/*
 * Keeps the Patron Gateway and Agent Windows services in line with whether remote access is set up
 * on this machine. After StartupDelay, it either restores auto-start once and exits (when
 * management is off), or it loops. Each pass of the loop calls Reconcile, then waits on a
 * semaphore until a change in the secrets folder wakes it or SafetyInterval runs out. Reconcile
 * decides "needed" and then sets the start mode and starts or stops each service through
 * IWindowsServiceControl. ScWindowsServiceControl does this with ServiceController and sc.exe,
 * while NullWindowsServiceControl reports every service as not installed, so no service is ever
 * touched. The _lastNeeded field carries the previous decision between rounds to limit start-mode
 * writes and log lines.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using Drabeno.Patron.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Patron Gateway ve Patron Agent Windows servislerini, bu kasada Patron/QR uzaktan erişimi
/// kuruluysa (paylaşılan sır, tünel tokenı veya kurulum kimliği dosyası ya da Cloudflared
/// servisi varsa) otomatik başlar ve çalışır tutar; kurulu değilse isteğe bağlı başlar yapar
/// ve durdurur. Kurulu olmayan veya geçiş hâlindeki servislere dokunulmaz. Denetim periyodiktir;
/// SecretsDirectory izlenebilirse dosya değişikliğinde hemen uyanır. Günlüğe yalnız durum
/// değiştiğinde yazılır.
/// </summary>
public sealed class PatronCompanionServicesManager : BackgroundService
{
    public const string GatewayServiceName = "DrabenoPatronGateway";
    public const string AgentServiceName = "DrabenoPatronAgent";

    /// <summary>
    /// Nothing is touched before this delay ends; shutdown during the delay ends the method without
    /// any action.
    /// </summary>
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This is the longest gap between rounds; a file event in the secrets folder starts the next
    /// round sooner.
    /// </summary>
    internal static readonly TimeSpan SafetyInterval = TimeSpan.FromMinutes(5);

    private static readonly string[] ManagedServices = [GatewayServiceName, AgentServiceName];

    private readonly IWindowsServiceControl _services;
    private readonly Func<bool> _tunnelFilesPresent;
    /// <summary>
    /// When this is false, ExecuteAsync returns at once and no service is read or changed.
    /// </summary>
    private readonly bool _active;
    // false: servisler uzlaştırılmaz; yalnız bir kez otomatik başlar hâline döndürülür.
    private readonly bool _manage;
    private readonly ILogger<PatronCompanionServicesManager> _log;
    /// <summary>
    /// The semaphore starts at 0 with a maximum of 1, so any number of file events between rounds
    /// collapse into a single pending wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Because null differs from both true and false, the first round writes the start mode for
    /// every installed service and always logs.
    /// </summary>
    private bool? _lastNeeded; // null = henüz tur olmadı

    internal PatronCompanionServicesManager(
        IWindowsServiceControl services, Func<bool> tunnelFilesPresent, bool enabled,
        ILogger<PatronCompanionServicesManager> log, bool manage = true)
    {
        _services = services;
        _tunnelFilesPresent = tunnelFilesPresent;
        _active = enabled;
        _manage = manage;
        _log = log;
    }

    /// <summary>Paylaşılan sır, tünel tokenı veya kurulum kimliği dosyasından biri var mı?</summary>
    internal static bool TunnelFilesPresent()
    {
        try
        {
            // Any one of the three files is enough to count as needed.
            return File.Exists(PatronSharedPaths.ServiceSecretFilePath)
                   || File.Exists(PatronSharedPaths.TunnelTokenFilePath)
                   || File.Exists(Path.Combine(PatronSharedPaths.SecretsDirectory,
                       "installation-metadata.json"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true; // emin olunamıyorsa gerekli say — kapatma güvenli hata yolu değildir
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_active)
        {
            return;
        }

        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return; // kapanış sürüyor
        }

        if (!_manage)
        {
            // Yönetim kapalı: Gateway/Agent bir kez otomatik başlar hâline döndürülür ve çıkılır.
            RestoreAlwaysOn();
            return;
        }

        // The result is null when the folder cannot be watched; the loop then runs on the timer
        // alone.
        var watcher = TryWatchSecretsDirectory();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Reconcile();
                try
                {
                    // The wait ends on a Release or after SafetyInterval; the bool result is
                    // ignored because both cases lead to another round.
                    await _wake.WaitAsync(SafetyInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // This is reached when Dispose has already disposed the semaphore.
                    return;
                }
            }
        }
        finally
        {
            // The watcher is disposed on every exit path, including cancellation.
            watcher?.Dispose();
        }
    }

    /// <summary>Yönetim kapalıyken Gateway/Agent: otomatik başlar yap ve durmuşsa başlat.</summary>
    internal void RestoreAlwaysOn()
    {
        foreach (var service in ManagedServices)
        {
            try
            {
                var state = _services.GetState(service);
                // Services that are missing or mid start/stop are left alone in this one-time
                // pass.
                if (state == CompanionServiceState.NotInstalled || state == CompanionServiceState.Transitioning)
                {
                    continue;
                }

                // Auto-start is set even on a running service; Start is called only when the
                // service is stopped.
                _services.SetAutomaticStart(service, true);
                if (state == CompanionServiceState.Stopped)
                {
                    _services.Start(service);
                }
            }
            catch (Exception ex)
            {
                // A failure on one service does not prevent the other from being handled.
                _log.LogWarning("LC_COMPANION: {Service} otomatik başlar hâline döndürülemedi: {Message}", service, ex.Message);
            }
        }

        // This line is logged once after both services, whatever happened to each one.
        _log.LogInformation("LC_COMPANION: Patron servis yönetimi kapalı (CompanionServices:ManagePatron=false); servisler otomatik başlar ve çalışır bırakıldı.");
    }

    internal void Reconcile()
    {
        try
        {
            // An installed Cloudflared service counts in any state, even stopped. For example,
            // with no files and Cloudflared stopped, needed is true.
            var needed = _tunnelFilesPresent() || _services.GetState("Cloudflared") != CompanionServiceState.NotInstalled;
            foreach (var service in ManagedServices)
            {
                try
                {
                    var state = _services.GetState(service);
                    if (state == CompanionServiceState.NotInstalled || state == CompanionServiceState.Transitioning)
                    {
                        continue;
                    }

                    if (needed)
                    {
                        // The start mode is written only on the first round, when the decision
                        // flips, or when the service was found stopped. In the steady state
                        // (needed stays true, service running), a round makes no sc.exe call.
                        if (_lastNeeded != true || state == CompanionServiceState.Stopped)
                        {
                            _services.SetAutomaticStart(service, true);
                        }

                        if (state == CompanionServiceState.Stopped)
                        {
                            _services.Start(service);
                        }
                    }
                    else
                    {
                        // This mirrors the needed branch: a running service is forced to demand
                        // start each time, so an outside change to auto-start is undone.
                        if (_lastNeeded != false || state == CompanionServiceState.Running)
                        {
                            _services.SetAutomaticStart(service, false);
                        }

                        if (state == CompanionServiceState.Running)
                        {
                            _services.Stop(service);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The _lastNeeded update below still happens, so a service that failed here is
                    // retried only through the Stopped or Running conditions.
                    _log.LogWarning("LC_COMPANION: {Service} uzlaştırılamadı (sonraki turda yeniden denenecek): {Message}", service, ex.Message);
                }
            }

            // Logging on change only keeps the periodic rounds quiet.
            if (_lastNeeded != needed)
            {
                _log.LogInformation(needed
                    ? "LC_COMPANION: Patron Gateway/Agent servisleri bu kasada ÇALIŞIR durumda tutuluyor (uzaktan erişim kurulu)."
                    : "LC_COMPANION: Patron Gateway/Agent servisleri DURDURULDU ve istek üzerine başlar yapıldı — bu kasada Patron/QR uzaktan erişim kurulu değil. Etkinleştirilince kendiliğinden başlarlar.");
                _lastNeeded = needed;
            }
        }
        catch (Exception ex)
        {
            // This catches failures of the "needed" test itself, so no service is touched and
            // _lastNeeded keeps its old value.
            _log.LogWarning("LC_COMPANION: Patron servisleri uzlaştırılamadı (servisler olduğu gibi bırakıldı): {Message}", ex.Message);
        }
    }

    private FileSystemWatcher? TryWatchSecretsDirectory()
    {
        try
        {
            // The folder is created first because FileSystemWatcher rejects a path that does not
            // exist.
            PatronSharedPaths.EnsureDirectoriesExist();
            var watcher = new FileSystemWatcher(PatronSharedPaths.SecretsDirectory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            // A full semaphore already holds a pending wake; a disposed one means the host is
            // shutting down. Both cases are ignored.
            FileSystemEventHandler onChange = (_, _) =>
            {
                try { _wake.Release(); }
                catch (SemaphoreFullException) { } // zaten işaretli
                catch (ObjectDisposedException) { }
            };
            watcher.Created += onChange;
            watcher.Deleted += onChange;
            // Renamed uses a different delegate type, so it is wrapped.
            watcher.Renamed += (s, e) => onChange(s, e);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex)
        {
            _log.LogWarning("LC_COMPANION: Patron dosya klasörü izlenemiyor; {Minutes} dakikada bir bakılacak: {Message}", SafetyInterval.TotalMinutes, ex.Message);
            return null;
        }
    }

    public override void Dispose()
    {
        // Later Release and WaitAsync calls throw ObjectDisposedException, which the watcher
        // handler and the loop both catch.
        _wake.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Every service reads as not installed, so Reconcile and RestoreAlwaysOn skip all services.
/// SetAutomaticStart reports failure.
/// </summary>
internal sealed class NullWindowsServiceControl : IWindowsServiceControl
{
    public CompanionServiceState GetState(string serviceName) => CompanionServiceState.NotInstalled;

    public bool SetAutomaticStart(string serviceName, bool automatic) => false;

    public void Start(string serviceName)
    {
    }

    public void Stop(string serviceName)
    {
    }
}

/// <summary>
/// Windows SCM üzerinden servis yöneticisi: durumu <c>ServiceController</c> ile okur; otomatik
/// başlar ayarı için sistemle gelen <c>sc.exe</c>, başlat/durdur için <c>ServiceController</c>
/// kullanılır. SCM'de kayıtlı olmayan servis "kurulu değil" sayılır.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ScWindowsServiceControl : IWindowsServiceControl
{
    /// <summary>
    /// This limit is shared by the sc.exe exit wait and by the start and stop status waits.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly ILogger _log;

    public ScWindowsServiceControl(ILogger log)
    {
        _log = log;
    }

    public CompanionServiceState GetState(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            // Pending, paused and other states map to Transitioning, which callers skip.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => CompanionServiceState.Running,
                ServiceControllerStatus.Stopped => CompanionServiceState.Stopped,
                _ => CompanionServiceState.Transitioning,
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return CompanionServiceState.NotInstalled; // SCM'de kayıtlı değil (ya da erişilemiyor)
        }
    }

    public bool SetAutomaticStart(string serviceName, bool automatic)
    {
        // "start=" ve değeri sc.exe için ayrı argümanlardır; ArgumentList her birini tek token geçirir.
        var sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        // sc.exe runs directly, without a shell or a visible window.
        var psi = new ProcessStartInfo(sc) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("config");
        psi.ArgumentList.Add(serviceName);
        psi.ArgumentList.Add("start=");
        // "auto" starts the service at boot; "demand" starts it only when asked.
        psi.ArgumentList.Add(automatic ? "auto" : "demand");
        using var process = Process.Start(psi);
        if (process is null)
        {
            return false;
        }

        // If sc.exe has not exited within 20 seconds, it is killed and false is returned.
        // InvalidOperationException means it exited in the meantime.
        if (!process.WaitForExit((int)Wait.TotalMilliseconds))
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            return false;
        }

        if (process.ExitCode != 0)
        {
            _log.LogWarning("LC_COMPANION: sc config {Service} start= {Mode} çıkış kodu {Code}.", serviceName, automatic ? "auto" : "demand", process.ExitCode);
        }

        // Only exit code 0 counts as success; any other code is logged first.
        return process.ExitCode == 0;
    }

    public void Start(string serviceName)
    {
        using var controller = new ServiceController(serviceName);
        // The status is read again here, so a service that is no longer stopped is left as it is.
        if (controller.Status != ServiceControllerStatus.Stopped)
        {
            return;
        }

        controller.Start();
        // If the service is not Running within 20 seconds, WaitForStatus throws, and the caller's
        // catch logs it.
        controller.WaitForStatus(ServiceControllerStatus.Running, Wait);
    }

    public void Stop(string serviceName)
    {
        using var controller = new ServiceController(serviceName);
        // Services that are not running, or that refuse stop requests, are left as they are.
        if (controller.Status != ServiceControllerStatus.Running || !controller.CanStop)
        {
            return;
        }

        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
    }
}
