using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Drabeno.ClientAgent.Devices;

/// <summary>
/// Sessions the server has confirmed, keyed by a hash of the Authorization header, kept for a
/// minute so each device call does not ask the server again.
/// </summary>
public sealed class ForwardedSessionCache(TimeProvider clock)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, (ClaimsPrincipal Principal, DateTimeOffset ExpiresAt)> _entries = new(StringComparer.Ordinal);

    public bool TryGet(string authorization, out ClaimsPrincipal principal)
    {
        if (_entries.TryGetValue(Key(authorization), out var entry) && entry.ExpiresAt > clock.GetUtcNow())
        {
            principal = entry.Principal;
            return true;
        }

        principal = null!;
        return false;
    }

    public void Set(string authorization, ClaimsPrincipal principal)
    {
        var now = clock.GetUtcNow();
        foreach (var stale in _entries.Where(e => e.Value.ExpiresAt <= now).Select(e => e.Key).ToArray())
        {
            _entries.TryRemove(stale, out _);
        }

        _entries[Key(authorization)] = (principal, now + Lifetime);
    }

    private static string Key(string authorization) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authorization)));
}

/// <summary>
/// Authenticates the local device endpoints with the POS session: the bearer token is checked by
/// the paired server (GET /auth/me, sent with this device's credentials, so a session of another
/// terminal is refused there) and its user, roles and permissions become the principal.
/// </summary>
public sealed class ForwardedSessionAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory loggerFactory,
    UrlEncoder encoder,
    AgentConfigStore store,
    UpstreamConnection upstream,
    ForwardedSessionCache cache) : AuthenticationHandler<AuthenticationSchemeOptions>(options, loggerFactory, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var authorization = Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        if (!cache.TryGet(authorization, out var principal))
        {
            var pairing = store.Current;
            if (pairing is null)
            {
                return AuthenticateResult.Fail("Client agent is not paired.");
            }

            using var request = UpstreamForwarder.CreateRequest(pairing, HttpMethod.Get, "/auth/me");
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            try
            {
                using var response = await upstream.Client.SendAsync(request, Context.RequestAborted);
                if (!response.IsSuccessStatusCode)
                {
                    return AuthenticateResult.Fail($"Session refused by the server ({(int)response.StatusCode}).");
                }

                var user = await response.Content.ReadFromJsonAsync<SessionUser>(Context.RequestAborted);
                if (user?.UserId is null)
                {
                    return AuthenticateResult.Fail("Session user could not be read.");
                }

                principal = user.ToPrincipal(Scheme.Name);
                cache.Set(authorization, principal);
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
            {
                return AuthenticateResult.Fail(ex);
            }
        }

        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }

    private sealed record SessionUser(
        string? UserId,
        string? Username,
        string? FullName,
        string? TenantId,
        string? BranchId,
        string? TerminalId,
        string[]? Roles,
        string[]? Permissions)
    {
        public ClaimsPrincipal ToPrincipal(string scheme)
        {
            var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, UserId!) };
            if (Username is not null) claims.Add(new Claim("preferred_username", Username));
            if (FullName is not null) claims.Add(new Claim(ClaimTypes.Name, FullName));
            if (TenantId is not null) claims.Add(new Claim("tenant_id", TenantId));
            if (BranchId is not null) claims.Add(new Claim("branch_id", BranchId));
            if (TerminalId is not null) claims.Add(new Claim("terminal_id", TerminalId));
            claims.AddRange((Roles ?? []).Select(r => new Claim("role", r)));
            claims.AddRange((Permissions ?? []).Select(p => new Claim("permission", p)));
            return new ClaimsPrincipal(new ClaimsIdentity(claims, scheme));
        }
    }
}
