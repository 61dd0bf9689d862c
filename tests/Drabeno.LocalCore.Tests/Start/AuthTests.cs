/*
 * Covers the admin sign-in after first setup: a refused wrong password, use and refresh of tokens,
 * the account lock after repeated failures, and the login rate limit set through host
 * configuration. Each test activates a fresh host and signs in through FirstSetup.LoginAsync,
 * which uses the setup password unless another one is passed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class AuthTests
{
    [Fact]
    public async Task The_admin_signs_in_with_the_setup_password_and_refreshes_and_a_wrong_password_is_refused()
    {
        using var host = new LocalCoreHost();
        await FirstSetup.ActivateAsync(host);
        var client = host.CreateClient();

        var wrong = await FirstSetup.LoginAsync(client, "yanlis-sifre");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("INVALID_CREDENTIALS", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());

        var login = await FirstSetup.LoginAsync(client);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var tokens = await login.Content.ReadFromJsonAsync<JsonElement>();
        // The access token from login is what authorises /auth/me; the refresh token is exercised
        // separately below.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("accessToken").GetString());
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        Assert.Equal(FirstSetup.AdminUsername, me.GetProperty("username").GetString());
        Assert.Equal("Deniz Market", me.GetProperty("tenantName").GetString());

        var refresh = await client.PostAsJsonAsync("/auth/refresh", new { refreshToken = tokens.GetProperty("refreshToken").GetString() });
        Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
        Assert.False(string.IsNullOrEmpty((await refresh.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()));
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_until_the_lock_has_passed()
    {
        using var host = new LocalCoreHost();
        await FirstSetup.ActivateAsync(host);
        var client = host.CreateClient();

        for (var i = 1; i <= 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await FirstSetup.LoginAsync(client, $"yanlis-{i}")).StatusCode);
        // This attempt is made while the account is locked, so even the right password must be
        // refused.
        var whileLocked = await FirstSetup.LoginAsync(client);
        using (var conn = host.OpenDb())
            await conn.ExecuteAsync("UPDATE users SET locked_until=@Past", new { Past = DateTimeOffset.UtcNow.AddMinutes(-1) });
        var afterLock = await FirstSetup.LoginAsync(client);

        Assert.Equal(HttpStatusCode.Unauthorized, whileLocked.StatusCode);
        Assert.Equal(HttpStatusCode.OK, afterLock.StatusCode);
    }

    [Fact]
    public async Task The_login_rate_limit_answers_429_past_its_count()
    {
        // With a limit of 2, the third attempt is answered 429 even though its password is right.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Auth:LoginRateLimit"] = "2" });
        await FirstSetup.ActivateAsync(host);
        var client = host.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await FirstSetup.LoginAsync(client, "yanlis-1")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await FirstSetup.LoginAsync(client, "yanlis-2")).StatusCode);
        var limited = await FirstSetup.LoginAsync(client);
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        // The refusal body is a plain string, not the JSON object with a code that the credential
        // failure returns.
        Assert.Equal("rate_limit_exceeded", await limited.Content.ReadAsStringAsync());
    }
}
