// Stand-in for the vendor's desktop programs as the agent sees them through Win32: the Rongta RLS1000
// main window (found by class/title, driven by F8/F9 key presses) and the status text BilkurTerazi.exe
// shows after it loads its external data. Chosen by the agent setting Agent:Desktop=StandIn
// (Program.cs); records every call as one JSON line in RongtaDesktop:RecordFile.
using System.Text;
using System.Text.Json;
using Drabeno.RongtaSyncAgent;

namespace Drabeno.Stubs.RongtaDesktop;

public sealed class RongtaDesktopStandIn : IRongtaWindowAutomation, IBilkurStatusSource
{
    /// <summary>Pencere sınıfı: RLS1000'in ana formu.</summary>
    public const string WindowClass = "TRLS1000Form";

    private static readonly IntPtr MainWindow = new(0x10001);

    private readonly AgentConfig _agent;
    private readonly string _windowTitle;
    private readonly string _scaleIp;
    private readonly object _gate = new();

    public RongtaDesktopStandIn(AgentConfig agent, IConfiguration configuration)
    {
        _agent = agent;
        _windowTitle = configuration["RongtaDesktop:WindowTitle"] ?? "RLS1000";
        _scaleIp = configuration["RongtaDesktop:ScaleIp"] ?? "127.0.0.1";
        RecordFile = configuration["RongtaDesktop:RecordFile"]
            ?? Path.Combine(Path.GetTempPath(), "rongta-desktop-standin.jsonl");
    }

    public string RecordFile { get; }

    public IntPtr FindWindow(string windowClass, string? windowTitle)
    {
        var found = string.Equals(windowClass, WindowClass, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(windowTitle) || string.Equals(windowTitle, _windowTitle, StringComparison.Ordinal));
        Record(new { call = "FindWindow", windowClass, windowTitle, found });
        return found ? MainWindow : IntPtr.Zero;
    }

    public bool SendKey(IntPtr window, int virtualKey)
    {
        var accepted = window == MainWindow;
        Record(new { call = "SendKey", window = (long)window, virtualKey, key = virtualKey is >= 112 and <= 123 ? $"F{virtualKey - 111}" : null, accepted });
        return accepted;
    }

    /// <summary>
    /// Bilkur'un yükleme sonrası metni: kurulu ini/DisVeri.ini'nin gösterdiği dış veri dosyasındaki
    /// satır sayısı kadar ürün "yüklendi"; dosya yoksa terazi ile iletişim kurulamadı.
    /// </summary>
    public string? ReadStatusText()
    {
        string? text = null;
        var dir = _agent.BilkurExePath is { } exe ? (Directory.Exists(exe) ? exe : Path.GetDirectoryName(exe)) : null;
        var ini = dir is null ? null : Path.Combine(dir, "ini", "DisVeri.ini");
        if (ini is not null && File.Exists(ini))
        {
            var dataFile = File.ReadAllLines(ini, Encoding.Latin1)
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("Dosya=", StringComparison.OrdinalIgnoreCase))?["Dosya=".Length..];
            text = !string.IsNullOrEmpty(dataFile) && File.Exists(dataFile)
                ? $"{_scaleIp} IP Numaralı Teraziye {File.ReadAllLines(dataFile, Encoding.Latin1).Count(l => l.Length > 0)} Adet Ürün Yüklendi."
                : $"{_scaleIp} IP Numaralı Terazi ile iletişim kurulamadı";
        }

        Record(new { call = "ReadStatusText", text });
        return text;
    }

    private void Record(object entry)
    {
        var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        lock (_gate)
        {
            File.AppendAllText(RecordFile, line);
        }
    }
}
