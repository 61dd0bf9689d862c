/*
 * Drives fiscal device profiles through LocalCore's /fiscal-devices routes. Create, pair,
 * connection test and update are each called as the setup admin. The Pavo tests start an
 * in-process device server from the pavo alias on port 0 and give its real port to the profile.
 * The Token test starts a cloud stub and points the Fiscal:Token:Cloud settings at it. CreateAsync
 * requires 201 and returns the profile. TestAsync sends a stored profile's fields back to the test
 * route, the way the connection-test form does.
 */
extern alias pavo;
extern alias tokencloud;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using pavo::PavoN86Device;
using tokencloud::Drabeno.Stubs.TokenCloud;

namespace Drabeno.LocalCore.Tests.Fiscal;

/// <summary>Fiscal device profiles through LocalCore's own routes, signed in as the setup admin.</summary>
public sealed class FiscalDeviceProfileTests
{
    /// <summary>
    /// A mock-fiscal profile needs no device. A successful test must also leave exactly one
    /// IntegrationConfigured row in fiscal_compliance_events.
    /// </summary>
    [Fact]
    public async Task A_mock_fiscal_profile_is_created_and_its_connection_tested()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var profile = await CreateAsync(client, new { name = "Deneme yazarkasa", provider = "mock-fiscal", connectionType = "Mock", enabled = true, isDefault = true, timeoutSeconds = 15 });
        var test = await TestAsync(client, profile);

        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Equal("mock-fiscal", test.GetProperty("provider").GetString());
        using var conn = host.OpenDb();
        Assert.Equal(1L, await Dapper.SqlMapper.ExecuteScalarAsync<long>(conn,
            "SELECT COUNT(*) FROM fiscal_compliance_events WHERE event_type='IntegrationConfigured'"));
    }

    [Fact]
    public async Task A_Pavo_profile_is_paired_with_its_stand_in_and_its_connection_tested()
    {
        // Port 0 lets the device server take a free port. device.Port reads the real one back for
        // the profile.
        await using var device = await PavoDeviceServer.StartAsync(0, "PAV0000000042");
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var profile = await CreateAsync(client, new { name = "Pavo kasa", provider = "pavo-n86-rest", connectionType = "WirelessLan", host = "127.0.0.1", port = device.Port, serialNumber = "PAV0000000042", enabled = true, timeoutSeconds = 10 });
        var id = profile.GetProperty("id").GetString();
        // Pairing is posted with no body. The profile is then fetched again so that TestAsync
        // sends the stored certificateFingerprint and not the create response.
        var paired = await (await client.PostAsync($"/fiscal-devices/{id}/pair", null)).Content.ReadFromJsonAsync<JsonElement>();
        var stored = await client.GetFromJsonAsync<JsonElement>($"/fiscal-devices/{id}");
        var test = await TestAsync(client, stored);

        Assert.True(paired.GetProperty("ok").GetBoolean(), paired.ToString());
        // After pairing, the stored fingerprint must equal the device server's certificate
        // fingerprint. The test status then reads Pinned.
        Assert.Equal(device.CertificateFingerprint, stored.GetProperty("certificateFingerprint").GetString());
        Assert.Equal("PAV0000000042", stored.GetProperty("serialNumber").GetString());
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Equal("Pinned", test.GetProperty("status").GetString());
    }

    /// <summary>
    /// Two host starts share one data directory. The first sets up the tenant and pairs a default
    /// pavo-n86-rest profile. The second start runs the background health check against it.
    /// </summary>
    [Fact]
    public async Task The_health_check_probes_the_default_device_and_readiness_reports_it()
    {
        await using var device = await PavoDeviceServer.StartAsync(0, "PAV0000000043");
        // A fresh temp directory keeps this database apart from other tests. It survives the first
        // host's disposal so the second host can reuse it.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        using (var first = new LocalCoreHost(dataDir))
        {
            var client = await FirstSetup.SignedInAsync(first);
            var profile = await CreateAsync(client, new { name = "Pavo kasa", provider = "pavo-n86-rest", connectionType = "WirelessLan", host = "127.0.0.1", port = device.Port, serialNumber = "PAV0000000043", enabled = true, isDefault = true, timeoutSeconds = 10 });
            await client.PostAsync($"/fiscal-devices/{profile.GetProperty("id").GetString()}/pair", null);
        }

        // From the next start on the terminal's tenant is configured, so the check probes the default profile.
        using var host = new LocalCoreHost(dataDir);
        // StartedAsync only waits for startup. The health check writes last_health_status later,
        // so the loop below polls for it.
        await host.StartedAsync();
        string? status = null;
        // The loop polls up to 100 times with 100 ms between tries, about ten seconds in all. It
        // stops as soon as last_health_status is not null.
        for (var i = 0; i < 100 && status is null; i++)
        {
            using var conn = host.OpenDb();
            status = await Dapper.SqlMapper.ExecuteScalarAsync<string?>(conn, "SELECT last_health_status FROM fiscal_device_profiles");
            if (status is null) await Task.Delay(100);
        }
        var ready = await (await host.CreateClient().GetAsync("/health/ready")).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("Healthy", status);
        Assert.Equal("ok", ready.GetProperty("fiscal").GetString());
    }

    [Fact]
    public async Task A_wireless_Token_profile_takes_its_terminal_from_the_device_QR_and_the_cloud_answers_for_it()
    {
        // Port 0 again, and cloud.Address() supplies the bound URL. The basket base URL is that
        // address with /api appended.
        await using var cloud = TokenCloudStub.Create(new TokenCloudStubOptions { TerminalId = "AV12345678" }, "http://127.0.0.1:0");
        await cloud.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Fiscal:Token:Cloud:AuthBaseUrl"] = cloud.Address(),
            ["Fiscal:Token:Cloud:BasketBaseUrl"] = cloud.Address() + "/api",
            ["Fiscal:Token:Cloud:ClientId"] = "drabeno-client",
            ["Fiscal:Token:Cloud:ClientSecret"] = "drabeno-secret",
        });
        var client = await FirstSetup.SignedInAsync(host);

        // The hardwareId is given in its raw QR form, with spaces around it. The stored profile
        // shows it trimmed and split on underscores. The last part, AV12345678, becomes
        // hardwareId. The first two parts, drabeno-client_drabeno-secret, become softwareId.
        var profile = await CreateAsync(client, new { name = "Token kablosuz", provider = "token-x30-tr-wireless", connectionType = "WirelessCloud", hardwareId = " drabeno-client_drabeno-secret_AV12345678 ", enabled = true, timeoutSeconds = 10 });
        // A QR with only two underscore-separated parts is refused with 400.
        var badQr = await client.PostAsJsonAsync("/fiscal-devices", new { name = "Token 2", provider = "token-x30-tr-wireless", connectionType = "WirelessCloud", hardwareId = "drabeno-client_AV-1", enabled = true, timeoutSeconds = 10 });
        // The status query uses the hardwareId as stored, after the split. The cloud stub was
        // created for that terminal.
        var status = await client.GetFromJsonAsync<JsonElement>("/fiscal-devices/token/wireless/status?terminalId=" + profile.GetProperty("hardwareId").GetString());

        Assert.Equal("AV12345678", profile.GetProperty("hardwareId").GetString());
        Assert.Equal("drabeno-client_drabeno-secret", profile.GetProperty("softwareId").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, badQr.StatusCode);
        Assert.True(status.GetProperty("reachable").GetBoolean(), status.ToString());
        Assert.Equal("TK0000000001", status.GetProperty("device").GetProperty("fiscalId").GetString());
    }

    [Fact]
    public async Task A_LAN_profile_on_a_public_address_and_an_edit_from_a_stale_version_are_refused()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var publicHost = await client.PostAsJsonAsync("/fiscal-devices", new { name = "Pavo", provider = "pavo-n86-rest", connectionType = "WirelessLan", host = "8.8.8.8", port = 4567, enabled = true, timeoutSeconds = 10 });
        var profile = await CreateAsync(client, new { name = "Deneme", provider = "mock-fiscal", connectionType = "Mock", enabled = true, timeoutSeconds = 15 });
        var id = profile.GetProperty("id").GetString();
        // The same edit is sent twice with rowVersion 1. The first succeeds and bumps the version
        // to 2. The second still says 1, so it gets 409 Conflict.
        var edit = new { name = "Deneme 2", provider = "mock-fiscal", connectionType = "Mock", enabled = true, timeoutSeconds = 15, rowVersion = 1 };
        var first = await client.PutAsJsonAsync($"/fiscal-devices/{id}", edit);
        var stale = await client.PutAsJsonAsync($"/fiscal-devices/{id}", edit);

        Assert.Equal(HttpStatusCode.BadRequest, publicHost.StatusCode);
        Assert.Contains("yerel ağ dışında", (await publicHost.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(2, (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rowVersion").GetInt64());
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task A_profile_for_another_branch_is_answered_after_create_and_update()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // Adds a second branch, sube-2, for each tenant, straight in the database. The profile can
        // then name it as its branchId.
        using (var conn = host.OpenDb())
            await Dapper.SqlMapper.ExecuteAsync(conn, "INSERT INTO branches (id, tenant_id, code, name, created_at, updated_at) SELECT 'sube-2', id, 'S2', 'Şube 2', @now, @now FROM tenants", new { now = DateTimeOffset.UtcNow });

        var profile = await CreateAsync(client, new { name = "Şube kasası", provider = "mock-fiscal", connectionType = "Mock", branchId = "sube-2", enabled = true, timeoutSeconds = 15 });
        var edit = await client.PutAsJsonAsync($"/fiscal-devices/{profile.GetProperty("id").GetString()}",
            new { name = "Şube kasası 2", provider = "mock-fiscal", connectionType = "Mock", branchId = "sube-2", enabled = true, timeoutSeconds = 15, rowVersion = 1 });

        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.Equal("Şube kasası 2", (await edit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());
    }


    /// <summary>
    /// Requires exactly 201 Created and puts the response body in the failure message. The parsed
    /// profile is returned for its id and stored fields.
    /// </summary>
    private static async Task<JsonElement> CreateAsync(HttpClient client, object request)
    {
        var response = await client.PostAsJsonAsync("/fiscal-devices", request);
        Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>The "test connection" form sends the profile's stored fields back.</summary>
    private static async Task<JsonElement> TestAsync(HttpClient client, JsonElement p)
    {
        // The port is sent only when the stored value is a JSON number, and as null otherwise.
        // This way a Mock profile without a port can go through the same helper.
        var response = await client.PostAsJsonAsync("/fiscal-devices/test", new
        {
            id = p.GetProperty("id").GetString(),
            provider = p.GetProperty("provider").GetString(),
            connectionType = p.GetProperty("connectionType").GetString(),
            host = p.GetProperty("host").GetString(),
            port = p.GetProperty("port").ValueKind == JsonValueKind.Number ? p.GetProperty("port").GetInt32() : (int?)null,
            serialNumber = p.GetProperty("serialNumber").GetString(),
            hardwareId = p.GetProperty("hardwareId").GetString(),
            certificateFingerprint = p.GetProperty("certificateFingerprint").GetString(),
            timeoutSeconds = p.GetProperty("timeoutSeconds").GetInt32(),
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
