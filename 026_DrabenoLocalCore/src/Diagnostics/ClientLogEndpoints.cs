/*
 * Takes error and warning reports posted by the front-end clients, validates and trims each field,
 * and writes each accepted report as one warning or error entry in the application log.
 * MapClientLogEndpoints exposes Handle as an anonymous POST that sits behind a named rate-limit
 * policy. Handle also asks a shared ClientLogThrottle for permission. When the throttle refuses,
 * the report is dropped but the client still gets 202. Before logging, the values from the body go
 * through Clean, PathOnly, Token and ContextSuffix, so control characters, query strings,
 * fragments and oversized text never enter the log entry.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Diagnostics;

/// Ön uçların (POS, garson, kiosk, menü ekranı, müşteri ekranı) kurulu artefaktta üretilen hatalarını
/// uygulama loguna yazar.
public static class ClientLogEndpoints
{
    public const string Path = "/diagnostics/client-log";

    /// <summary>
    /// This must match the name of a policy registered with the rate limiter.
    /// </summary>
    public const string RateLimitPolicy = "client-log";

    /// <summary>
    /// These are character caps that Clean enforces: it cuts any longer value at the cap and
    /// appends an ellipsis.
    /// </summary>
    internal const int MaxMessage = 1000;

    internal const int MaxStack = 4000;

    internal const int MaxPath = 200;

    /// <summary>
    /// The entry count is kept apart from the per-entry character cap below, and only the newest 20
    /// breadcrumbs are kept.
    /// </summary>
    internal const int MaxBreadcrumbs = 20;

    internal const int MaxBreadcrumb = 80;

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "POS" or a null source is logged as "bilinmiyor".
    /// </summary>
    private static readonly HashSet<string> Sources = new(StringComparer.Ordinal)
    {
        "pos", "waiter", "kiosk", "menu-screen", "customer-display",
    };

    public static IEndpointRouteBuilder MapClientLogEndpoints(this IEndpointRouteBuilder app)
    {
        // Oturum istenmez; uç nokta hız sınırı politikasıyla korunur.
        app.MapPost(Path, Handle).AllowAnonymous().RequireRateLimiting(RateLimitPolicy);
        return app;
    }

    internal static IResult Handle(
        ClientLogRequest request, ClientLogThrottle throttle, TimeProvider time,
        ILoggerFactory loggers)
    {
        // This is the only 400 response; every other path returns 202 Accepted.
        if (request is null || string.IsNullOrWhiteSpace(request.Message))
            return Results.BadRequest();

        // A refused report is not logged at all, and the client still gets the same 202 as when it
        // succeeds.
        if (!throttle.TryAcquire(time.GetUtcNow(), out var carried))
            return Results.Accepted();

        var logger = loggers.CreateLogger("Drabeno.LocalCore.ClientLog");

        // A positive carried count is the number of reports the throttle refused earlier, and it
        // is logged once as a warning.
        if (carried > 0)
            logger.LogWarning("Ön yüz hata kaydı tavanı aşıldı; {Dropped} kayıt yazılmadı.", carried);

        // Gövdeden gelen değerler yalnız sabit şablonun değişken alanı olarak geçirilir.
        var source = request.Source is { } s && Sources.Contains(s) ? s : "bilinmiyor";
        var message = Clean(request.Message, MaxMessage, singleLine: true);
        var path = Clean(PathOnly(request.Path), MaxPath, singleLine: true);
        var stack = string.IsNullOrWhiteSpace(request.Stack) ? null : Clean(request.Stack, MaxStack, singleLine: false);
        // A null, zero or negative Count becomes 1, and 50000 becomes 10000.
        var repeat = Math.Clamp(request.Count ?? 1, 1, 10_000);
        var context = ContextSuffix(request);

        // Only "warning", in any letter case, logs as a warning; null, "info" or any other level
        // logs as an error.
        if (string.Equals(request.Level, "warning", StringComparison.OrdinalIgnoreCase))
            logger.LogWarning(
                "Ön yüz uyarısı [{Source}] {Message} | ekran={Path} | tekrar={Repeat}{Context}{Stack}",
                source, message, path, repeat, context, StackSuffix(stack));
        else
            logger.LogError(
                "Ön yüz hatası [{Source}] {Message} | ekran={Path} | tekrar={Repeat}{Context}{Stack}",
                source, message, path, repeat, context, StackSuffix(stack));

        return Results.Accepted();
    }

    /// Sürüm, istek kimliği ve son izleri şablonun bağlam bölümüne ekler; geçersiz alanlar atlanır.
    internal static string ContextSuffix(ClientLogRequest request)
    {
        var builder = new StringBuilder();

        var appVersion = Token(request.AppVersion);
        if (appVersion is not null) builder.Append(" | sürüm=").Append(appVersion);

        var requestId = Token(request.RequestId);
        if (requestId is not null) builder.Append(" | istekRid=").Append(requestId);

        if (request.Breadcrumbs is { Count: > 0 } crumbs)
        {
            // With 25 breadcrumbs where the last 3 are blank, TakeLast gives 20, the blanks drop
            // out, and 17 are joined.
            var recent = crumbs
                .TakeLast(MaxBreadcrumbs)
                .Select(c => string.IsNullOrWhiteSpace(c) ? null : Clean(c, MaxBreadcrumb, singleLine: true))
                .Where(c => !string.IsNullOrEmpty(c))
                .ToArray();

            var joined = string.Join(" › ", recent);
            if (joined.Length > 0) builder.Append(" | izler=").Append(joined);
        }

        return builder.ToString();
    }

    /// Biçimi beklenene uymayan değerler kısaltılmaz, sessizce atlanır.
    private static string? Token(string? value)
    {
        // An invalid value returns null and its field is left out, not shortened: "1.4.2+b7"
        // passes, while "1.4 beta" fails because of the space.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return null;

        foreach (var c in value)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_' or '/' or '+' or ':'))
                return null;

        return value;
    }

    /// <summary>
    /// The cleaned stack begins on a new line below the single-line template text.
    /// </summary>
    private static string StackSuffix(string? stack) =>
        stack is null ? "" : Environment.NewLine + stack;

    internal static string PathOnly(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "-";

        var cut = url.IndexOfAny(['?', '#']);
        var trimmed = cut >= 0 ? url[..cut] : url;

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute))
            trimmed = absolute.AbsolutePath;

        return trimmed.Length == 0 ? "/" : trimmed;
    }

    internal static string Clean(string value, int max, bool singleLine)
    {
        // Carriage returns, tabs and other control characters are dropped, and output stops once
        // max characters have been built.
        var sb = new StringBuilder(Math.Min(value.Length, max));

        foreach (var c in value)
        {
            if (sb.Length >= max) break;
            if (c == '\n')
            {
                // Yığın satırlarının hizası korunur; kısa mesajlarda satır sonu boşluğa çevrilir.
                if (singleLine) sb.Append(' '); else sb.Append('\n').Append("    ");
                continue;
            }
            if (char.IsControl(c)) continue;
            sb.Append(c);
        }

        // The ellipsis depends on the original length, not on how many characters survived the
        // filtering.
        if (value.Length > max) sb.Append('…');

        var result = sb.ToString().Trim();
        // In multi-line mode every line is indented four spaces: "at X\nat Y" becomes "    at X\n
        // at Y".
        return singleLine ? result : "    " + result;
    }
}
