/*
 * Shared helpers for the tests. ActivateAsync waits for the host to be Ready, posts the Activation
 * body to /setup/activate, and then waits for Terminal:Id to appear in configuration.
 * SignedInAsync runs that, logs in as AdminUsername on a new client and sets its bearer token.
 * LoginAsync only posts the credentials and hands back the raw response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Start;

/// <summary>The first setup as the installer does it (/setup/activate), and sign-in as the admin it creates.</summary>
internal static class FirstSetup
{
    /// <summary>
    /// The activation creates this admin, and LoginAsync signs in with these values unless it is
    /// given another password.
    /// </summary>
    public const string AdminUsername = "patron";
    public const string AdminPassword = "Kasa-2024!";

    public static async Task<JsonElement> ActivateAsync(WebApplicationFactory<Program> host, object? activation = null)
    {
        // Activation is posted only once start-up reports Ready.
        Assert.Equal(StartupPhase.Ready, (await Tenancy.TestSupport.StartedAsync(host.Services)).Phase);
        var response = await host.CreateClient().PostAsJsonAsync("/setup/activate", activation ?? Activation);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // Setup writes Terminal:Id to Config/terminal.override.json; sign-in waits until the program has read it back.
        var config = host.Services.GetRequiredService<IConfiguration>();
        // Polls every 100 ms, up to 100 times or about ten seconds, and goes on even if
        // Terminal:Id is still empty.
        for (var i = 0; i < 100 && string.IsNullOrEmpty(config["Terminal:Id"]); i++)
            await Task.Delay(100);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The default activation body; its admin fields reuse AdminUsername and AdminPassword, so
    /// LoginAsync matches it.
    /// </summary>
    public static readonly object Activation = new
    {
        companyName = "Deniz Market",
        branchName = "Merkez",
        terminalName = "Kasa 1",
        adminUsername = AdminUsername,
        adminFullName = "Deniz Yılmaz",
        adminPassword = AdminPassword,
        licenseType = "Standart",
        industryType = "grocery",
        phone = "0532 123 45 67",
        taxNumber = "1234567890",
    };

    /// <summary>First setup and a sign-in as its admin; the client carries the bearer token.</summary>
    public static async Task<HttpClient> SignedInAsync(WebApplicationFactory<Program> host, object? activation = null)
    {
        await ActivateAsync(host, activation);
        var client = host.CreateClient();
        var login = await LoginAsync(client);
        // The test fails here if the admin cannot sign in.
        login.EnsureSuccessStatusCode();
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Returns the raw response so callers can check refusals such as 401 and 429; the username is
    /// always AdminUsername.
    /// </summary>
    public static Task<HttpResponseMessage> LoginAsync(HttpClient client, string password = AdminPassword) =>
        client.PostAsJsonAsync("/auth/login", new { username = AdminUsername, password });
}
