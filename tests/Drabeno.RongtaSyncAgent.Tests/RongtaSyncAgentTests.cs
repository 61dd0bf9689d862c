/*
 * Drives the agent end to end through the client library: providers built with a token and a file
 * format push a catalogue to a target whose agent URL is the fixture's. Every test then checks the
 * bytes written to its own data folder and the key presses the agent records in the desktop record
 * file. One agent process is shared by all tests, so each test uses a separately named folder and
 * reads only records appended after its own start. Further tests cover job polling, wrong tokens,
 * the single-instance guard and a missing data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.PriceLabelScale;
using Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

namespace Drabeno.RongtaSyncAgent.Tests;

public sealed class RongtaSyncAgentTests : IClassFixture<AgentProcess>
{
    /// <summary>
    /// Prices are in minor units: 54990 is written as 549.90 in the full-sync format but kept as
    /// 54990 in the external-data format. The third product alone is pre-packaged and has a
    /// barcode.
    /// </summary>
    private static readonly ScaleCatalogItem[] Products =
    [
        new("1", "Dana Kıyma", "", ScaleProductKind.Weighed, 54990, 0, 3, "Kasap", ""),
        new("2", "Beyaz Peynir Şişe", "Tam yağlı", ScaleProductKind.Weighed, 32050, 15, 30, "Şarküteri", ""),
        new("3", "Ayran Çiğdem 1 L", "", ScaleProductKind.PrePackaged, 2500, 0, null, "İçecek", "8690000000017"),
    ];

    private readonly AgentProcess _agent;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public RongtaSyncAgentTests(AgentProcess agent) => _agent = agent;

    /// <summary>
    /// Each call builds a fresh provider over the shared HttpClient; token and bilkurReload are
    /// overridden only by the tests that need it.
    /// </summary>
    private RongtaRls1000Provider Provider(ScaleFileFormat format, string token = AgentProcess.Token, bool bilkurReload = true)
        => new(_http, token, format: format, bilkurReload: bilkurReload);

    /// <summary>
    /// The target always points at the fixture's BilkurDir and base URL; only the data folder and
    /// the text encoding vary per test.
    /// </summary>
    private PriceLabelScaleTarget Target(string dataDir, RongtaTextEncoding encoding)
        => new("terazi-1", "Şarküteri terazisi", "127.0.0.1", null, _agent.BilkurDir, dataDir, encoding, _agent.BaseUrl);

    private static string Cp1254(byte[] bytes)
    {
        // Code page 1254 is not built into .NET Core; GetEncoding(1254) needs the code-pages
        // provider registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1254).GetString(bytes);
    }

    [Fact]
    public async Task Provider_health_and_connection_test_reach_the_running_agent()
    {
        var target = Target(_agent.DataDir("health"), RongtaTextEncoding.Auto);

        var health = await Provider(ScaleFileFormat.RongtaTxu).CheckHealthAsync(target, CancellationToken.None);
        var info = await Provider(ScaleFileFormat.RongtaTxu).TestConnectionAsync(target, CancellationToken.None);

        Assert.True(health.IsSuccess);
        Assert.True(health.Value!.RongtaProcessRunning);
        Assert.Equal(RongtaAgentClient.ProtocolVersion, info.Value!.ProtocolVersion);
        Assert.True(info.Value.RongtaProcessRunning);
        Assert.NotEqual("unknown", info.Value.Version);
    }

    [Fact]
    public async Task Full_sync_writes_the_tx_catalogue_in_windows_1254_and_presses_F9()
    {
        var dir = _agent.DataDir("full");
        // Records already present from earlier tests are counted, so the later check looks only at
        // lines this sync appended.
        var before = _agent.Records().Length;

        var outcome = await Provider(ScaleFileFormat.RongtaTxu).PushFullAsync(Target(dir, RongtaTextEncoding.Windows1254), Products, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Error?.Code);
        Assert.Equal(ScaleSyncState.Uploaded, outcome.State);
        var bytes = File.ReadAllBytes(Path.Combine(dir, RongtaRls1000Provider.FullFileName));
        // Traced from Products: Weighed becomes 0 and PrePackaged 1, 54990 becomes 549.90, the
        // null third value becomes 0, and every line ends in CRLF.
        Assert.Equal(
            "1|Dana Kıyma||0|549.90|0|3|Kasap|\r\n" +
            "2|Beyaz Peynir Şişe|Tam yağlı|0|320.50|15|30|Şarküteri|\r\n" +
            "3|Ayran Çiğdem 1 L||1|25.00|0|0|İçecek|8690000000017\r\n",
            Cp1254(bytes));
        // "1|Dana K" is eight bytes, so index 8 holds the 'ı', which UTF-8 would encode as two
        // bytes.
        Assert.Equal(0xFD, bytes[8]); // 'ı' tek baytlık Windows-1254
        // Virtual-key code 120 is F9, so the agent must have recorded an F9 press after writing
        // the file.
        Assert.Contains(_agent.Records().Skip(before), r => r.Contains("\"virtualKey\":120"));
    }

    [Fact]
    public async Task Incremental_sync_writes_the_bilkur_external_data_file_in_windows_1254()
    {
        var dir = _agent.DataDir("incremental");
        var entries = Products.Select(p => new ScaleSyncEntry(ScaleSyncOperation.Update, p)).ToArray();

        // bilkurReload is off, so only the file is written and no program restart is attempted.
        var outcome = await Provider(ScaleFileFormat.BilkurExternalData, bilkurReload: false)
            .PushIncrementalAsync(Target(dir, RongtaTextEncoding.Windows1254), entries, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Error?.Code);
        // The weighed products get the generated codes 2700001 and 2700002, while the pre-packaged
        // one keeps its barcode; prices stay in minor units.
        Assert.Equal(
            "1;2700001;Dana Kıyma;54990\r\n" +
            "2;2700002;Beyaz Peynir Şişe;32050\r\n" +
            "3;8690000000017;Ayran Çiğdem 1 L;2500\r\n",
            Cp1254(File.ReadAllBytes(Path.Combine(dir, RongtaRls1000Provider.BilkurFileName))));
    }

    [Fact]
    public async Task Incremental_tx_sync_writes_delta_markers_in_utf8_and_presses_F8()
    {
        var dir = _agent.DataDir("delta");
        var before = _agent.Records().Length;
        var entries = new[]
        {
            new ScaleSyncEntry(ScaleSyncOperation.Add, Products[0]),
            new ScaleSyncEntry(ScaleSyncOperation.Update, Products[1]),
            new ScaleSyncEntry(ScaleSyncOperation.Delete, Products[2]),
        };

        var outcome = await Provider(ScaleFileFormat.RongtaTxu).PushIncrementalAsync(Target(dir, RongtaTextEncoding.Utf8), entries, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Error?.Code);
        // The file is decoded as UTF-8 because the target asks for Utf8, so Turkish letters
        // compare correctly.
        var lines = File.ReadAllText(Path.Combine(dir, RongtaRls1000Provider.IncrementalFileName), Encoding.UTF8).Split("\r\n");
        // The A, U and D prefixes follow Add, Update and Delete in entry order, each in front of
        // the same fields the full file uses.
        Assert.Equal("A|1|Dana Kıyma||0|549.90|0|3|Kasap|", lines[0]);
        Assert.StartsWith("U|2|Beyaz Peynir Şişe|", lines[1]);
        Assert.StartsWith("D|3|Ayran Çiğdem 1 L||1|", lines[2]);
        // Virtual-key code 119 is F8, the key expected after a delta upload.
        Assert.Contains(_agent.Records().Skip(before), r => r.Contains("\"virtualKey\":119"));
    }

    [Fact]
    public async Task Bilkur_configure_writes_DisVeri_ini_keeping_site_settings_and_a_backup()
    {
        // DisVeri.ini lives under the shared BilkurDir, so later tests that run setup rewrite this
        // same file.
        var ini = Path.Combine(_agent.BilkurDir, "ini", "DisVeri.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // Seeded in Latin-1 with an old Dosya path, an unrelated key and a [Terazi] section, so
        // the test can show what setup replaces and what it keeps.
        File.WriteAllText(ini, "[ExtData]\r\nDosya=C:\\eski\\PLU.TXT\r\nOzelAlan=7\r\n[Terazi]\r\nIP1=192.168.1.50\r\n", Encoding.Latin1);
        var dataDir = _agent.DataDir("bilkur-data");

        var result = await Provider(ScaleFileFormat.BilkurExternalData).PushSetupAsync(Target(dataDir, RongtaTextEncoding.Windows1254), CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error?.Code);
        Assert.Equal(ini, result.Value);
        var text = Cp1254(File.ReadAllBytes(ini));
        // Dosya must now name the external-data file inside the target's data folder.
        Assert.Contains($"Dosya={Path.Combine(dataDir, RongtaRls1000Provider.BilkurFileName)}\r\n", text);
        Assert.DoesNotContain("eski", text);
        // OzelAlan is kept, and a [ProductTypes] section is inserted straight after it, before
        // [Terazi].
        Assert.Contains("OzelAlan=7\r\n[ProductTypes]", text);
        Assert.EndsWith("[Terazi]\r\nIP1=192.168.1.50\r\n", text);
        // The backup file keeps the old content, including the replaced path.
        Assert.Contains("eski", File.ReadAllText(ini + BilkurController.BackupSuffix));
    }

    [Fact]
    public async Task Bilkur_reload_restarts_the_program_and_confirms_from_its_status_text()
    {
        // RongtaInstallationPath is set to the looping script, so the reload restarts a process
        // the agent can kill and start.
        var target = Target(_agent.DataDir("reload"), RongtaTextEncoding.Windows1254) with { RongtaInstallationPath = _agent.BilkurScript };
        var provider = Provider(ScaleFileFormat.BilkurExternalData);
        // Setup runs first so the ini points at this test's data folder before the full push.
        Assert.True((await provider.PushSetupAsync(target, CancellationToken.None)).IsSuccess);

        var outcome = await provider.PushFullAsync(target, Products, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Error?.Code);
        // Confirmed, rather than Uploaded, is expected only when the reload path finds the status
        // text after restarting.
        Assert.Equal(ScaleSyncState.Confirmed, outcome.State);
        // The count 3 in the expected status text matches the three catalogue items pushed.
        Assert.Contains(_agent.Records(), r => r.Contains("Teraziye 3 Adet"));
    }

    [Fact]
    public async Task A_sync_job_is_polled_to_its_end()
    {
        var dir = _agent.DataDir("poll");
        var client = new RongtaAgentClient(_http, AgentProcess.Token);
        // The request is built by hand to exercise the raw job API, with one base64 file payload
        // instead of a provider-built catalogue.
        var request = new Drabeno.Drivers.PriceLabelScale.RongtaRls1000.AgentSyncRequest("terazi-1", dir, _agent.BilkurDir, "NONE", 10_000,
            [new Drabeno.Drivers.PriceLabelScale.RongtaRls1000.AgentFilePayload("PLU.TXU", Convert.ToBase64String("A|9|Su||1|5.00|0|0||\r\n"u8.ToArray()))]);

        var response = await client.SyncAsync(_agent.BaseUrl, "/sync/incremental", request, CancellationToken.None);

        JsonElement job;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        do
        {
            // Each poll sends the token header, since job queries are authenticated like sync
            // posts.
            using var get = new HttpRequestMessage(HttpMethod.Get, $"{_agent.BaseUrl}/sync/{response!.JobId}");
            get.Headers.Add(RongtaAgentClient.TokenHeader, AgentProcess.Token);
            job = await (await _http.SendAsync(get)).Content.ReadFromJsonAsync<JsonElement>();
        }
        while (job.GetProperty("state").GetString() == AgentJobStore.Running && DateTime.UtcNow < deadline);

        Assert.Equal("UPLOADED", job.GetProperty("state").GetString());
        Assert.Equal("incremental", job.GetProperty("mode").GetString());
        Assert.Equal(JsonValueKind.String, job.GetProperty("finishedAtUtc").ValueKind);
        Assert.True(File.Exists(Path.Combine(dir, "PLU.TXU")));
    }

    [Fact]
    public async Task A_wrong_token_is_refused_and_nothing_is_written()
    {
        var dir = _agent.DataDir("wrong-token");

        // The provider carries a wrong token and must surface RONGTA_UNAUTHORIZED instead of
        // retrying.
        var outcome = await Provider(ScaleFileFormat.RongtaTxu, token: "yanlis-token").PushFullAsync(Target(dir, RongtaTextEncoding.Auto), Products, CancellationToken.None);
        // A raw post with no token header at all must be rejected with 401 as well.
        using var raw = await _http.PostAsync(_agent.BaseUrl + "/sync/full", JsonContent.Create(new { }));

        Assert.False(outcome.Success);
        Assert.Equal("RONGTA_UNAUTHORIZED", outcome.Error!.Code);
        Assert.Equal(HttpStatusCode.Unauthorized, raw.StatusCode);
        // An empty data folder shows the refusal happened before any file was written.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public async Task A_second_agent_instance_is_refused_by_the_mutex()
    {
        // The second instance gets its own free port, so only the single-instance guard can stop
        // it, not a port clash.
        using var second = _agent.Start(AgentProcess.LoopbackUrl());
        var stderr = second.StandardError.ReadToEndAsync();
        // Standard output is drained too, so the child cannot block on a full pipe before it
        // exits.
        _ = second.StandardOutput.ReadToEndAsync();

        var exited = second.WaitForExit(30_000);
        if (!exited)
        {
            // A child still alive after 30 seconds is killed so it never outlives the test; the
            // assertion below then fails.
            second.Kill(entireProcessTree: true);
        }

        Assert.True(exited);
        Assert.Contains("zaten çalışıyor", await stderr);
        // The refused second start must leave the original agent healthy.
        Assert.True((await _http.GetAsync(_agent.BaseUrl + "/health")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_missing_data_folder_fails_as_scale_file_path_not_found()
    {
        // The "yok" folder is never created under Root.
        var target = Target(Path.Combine(_agent.Root, "yok"), RongtaTextEncoding.Auto);

        var outcome = await Provider(ScaleFileFormat.RongtaTxu).PushFullAsync(target, Products, CancellationToken.None);

        Assert.Equal(PriceLabelScaleErrorKind.ScaleFilePathNotFound, outcome.Error!.Kind);
        Assert.False(outcome.Error.IsRetryable);
    }
}
