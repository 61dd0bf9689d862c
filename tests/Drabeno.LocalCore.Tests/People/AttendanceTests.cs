/*
 * Checks PIN-based clock-in and clock-out through the attendance routes, after enabling attendance
 * in its settings. One test follows a full session through to CLOSED. The other checks that an
 * edit moving the clock-out before the clock-in is refused. SendAsync fails the test on any
 * non-success answer, showing the route, status code and body, and otherwise returns the parsed
 * body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.People;

public sealed class AttendanceTests
{
    /// <summary>
    /// Sends body as JSON with any method, so it serves the PATCH as well as the POSTs.
    /// </summary>
    private static async Task<JsonElement> SendAsync(HttpClient client, HttpMethod method, string url, object body)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task An_employee_clocks_in_and_out_with_a_pin_and_the_session_is_closed()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        // The settings may come wrapped in a settings property or bare. The same node is edited
        // and sent back, so every other setting keeps the value it had.
        var settings = (await client.GetFromJsonAsync<JsonNode>("/attendance/settings"))!;
        var current = settings["settings"] ?? settings;
        current["attendanceEnabled"] = true;
        await SendAsync(client, HttpMethod.Patch, "/attendance/settings", current);
        // A new employee is created with rowVersion 0 and then given a PIN. Clock-in and clock-out
        // identify the employee by that PIN alone.
        var employee = await SendAsync(client, HttpMethod.Post, "/attendance/employees", new { firstName = "Ali", lastName = "Demir", rowVersion = 0L });
        var id = employee.GetProperty("id").GetString();
        await SendAsync(client, HttpMethod.Post, $"/attendance/employees/{id}/pin", new { pin = "4821" });

        await SendAsync(client, HttpMethod.Post, "/attendance/clock-in", new { pin = "4821" });
        // The status is read between clock-in and clock-out, while the session is still open.
        var working = await client.GetFromJsonAsync<JsonElement>($"/attendance/status/{id}");
        await SendAsync(client, HttpMethod.Post, "/attendance/clock-out", new { pin = "4821" });
        var history = await client.GetFromJsonAsync<JsonElement>($"/attendance/employees/{id}/history");

        Assert.Equal("WORKING", working.GetProperty("workState").GetString());
        // The history may be a bare array or wrapped in items. The first entry is the only session
        // here.
        var session = history.ValueKind == JsonValueKind.Array ? history[0] : history.GetProperty("items")[0];
        Assert.Equal("CLOSED", session.GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_clock_out_edited_to_before_the_clock_in_is_refused()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var settings = (await client.GetFromJsonAsync<JsonNode>("/attendance/settings"))!;
        var current = settings["settings"] ?? settings;
        current["attendanceEnabled"] = true;
        await SendAsync(client, HttpMethod.Patch, "/attendance/settings", current);
        var employee = await SendAsync(client, HttpMethod.Post, "/attendance/employees", new { firstName = "Ali", lastName = "Demir", rowVersion = 0L });
        var id = employee.GetProperty("id").GetString();
        await SendAsync(client, HttpMethod.Post, $"/attendance/employees/{id}/pin", new { pin = "4821" });
        await SendAsync(client, HttpMethod.Post, "/attendance/clock-in", new { pin = "4821" });
        await SendAsync(client, HttpMethod.Post, "/attendance/clock-out", new { pin = "4821" });
        var history = await client.GetFromJsonAsync<JsonElement>($"/attendance/employees/{id}/history");
        var session = history.ValueKind == JsonValueKind.Array ? history[0] : history.GetProperty("items")[0];
        // Reads the recorded clock-in time, so the new clock-out can be placed one hour before it.
        var clockIn = DateTimeOffset.Parse(session.GetProperty("clockInAt").GetString()!);

        // Uses PostAsJsonAsync rather than SendAsync, because SendAsync would fail the test on the
        // expected 400.
        var response = await client.PostAsJsonAsync("/attendance/adjustments", new
        {
            adjustmentType = "EDIT_CLOCK_OUT", sessionId = session.GetProperty("id").GetString(), employeeId = id,
            newClockIn = "", newClockOut = clockIn.AddHours(-1).ToString("O"), reasonCode = "MANAGER_CORRECTION",
        });

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
    }
}
