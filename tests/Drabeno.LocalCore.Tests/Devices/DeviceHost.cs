/*
 * Builds a test host for device settings, with the program's content root set to the test's data
 * folder. Each client gets a bearer token made with the program's own token protector, carrying
 * the permission claims asked for. ClientAsync waits for startup to end before handing out a
 * client.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Drabeno.LocalCore.Tests.Devices;

/// <summary>
/// LocalCore with its content root (where scale.settings.json and pole-display.settings.json are
/// kept) in the test's data folder, and clients carrying a session token with given permissions.
/// </summary>
internal sealed class DeviceHost : IDisposable
{
    private readonly LocalCoreHost _host = new();

    public DeviceHost()
    {
        // The folder has to exist before it is used as the content root.
        Directory.CreateDirectory(_host.DataDir);
        App = _host.WithWebHostBuilder(b => b.UseContentRoot(_host.DataDir));
    }

    public WebApplicationFactory<Program> App { get; }

    public string DataDir => _host.DataDir;

    public async Task<HttpClient> ClientAsync(params string[] permissions)
    {
        var state = App.Services.GetRequiredService<StartupState>();
        // Polls up to 30 s for startup to end as Ready or Fatal; only Ready passes the assert.
        for (var i = 0; i < 300 && state.Phase is not (StartupPhase.Ready or StartupPhase.Fatal); i++)
            await Task.Delay(100);
        Assert.Equal(StartupPhase.Ready, state.Phase);

        // Uses the program's registered bearer options, so the token is protected with the same
        // protector the server reads it with.
        var bearer = App.Services.GetRequiredService<IOptionsMonitor<BearerTokenOptions>>()
            .Get(BearerTokenDefaults.AuthenticationScheme);
        // One permission claim per argument, plus a fixed name identifier.
        var identity = new ClaimsIdentity(
            permissions.Select(p => new Claim("permission", p)).Append(new Claim(ClaimTypes.NameIdentifier, "test-user")),
            BearerTokenDefaults.AuthenticationScheme);
        // The ticket expires an hour after it is made.
        var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity),
            new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1) },
            BearerTokenDefaults.AuthenticationScheme);

        var client = App.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", bearer.BearerTokenProtector.Protect(ticket));
        return client;
    }

    public void Dispose()
    {
        // The derived factory is disposed before the host it was made from.
        App.Dispose();
        _host.Dispose();
    }
}
