using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Serilog.Context;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Günlük kayıtlarına istek bağlamı ekleyen ara katman.
/// <para>
/// Her istek bir kimlik (<c>X-Request-Id</c>) alır; bu kimlik yanıt başlığına yazılır ve istek boyunca
/// tüm günlük satırlarına <c>Rid</c> olarak eklenir.
/// </para>
/// <para>
/// İstemci geçerli bir <c>X-Request-Id</c> gönderirse o kimlik yeniden kullanılır; böylece istemcinin bir çağrısı ile
/// servisin o çağrıya bağlı kayıtları aynı kimlikle görünür.
/// </para>
/// </summary>
public sealed class RequestLogContextMiddleware
{
    public const string RequestIdHeader = "X-Request-Id";
    public const string ClientHeader = "X-Drabeno-Client";
    public const string DeviceHeader = "X-Drabeno-Device";
    public const string ClientItemKey = "Drabeno.Log.Client";

    // Crockford taban-32: I, L, O ve U yok; 1/I/L ve 0/O birbirine karışmaz.
    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // Dışarıdan gelen başlık değeri yalnızca bu biçimdeyse kullanılır: log satırını şişirmemek ve günlük
    // okuyucularını zararlı (CSV formül enjeksiyonu vb.) bir değerden korumak için.
    private static readonly Regex RequestIdPattern = new("^[A-Za-z0-9._:-]{4,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TokenPattern = new("^[A-Za-z0-9._/-]{1,40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly RequestDelegate _next;
    private readonly RequestLogContextOptions _options;

    public RequestLogContextMiddleware(RequestDelegate next, RequestLogContextOptions options)
    {
        _next = next;
        _options = options;
    }

    public async Task InvokeAsync(HttpContext context, RequestStats stats)
    {
        var started = Stopwatch.GetTimestamp();
        // A missing header yields an empty string and several values are joined with commas.
        // Neither passes the pattern, so both get a fresh id.
        var requestId = Clean(context.Request.Headers[RequestIdHeader].ToString(), RequestIdPattern) ?? NewRequestId();

        // Aynı değer TraceIdentifier'a da verilir ki hem yanıt başlığıyla hem de `Rid` ile aynı satırlara düşsün.
        context.TraceIdentifier = requestId;

        // The client header takes precedence; the local port is only the fallback.
        var client = Clean(context.Request.Headers[ClientHeader].ToString(), TokenPattern) ?? ClientFromPort(context.Connection.LocalPort);
        var device = Clean(context.Request.Headers[DeviceHeader].ToString(), TokenPattern);

        if (client is not null)
        {
            context.Items[ClientItemKey] = client;
        }

        // `OnStarting`: yanıt gövdesi akmaya başlamadan hemen önce bir kez çalışır; yanıt başladıktan sonra
        // başlık eklenemez.
        context.Response.OnStarting(static state =>
        {
            // This tuple cast must match the state passed below. The static lambda keeps the
            // callback from capturing locals.
            var (response, requestId) = ((HttpContext, string))state;
            response.Response.Headers[RequestIdHeader] = requestId;
            return Task.CompletedTask;
        }, (context, requestId));

        // `using` accepts null, so absent values push nothing. Properties are popped in reverse
        // order when the request ends.
        using (LogContext.PushProperty("Rid", requestId))
        using (client is not null ? LogContext.PushProperty("Client", client) : null)
        using (device is not null ? LogContext.PushProperty("ClientDevice", device) : null)
        {
            var failed = false;
            try
            {
                await _next(context);
            }
            catch
            {
                failed = true;
                throw;
            }
            finally
            {
                // A thrown exception is counted as 500 because the response status may still read
                // 200 at this point. `finally` makes sure every request is counted exactly once.
                stats.Record(context, failed ? 500 : context.Response.StatusCode, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
        }
    }

    /// <summary>
    /// İstek <see cref="ClientHeader"/> başlığı olmadan gelmişse istemci, isteğin geldiği yerel porttan çıkarılır.
    /// </summary>
    internal string? ClientFromPort(int localPort)
    {
        // Port 0 returns before the comparisons, so an option set to 0 never matches.
        if (localPort == 0)
        {
            return null;
        }

        // Unset options are null and never equal a port. If two options share a port, the first
        // one listed wins.
        return localPort switch
        {
            _ when localPort == _options.WaiterLanPort => "garson",
            _ when localPort == _options.FieldSalesLanPort => "saha",
            _ when localPort == _options.CallerIdLanPort => "callerid",
            _ => null
        };
    }

    internal static string? Clean(string? value, Regex pattern)
    {
        // The value is returned unchanged when valid. It is not trimmed, so surrounding whitespace
        // makes it fail the pattern.
        if (string.IsNullOrWhiteSpace(value) || !pattern.IsMatch(value))
        {
            return null;
        }

        return value;
    }

    internal static string NewRequestId()
    {
        Span<byte> bytes = stackalloc byte[10];
        RandomNumberGenerator.Fill(bytes);

        Span<char> chars = stackalloc char[10];
        for (var i = 0; i < chars.Length; i++)
        {
            // `& 31` keeps the low 5 bits, an index from 0 to 31. For example, byte 255 gives 31,
            // which is 'Z'. Ten characters carry 50 random bits.
            chars[i] = Crockford[bytes[i] & 31];
        }

        return new string(chars);
    }
}
