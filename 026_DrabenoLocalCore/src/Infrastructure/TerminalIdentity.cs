/*
 * Resolves the terminal for the current request. A binding that Bind stored in HttpContext.Items
 * takes precedence; otherwise the configured Terminal:Id is used. Without an accessor or a current
 * context, Client is null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Infrastructure;

// Terminal kimliği: istek bir istemci cihaza bağlandıysa onun kimliği, aksi halde
// configuration'daki "Terminal:Id" kullanılır.

public sealed record ClientTerminalBinding(string TerminalId, string DeviceId);

public sealed class TerminalIdentity
{
    /// <summary>
    /// A private object instance as the Items key lets only Bind and GetBinding reach the binding,
    /// with no string-key collisions.
    /// </summary>
    private static readonly object ItemKey = new();
    private readonly IConfiguration _configuration;
    private readonly IHttpContextAccessor? _http;

    public TerminalIdentity(IConfiguration configuration, IHttpContextAccessor? http = null)
    {
        _configuration = configuration;
        _http = http;
    }

    public string? LocalTerminalId => _configuration["Terminal:Id"];
    public string? TenantId => _configuration["Terminal:TenantId"];

    public ClientTerminalBinding? Client =>
        _http?.HttpContext is { } context ? GetBinding(context) : null;

    public string? TerminalId => Client?.TerminalId ?? LocalTerminalId;

    public static void Bind(HttpContext context, ClientTerminalBinding binding) =>
        context.Items[ItemKey] = binding;

    /// <summary>
    /// Null when nothing was bound or the stored value is not a ClientTerminalBinding.
    /// </summary>
    public static ClientTerminalBinding? GetBinding(HttpContext context) =>
        context.Items.TryGetValue(ItemKey, out var value) ? value as ClientTerminalBinding : null;
}
