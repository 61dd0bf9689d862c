/*
 * Lets an authorized user view log-upload status and turn log uploading on or off locally. GET and
 * PUT share one route; PUT writes the local flag, the change time and the user into the state
 * store, logs the change, then returns the same status that GET builds. The status combines a
 * state-store snapshot with the holder's current directive snapshot.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Diagnostics.LogUpload;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// The body carries only the desired local on/off value.
/// </summary>
public sealed record LogUploadSettingsRequest(bool Enabled);

/// <summary>
/// Çalışma /technical fonksiyonu: log aktarım durumunu görüntüle ve
/// log aktarımını yerelde aç/kapat. Yerel anahtar durum deposuna yazılır;
/// değişikliği yapan kullanıcı ve zaman kaydedilir. Durum yanıtı yerel anahtarı,
/// merkez direktifini ve motorun son geçiş bilgilerini birlikte gösterir.
/// </summary>
public static class LogUploadEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapLogUploadEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/technical/log-upload", Get)
            .RequireAuthorization("system.diagnostics.view");

        app.MapPut("/technical/log-upload", Put)
            .RequireAuthorization("system.diagnostics.view");

        return app;
    }

    private static IResult Get(LogUploadStateStore state, LogUploadDirectiveHolder directive)
        => TypedResults.Ok(Build(state, directive));

    private static IResult Put(
        LogUploadSettingsRequest request,
        LogUploadStateStore state,
        LogUploadDirectiveHolder directive,
        ClaimsPrincipal user,
        TimeProvider time,
        ILoggerFactory loggers)
    {
        // Uses the identity name first, then the name-identifier claim; either may be absent, so
        // by can be null and is logged as "-".
        string? by = user.Identity?.Name
                     ?? user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

        // The flag, time and user are set inside one Update callback, so they are changed
        // together.
        state.Update(s =>
        {
            s.LocalEnabled = request.Enabled;
            s.LocalChangedAtUtc = time.GetUtcNow();
            s.LocalChangedBy = by;
        });

        loggers.CreateLogger("Drabeno.LocalCore.Technical.LogUpload")
            .LogInformation("Log aktarımı yerelde {State} (kullanıcı={User}).",
                request.Enabled ? "AÇILDI" : "KAPATILDI", by ?? "-");

        return TypedResults.Ok(Build(state, directive));
    }

    private static LogUploadStatusResponse Build(LogUploadStateStore state, LogUploadDirectiveHolder directive)
    {
        // Reads the state once through Snapshot, so every local field below comes from that same
        // snapshot.
        LogUploadState s = state.Snapshot();
        // Direktif bilgileri tek bir anlık görüntüden okunur; holder'dan tekrar okunmaz.
        LogUploadDirectiveHolder.Snapshot? directiveSnapshot = directive.Current;
        return new LogUploadStatusResponse(
            s.LocalEnabled,
            s.LocalChangedAtUtc,
            s.LocalChangedBy,
            ServerEnabled: directiveSnapshot?.Directive?.Enabled ?? false,
            directiveSnapshot?.ReceivedAtUtc,
            directiveSnapshot?.Directive?.UploadIntervalSeconds,
            directiveSnapshot?.Directive?.BackfillDays,
            s.LastPassAtUtc,
            s.LastSuccessAtUtc,
            s.LastOutcome,
            s.Files.Count,
            s.Files.Values.Count(f => f.Done));
    }
}
