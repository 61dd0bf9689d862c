/*
 * Traces restaurant check mutations. For each POST, PUT, PATCH or DELETE under
 * /restaurant/checks/, the middleware times the rest of the pipeline and, in a finally block,
 * records the operation in CheckActivityTracker under the route's id. After a successful close
 * operation it reads the check through CheckSnapshotReader. A properly closed check is logged and
 * its trail removed. A check left open, or any request ending in 500 or an exception, is dumped
 * with its lines and trail. While DatabaseOutageQuiet is active, the dump skips the database read.
 */
using System.Diagnostics;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Adisyon uçlarında yapılan her mutasyonu adisyon kimliği ve operasyon adıyla iz defterine işler.
/// <para>
/// Başarılı bir kapanış (ödeme, boş kapama, iptal) adisyonun izini siler. Kapanış beklenen bir
/// işlemden sonra adisyon kapanmamışsa ya da istek 500 ile bittiyse adisyonun o anki durumu,
/// satırları ve eldeki iz loglanır.
/// </para>
/// </summary>
public sealed class CheckActivityMiddleware
{
    private const string Prefix = "/restaurant/checks/";

    /// <summary>Bu işlemlerden sonra adisyonun kapalı olması beklenir.</summary>
    private static readonly HashSet<string> CloseOps = new(StringComparer.Ordinal)
    {
        "close", "settle-declared", "close-empty", "cancel"
    };

    private readonly RequestDelegate _next;

    public CheckActivityMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, CheckActivityTracker tracker,
        CheckSnapshotReader reader, ILogger<CheckActivityMiddleware> log, DatabaseOutageQuiet outageQuiet)
    {
        // Mutasyon dışı adisyon yolları ile adisyonla ilgisi olmayan her şey bu defteri geçmez.
        var endpoint = context.Request.Path.Value;
        if (endpoint is null
            || !endpoint.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            || !IsMutation(context.Request.Method))
        {
            await _next(context);
            return;
        }

        // Timing starts here, so the elapsed time covers only the downstream pipeline.
        var started = Stopwatch.GetTimestamp();
        Exception? failure = null;
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            // The exception is kept so that AfterAsync treats the request as a 500, and it is
            // still rethrown to the outer pipeline.
            failure = ex;
            throw;
        }
        finally
        {
            // This runs on success and failure alike. AfterAsync catches its own errors, so it can
            // neither replace the original exception nor fail a finished request.
            await AfterAsync(context, tracker, reader, outageQuiet, log, failure, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    private static async Task AfterAsync(HttpContext context, CheckActivityTracker tracker,
        CheckSnapshotReader reader, DatabaseOutageQuiet outageQuiet, ILogger log, Exception? failure, double elapsedMs)
    {
        try
        {
            // Requests without a non-empty string "id" route value are not recorded at all.
            if (context.GetRouteValue("id") is not string checkId || checkId.Length == 0)
            {
                return;
            }

            // A thrown exception counts as 500 because the response status may still read 200 at
            // this point.
            var status = failure is null ? context.Response.StatusCode : StatusCodes.Status500InternalServerError;
            var op = OperationName(context);

            var sessionId = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

            var logClient = context.Items["Drabeno.Log.Client"] as string;
            tracker.Record(checkId, new CheckOp(DateTimeOffset.UtcNow, context.Request.Method, op, status,
                elapsedMs, context.TraceIdentifier, logClient, sessionId));

            // The name is matched ordinally against CloseOps, so case must match exactly, and
            // nested names such as "lines/5" never count as closes.
            var closes = CloseOps.Contains(op);

            // 500: bu adisyonun bugüne kadarki her mutasyonu eldeki izle birlikte yazılır.
            if (status >= StatusCodes.Status500InternalServerError)
            {
                await DumpAsync(tracker, reader, outageQuiet, log, checkId,
                    $"{context.Request.Method} {op} → {status}", context.RequestAborted);
                return;
            }

            // Non-closing operations and rejected (4xx) closes only add to the trail, which stays
            // in the tracker.
            if (!closes || status >= StatusCodes.Status400BadRequest)
            {
                return;
            }

            // Lines are skipped because only the header is needed to judge the close. A null
            // snapshot means the check was not found, and nothing more is logged.
            var snapshot = await reader.ReadAsync(checkId, includeLines: false, context.RequestAborted);
            if (snapshot is null)
            {
                return;
            }

            var problem = snapshot.CloseProblem(op);
            if (problem is null)
            {
                // The trail is read for the summary before Remove, so the closed log still
                // includes it.
                log.LogInformation("LC_CHECK_CLOSED: {Summary}", snapshot.Summary(tracker.Get(checkId)));
                tracker.Remove(checkId);
                return;
            }

            // Adisyon kapanıştan sonra bilerek yeniden açıldıysa döküm yerine uyarı yazılır.
            if (snapshot.Header.Lifecycle == "Open"
                && context.Items.TryGetValue("drabeno.check.closeOutcome", out var outcomeValue)
                && outcomeValue is CheckCloseOutcome outcome
                && outcome.Reopened)
            {
                var h = snapshot.Header;
                log.LogWarning("LC_CHECK_REOPENED: yol={Path} adisyon={CheckId} no={CheckNo} neden={Reason} mali={FiscalStatus} masa={Table} toplam={Total} rid={Rid}",
                    context.Request.Path.Value, checkId, h.CheckNo, outcome.Reason, outcome.FiscalStatus, h.TableName ?? "-", CheckSnapshot.Money(h.GrandTotal), context.TraceIdentifier);
                return;
            }

            await DumpAsync(tracker, reader, outageQuiet, log, checkId,
                $"{context.Request.Method} {op} → {status}: {problem}", context.RequestAborted);
        }
        catch (Exception ex)
        {
            // Logged at Debug only, so tracing failures never surface as request errors.
            log.LogDebug(ex, "Adisyon izi yazılamadı.");
        }
    }

    /// <summary>DB okunabiliyorsa kapanmayan adisyonun kendisi; yoksa eldeki izin özeti.</summary>
    private static async Task DumpAsync(CheckActivityTracker tracker, CheckSnapshotReader reader,
        DatabaseOutageQuiet outageQuiet, ILogger log, string checkId, string reason, CancellationToken ct)
    {
        var trail = tracker.Get(checkId);
        CheckSnapshot? snapshot = null;
        string? readError = null;

        if (outageQuiet.Active)
        {
            // Ana kasa DB'si erişilemez durumda; adisyon okunmaya çalışılmaz.
            readError = "ana kasa bağlantısı kopuk";
        }
        else
        {
            try
            {
                // Uses CancellationToken.None instead of the request token, so the read still runs
                // after the client has disconnected.
                snapshot = await reader.ReadAsync(checkId, includeLines: true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the error line. With neither a snapshot
                // nor an error, the line says the check was not found.
                readError = ex.GetType().Name;
            }
        }

        log.LogError("LC_CHECK_ERROR: {Reason} — {Summary}", reason, snapshot?.Summary(trail) ?? $"adisyon={checkId} (DB okunamadı: {readError ?? "bulunamadı"})");

        if (snapshot is not null)
        {
            // At most 100 lines are logged. With 130 lines, the remaining 30 are reported as a
            // count.
            foreach (var line in snapshot.Lines.Take(100))
            {
                log.LogInformation("LC_CHECK_LINE: adisyon={CheckId} {Line}", checkId, line.Format());
            }
            if (snapshot.Lines.Count > 100)
            {
                log.LogInformation("LC_CHECK_LINE: adisyon={CheckId} … {More} satır daha yazılmadı", checkId, snapshot.Lines.Count - 100);
            }
        }

        // The trail is not removed after a dump, so later operations on the same check keep adding
        // to it.
        foreach (var op in trail?.Ops ?? [])
        {
            log.LogInformation("LC_CHECK_OP: adisyon={CheckId} {Op}", checkId, op.Format());
        }
    }

    private static bool IsMutation(string method) =>
        HttpMethods.IsPost(method) || HttpMethods.IsPatch(method) || HttpMethods.IsPut(method) || HttpMethods.IsDelete(method);

    internal static string OperationName(HttpContext context)
    {
        // Adisyon kimliğinden sonraki yol operasyon adıdır: /restaurant/checks/{id}/close → close.
        var path = context.Request.Path.Value ?? string.Empty;
        if (path.Length > Prefix.Length)
        {
            var rest = path[Prefix.Length..];
            var slash = rest.IndexOf('/');
            // A path with only the id, such as /restaurant/checks/abc, has no slash after the id
            // and gets the placeholder. Everything after the first slash is returned whole, so
            // abc/lines/5 gives "lines/5".
            return slash < 0 ? "(adisyon)" : rest[(slash + 1)..];
        }
        return "(adisyon)";
    }
}
