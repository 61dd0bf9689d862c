/*
 * Drives the caller-ID flow end to end over HTTP against an in-process host. It turns the master
 * switch on, takes a one-time pairing code and pairs a device, then posts the same call event
 * twice and once with a bad token. The pairing response supplies the device ID and token that
 * every event must carry.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.CatalogToolsAndCallerId;

public sealed class CallerIdTests
{
    [Fact]
    public async Task A_device_paired_with_a_one_time_code_publishes_a_hidden_number_call_once_and_the_code_cannot_pair_again()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        (await client.PutAsJsonAsync("/caller-id/master", new { masterEnabled = true })).EnsureSuccessStatusCode();
        var code = (await (await client.PostAsync("/caller-id/pairing", null)).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("pairingCode").GetString();
        var pairBody = new { pairingCode = code, deviceName = "Kasa telefonu", deviceModel = "Pixel", appVersion = "1.0", installationId = "inst-1" };

        var paired = await (await client.PostAsJsonAsync("/caller-id/device/pair", pairBody)).Content.ReadFromJsonAsync<JsonElement>();
        // Same body and same code: the first pair spent the code, so a conflict is expected.
        var reused = await client.PostAsJsonAsync("/caller-id/device/pair", pairBody);
        var call = new
        {
            eventId = "ev-1", deviceId = paired.GetProperty("deviceId").GetString(), token = paired.GetProperty("deviceToken").GetString(),
            phoneNumberRaw = "PRIVATE", direction = "IN", occurredAt = DateTimeOffset.UtcNow.ToString("o"), androidDeviceName = "Pixel",
        };
        var first = await (await client.PostAsJsonAsync("/caller-id/device/event", call)).Content.ReadFromJsonAsync<JsonElement>();
        // The eventId is identical, so this second post must be seen as a duplicate and not
        // published again.
        var again = await (await client.PostAsJsonAsync("/caller-id/device/event", call)).Content.ReadFromJsonAsync<JsonElement>();
        // Anonymous types support with, giving a copy that differs only in token.
        var forged = await client.PostAsJsonAsync("/caller-id/device/event", call with { token = "x" });

        Assert.Equal(System.Net.HttpStatusCode.Conflict, reused.StatusCode);
        Assert.Equal("Published", first.GetProperty("outcome").GetString());
        Assert.Equal("Duplicate", again.GetProperty("outcome").GetString());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, forged.StatusCode);
    }
}
