/*
 * Runs WhatsApp ordering against a full LocalCoreHost: the sidecar is set up through
 * configuration, and inbound messages are fed through the simulator route rather than a live
 * connection. Each test builds a fresh host, signs in or readies a till, saves one shared settings
 * body, and then checks the replies, the drafts and online orders that result, and the send state
 * of outbound messages. The first test checks that the sidecar stays stopped because the licence
 * lacks the module, and the later tests depend on that stopped state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Mapped;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.WhatsApp;

/// <summary>
/// WhatsApp orders through the running program: the sidecar stand-in (stubs/WhatsAppSidecar) is named in
/// WhatsApp:Sidecar:ScriptPath so that 026's own supervisor may start it, and inbound messages go through the
/// conversation engine.
/// </summary>
public sealed class WhatsAppOrderTests
{
    /// <summary>
    /// Every host gets a new random 32-byte key file in the temp folder, and the files are not
    /// deleted afterwards.
    /// </summary>
    private static LocalCoreHost Host()
    {
        var keyFile = Path.Combine(Path.GetTempPath(), "drabeno-wa-key-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(keyFile, System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        return new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["DRABENO_SECRET_KEY_FILE"] = keyFile,
            ["WhatsApp:Sidecar:NodePath"] = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            ["WhatsApp:Sidecar:ScriptPath"] = Path.Combine(AppContext.BaseDirectory, "WhatsAppSidecar.dll"),
            ["WhatsApp:Sidecar:PollSeconds"] = "1",
        });
    }

    /// <summary>
    /// One settings body for every test: pickup and cash only, no auto-accept, and explicit minute
    /// values for the pause, draft lifetime and stale cut-off.
    /// </summary>
    private static readonly object Settings = new
    {
        botEnabled = true, allowDelivery = false, allowPickup = true, allowCash = true, allowCard = false,
        staffPauseMinutes = 30, draftTtlMinutes = 60, staleMessageMinutes = 10, welcomeText = (string?)null, autoAccept = false,
    };

    [Fact]
    public async Task The_sidecar_is_not_started_while_the_licence_lacks_the_whatsapp_module()
    {
        using var host = Host();
        var client = await FirstSetup.SignedInAsync(host, RestaurantServiceTests.RestaurantActivation);
        var settings = await client.PutAsJsonAsync("/whatsapp/settings", Settings);
        Assert.Equal(HttpStatusCode.NoContent, settings.StatusCode);
        // 1.5 seconds is longer than the one-second PollSeconds set in Host(), so a supervisor has
        // had at least one poll in which it could start the sidecar.
        await Task.Delay(1500);

        var connection = await client.GetFromJsonAsync<JsonElement>("/whatsapp/connection");

        // A sidecar named in the settings is supported off Windows too; the module (whatsapp_siparis) is
        // granted only by a licence that names it, which the trial installation has not.
        Assert.Equal("DISABLED", connection.GetProperty("supervisorState").GetString());
        Assert.Equal(JsonValueKind.Null, connection.GetProperty("qr").ValueKind);
        // The test takes the absence of a whatsapp folder under DataDir as evidence that the
        // sidecar never ran.
        Assert.False(Directory.Exists(Path.Combine(host.DataDir, "whatsapp")));
    }

    [Fact]
    public async Task An_inbound_message_becomes_a_draft_and_its_confirmation_an_online_order_with_its_notice_queued()
    {
        using var host = Host();
        var (client, _, _) = await PosTests.ReadyAsync(host, RestaurantServiceTests.RestaurantActivation);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("/whatsapp/settings", Settings)).StatusCode);

        // Every call uses the same chat and phone, so all messages belong to one conversation,
        // while a fresh waMessageId gives each message its own id.
        async Task<JsonElement> SayAsync(string text)
        {
            var response = await client.PostAsJsonAsync("/whatsapp/simulator/messages", new
            {
                chatKey = "905321112233@s.whatsapp.net", phone = "0532 111 22 33", displayName = "Ayşe Kaya", text,
                waMessageId = "wamid." + Guid.NewGuid().ToString("N"),
            });
            // The response body becomes the failure message, so a refused call shows why.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var asked = await SayAsync("2 ayran");
        var confirmed = await SayAsync("evet");

        var draftId = asked.GetProperty("draftId").GetString()!;
        // 2 × 25,00 TL is a total of 50,00 TL, while the order total checked below is 2500 minor
        // units, which is 25,00 with two decimals.
        Assert.Contains("2 × Ayran — 25,00 TL", asked.GetProperty("replies")[0].GetString());
        var orderId = confirmed.GetProperty("onlineOrderId").GetString();
        // The confirmation reply quotes the last six characters of the draft id.
        Assert.Contains(draftId[^6..], confirmed.GetProperty("replies")[0].GetString());
        var order = (await client.GetFromJsonAsync<JsonElement>("/online/orders")).GetProperty("orders")[0];
        // The draft id is carried over as the order's providerOrderId, so the order can be traced
        // back to its draft.
        Assert.Equal((orderId, draftId, 2500L), (order.GetProperty("id").GetString(), order.GetProperty("providerOrderId").GetString(), order.GetProperty("totalMinor").GetInt64()));
        // The summary and the order notice wait for the sidecar, which the unlicensed module keeps stopped.
        var detail = await client.GetFromJsonAsync<JsonElement>("/whatsapp/conversations/" + asked.GetProperty("conversationId").GetString());
        // Both outbound messages, the summary and the order notice, stay QUEUED while the sidecar
        // is stopped.
        Assert.Equal(["QUEUED", "QUEUED"], detail.GetProperty("messages").EnumerateArray()
            .Where(m => m.GetProperty("direction").GetString() == "OUT").Select(m => m.GetProperty("sendStatus").GetString()));
    }

    [Fact]
    public async Task A_new_product_typed_instead_of_a_choice_asks_each_open_choice_once()
    {
        using var host = Host();
        var (client, _, _) = await PosTests.ReadyAsync(host, RestaurantServiceTests.RestaurantActivation);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("/whatsapp/settings", Settings)).StatusCode);
        // Two products share the word adana and two share urfa, so a single word names two
        // products each time; vatRateBp 1000 means 10 %.
        foreach (var name in new[] { "Adana Kebap", "Adana Dürüm", "Urfa Kebap", "Urfa Dürüm" })
            Assert.True((await client.PostAsJsonAsync("/backoffice/products", new
            {
                name, unit = "adet", isWeighted = false, purchasePrice = 5000L, salePrice = 15000L,
                vatRateBp = 1000, taxMode = "Inclusive", criticalStock = 0L, openingStock = 0L,
            })).IsSuccessStatusCode);

        async Task<string> SayAsync(string text)
        {
            var response = await client.PostAsJsonAsync("/whatsapp/simulator/messages", new
            {
                chatKey = "905321112233@s.whatsapp.net", phone = "0532 111 22 33", displayName = "Ayşe Kaya", text,
                waMessageId = "wamid." + Guid.NewGuid().ToString("N"),
            });
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // All replies are joined with newlines, so a phrase can be found in whichever reply it
            // appears.
            return string.Join("\n", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("replies").EnumerateArray().Select(r => r.GetString()));
        }

        // The order names two ambiguous words; the first question asked is about adana.
        Assert.Contains("\"adana\" için hangisini", await SayAsync("1 adana 1 urfa"));
        // An unrelated message while a choice is open gets the same adana question again instead
        // of moving on.
        Assert.Contains("\"adana\" için hangisini", await SayAsync("2 ayran"));
        // Answering 1 settles adana, and only then is urfa asked.
        Assert.Contains("\"urfa\" için hangisini", await SayAsync("1"));

        // Both choices are answered, so the urfa line is not asked a second time.
        Assert.DoesNotContain("için hangisini", await SayAsync("1"));
    }
}
