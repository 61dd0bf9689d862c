/*
 * Checks the cashier switch and shift close on a signed-in host, whose sign-in opens a shift that
 * /auth/me reports. A successful switch returns the closed shift as JSON in the
 * X-Drabeno-Closed-Shift header, plus a new access token whose /auth/me shows another shift. A
 * switch with a wrong password answers 401 without that header and leaves the shift open. Closing
 * it twice then gives the shift id first and a null closedShift second.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class CashierSwitchTests
{
    [Fact]
    public async Task A_cashier_switch_closes_the_outgoing_shift_and_signs_the_new_cashier_in_on_a_fresh_shift()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var openedShift = (await client.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("shiftId").GetString();
        Assert.False(string.IsNullOrEmpty(openedShift));

        // The list of login users is read without a token and must include the setup admin.
        var loginUsers = await host.CreateClient().GetFromJsonAsync<JsonElement>("/auth/login-users");
        Assert.Contains(loginUsers.GetProperty("users").EnumerateArray(), u => u.GetProperty("username").GetString() == FirstSetup.AdminUsername);

        // The admin switches to itself, so what changes is the shift, not the user.
        var switched = await client.PostAsJsonAsync("/pos/cashier/switch", new { username = FirstSetup.AdminUsername, password = FirstSetup.AdminPassword });
        Assert.Equal(HttpStatusCode.OK, switched.StatusCode);
        // The header value is a JSON object whose PascalCase ShiftId names the shift that was
        // closed.
        var closed = JsonDocument.Parse(switched.Headers.GetValues("X-Drabeno-Closed-Shift").Single()).RootElement;
        Assert.Equal(openedShift, closed.GetProperty("ShiftId").GetString());

        // A new client keeps the old token off the new session's requests.
        var next = host.CreateClient();
        next.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await switched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        var me = await next.GetFromJsonAsync<JsonElement>("/auth/me");
        Assert.Equal(FirstSetup.AdminUsername, me.GetProperty("username").GetString());
        Assert.NotEqual(openedShift, me.GetProperty("shiftId").GetString());
    }

    [Fact]
    public async Task A_wrong_password_keeps_the_current_shift_open_until_the_shift_is_closed_once()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var openedShift = (await client.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("shiftId").GetString();

        var refused = await client.PostAsJsonAsync("/pos/cashier/switch", new { username = FirstSetup.AdminUsername, password = "yanlis-sifre" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(refused.Headers.Contains("X-Drabeno-Closed-Shift"));

        var close = await (await client.PostAsync("/pos/shift/close", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(openedShift, close.GetProperty("closedShift").GetProperty("shiftId").GetString());
        // A second close finds no open shift and answers with closedShift set to JSON null.
        var again = await (await client.PostAsync("/pos/shift/close", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, again.GetProperty("closedShift").ValueKind);
    }
}
