/*
 * Exposes two device-side sync endpoints under /api/v1/sync: a GET that returns a count and
 * rolling hash over an outbox seq range, and a POST that requeues given seq ranges in the outbox.
 * Both handlers first await AuthenticateAsync, which returns null on success or a ready 401 result
 * that the handler returns unchanged. Authentication reads the secrets from ICloudSyncRuntime,
 * optionally cross-checks an installation header, checks the timestamp against a trusted clock,
 * and compares the request's signature with one computed by CloudRequestSignature from the secret,
 * method, path, timestamp, nonce and body hash. The POST body is read into memory once, so the
 * same bytes feed both the signature check and the JSON parse.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.CloudSync.Commands;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bulut Sync — cihaz tarafı uzlaştırma (<c>/reconcile</c>) ve yeniden gönderim (<c>/resend</c>) uçları.
/// <para>Uçlar fail-closed'dır: runtime'da cihaz sırrı yoksa (cihaz henüz aktive edilmemiş) her istek 401 ile reddedilir.</para>
/// <para>İmza doğrulama sırası: (1) runtime'daki güncel sır; (2) varsa rotasyon penceresindeki önceki sır; (3) ikisi de tutmazsa
/// 401 <c>INVALID_SIGNATURE</c>. Zaman damgası güvenilir saatle kıyaslanır; pencere dışındaysa 401 <c>STALE_REQUEST</c> döner.</para>
/// </summary>
public static class SyncDeviceEndpoints
{
    /// <summary>
    /// INVALID_SIGNATURE covers missing signature headers as well as a mismatch, and STALE_REQUEST
    /// covers an unparseable timestamp as well as one outside the window.
    /// </summary>
    public const string InvalidSignature = "INVALID_SIGNATURE";
    public const string StaleRequest = "STALE_REQUEST";
    public const string Unauthorized = "UNAUTHORIZED";
    public const string BranchNotFound = "BRANCH_NOT_FOUND";

    /// <summary>
    /// Registers both routes at startup and returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapSyncDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // AllowAnonymous lets these requests past the app's authorization policies, so access
        // control for these routes rests on the inline check in AuthenticateAsync.
        var group = app.MapGroup("/api/v1/sync").AllowAnonymous();

        group.MapGet("/reconcile", async (
            HttpContext http,
            SyncReconcileRepository repo,
            ICloudSyncRuntime runtime,
            IInstallationIdentityService identity,
            TimeProvider clock,
            IMonotonicClock monotonic,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var log = loggerFactory.CreateLogger("Drabeno.LocalCore.CloudSync.SyncDeviceEndpoints");

            // A GET carries no body, so an empty array is passed and the signature is checked
            // against the empty-body hash.
            var auth = await AuthenticateAsync(http, runtime, identity, clock, monotonic,
                body: Array.Empty<byte>(), log, ct);
            if (auth is not null) return auth;

            var fromSeqText = http.Request.Query["from_seq"].ToString();
            var toSeqText = http.Request.Query["to_seq"].ToString();
            // A missing or non-numeric from_seq becomes 0 (for example ?from_seq=abc reads as 0),
            // and a bad to_seq counts as absent and falls back to the current top seq.
            var fromSeq = ParseSeq(fromSeqText) ?? 0;
            var explicitTo = ParseSeq(toSeqText);
            long toSeq;
            if (explicitTo.HasValue)
            {
                toSeq = explicitTo.Value;
            }
            else
            {
                // to_seq verilmezse o anki tepe — "şu ana kadar teslim edilenlerin" sağlama toplamı.
                toSeq = await repo.MaxSeqAsync(ct);
            }
            // Only the lower bound is clamped, after toSeq is fixed, so from_seq=10 with a top seq
            // of 7 reaches ComputeAsync as an inverted range and comes back with zero counts and
            // the seed hash.
            if (fromSeq < 0) fromSeq = 0;

            var result = await repo.ComputeAsync(fromSeq, toSeq, ct);

            // Şube sahipliği: tüketici `branch_id` gönderebilir; BU kurulum her zaman kendi
            // şubesine hizmet eder, istenen farklıysa yerel şubenin cevabı dönülmez.
            var requestedBranch = http.Request.Query["branch_id"].ToString();
            // result.BranchId is either the range's single branch or the default branch, so a
            // request naming another branch (compared case-insensitively) gets a 404 instead of
            // this installation's numbers; a blank branch_id skips the check.
            if (!string.IsNullOrWhiteSpace(requestedBranch)
                && !string.Equals(requestedBranch, result.BranchId, StringComparison.OrdinalIgnoreCase))
            {
                log.LogWarning(
                    "Sync reconcile: istenen şube {Requested} yereldeki {Local} ile eşleşmiyor → 404.",
                    requestedBranch, result.BranchId);
                return Results.NotFound(new
                {
                    error = BranchNotFound,
                    message = "Bu kurulum istenen şubeye hizmet etmiyor.",
                });
            }

            // Each value is sent under both snake_case and camelCase names so consumers of either
            // style read the same payload; count is a single word and appears once.
            return Results.Ok(new
            {
                branch_id = result.BranchId,
                from_seq = result.FromSeq,
                to_seq = result.ToSeq,
                count = result.Count,
                rolling_hash = result.RollingHash,
                // camelCase aynaları — aynı değerler iki adlandırmayla da okunabilir.
                branchId = result.BranchId,
                fromSeq = result.FromSeq,
                toSeq = result.ToSeq,
                rollingHash = result.RollingHash,
                // Outbox boyu iki bant olarak: gönderilmeyi bekleyen ve dead-letter.
                pending_count = result.PendingCount,
                dead_count = result.DeadCount,
                pendingCount = result.PendingCount,
                deadCount = result.DeadCount,
            });
        });

        group.MapPost("/resend", async (
            HttpContext http,
            OutboxSyncRepository outbox,
            SyncReconcileRepository reconcile,
            ICloudSyncRuntime runtime,
            IInstallationIdentityService identity,
            TimeProvider clock,
            IMonotonicClock monotonic,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var log = loggerFactory.CreateLogger("Drabeno.LocalCore.CloudSync.SyncDeviceEndpoints");

            // The body is read before authentication because the signature covers the body's hash,
            // and the same bytes are then parsed.
            var body = await ReadBodyAsync(http, ct);
            var auth = await AuthenticateAsync(http, runtime, identity, clock, monotonic, body, log, ct);
            if (auth is not null) return auth;

            IReadOnlyList<SeqRange> ranges;
            IReadOnlyList<string>? eventTypes;
            // Only a JsonException becomes a 400 INVALID_PAYLOAD carrying the parser message;
            // authentication has already passed at this point.
            try { (ranges, eventTypes) = ParseResendBody(body); }
            catch (JsonException ex)
            {
                return Results.BadRequest(new
                {
                    error = "INVALID_PAYLOAD",
                    message = $"Gövde çözümlenemedi: {ex.Message}",
                });
            }
            // This catches an empty body, a missing missingRanges array, and arrays in which every
            // entry lacked fromSeq or toSeq.
            if (ranges.Count == 0)
            {
                return Results.BadRequest(new
                {
                    error = "INVALID_PAYLOAD",
                    message = "missingRanges boş; en az bir {fromSeq, toSeq} aralığı gerekir.",
                });
            }

            // Sadece yeniden kuyruklama — cursor'a dokunulmaz.
            var result = await outbox.RequeueRangeAsync(ranges, eventTypes, ct);
            // Resolves the default branch for the response only; unlike /reconcile, no branch_id
            // is checked here.
            var branch = await reconcile.ResolveBranchAsync(ct);

            log.LogInformation(
                "Sync resend: {Ranges} aralık için {Requeued} olay yeniden kuyruklandı (zaten kuyrukta {Queued}, atlanan dead {Dead}). Cursor GERİ ALINMAZ.",
                ranges.Count, result.Requeued, result.AlreadyQueued, result.SkippedDead);

            // The echoed missingRanges are the parsed ranges after clamping, not the raw input, so
            // a fromSeq of -5 is echoed as 0.
            return Results.Ok(new
            {
                branch_id = branch,
                branchId = branch,
                // Kabul edilen aralıkların kendisi (camelCase + snake_case).
                missingRanges = ranges.Select(r => new { fromSeq = r.FromSeq, toSeq = r.ToSeq, from_seq = r.FromSeq, to_seq = r.ToSeq }),
                matched = result.Matched,
                requeued = result.Requeued,
                already_queued = result.AlreadyQueued,
                skipped_dead = result.SkippedDead,
            });
        });

        return app;
    }

    /// <summary>
    /// With invariant culture and NumberStyles.Integer, surrounding whitespace and a sign are
    /// accepted but separators and decimals are not; empty text gives null.
    /// </summary>
    private static long? ParseSeq(string text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static async Task<byte[]> ReadBodyAsync(HttpContext http, CancellationToken ct)
    {
        // Gövde imza doğrulamasından önce okunur — imza gövdenin SHA'sını kapsar.
        using var ms = new MemoryStream();
        await http.Request.Body.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    /// <summary>Tüketici gövdesi ({"<c>missingRanges</c>":[{"<c>fromSeq</c>","<c>toSeq</c>"}],
    /// "<c>eventTypes</c>"?:[...]}); alanı eksik aralıklar sessizce atlanır, negatif alt sınır 0'a çekilir —
    /// hiç aralık kalmazsa istek 400 ile reddedilir.</summary>
    internal static (IReadOnlyList<SeqRange> Ranges, IReadOnlyList<string>? EventTypes) ParseResendBody(byte[] body)
    {
        // An empty body yields no ranges, which the caller turns into a 400; JsonDocument.Parse
        // would otherwise throw on zero bytes.
        if (body.Length == 0) return (Array.Empty<SeqRange>(), null);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var ranges = new List<SeqRange>();
        foreach (var item in CommandPayload.Objects(root, "missingRanges"))
        {
            var from = CommandPayload.Long(item, "fromSeq");
            var to = CommandPayload.Long(item, "toSeq");
            if (from is null || to is null) continue;
            // Only the lower bound is clamped to 0 and toSeq is kept as sent, so
            // {fromSeq:-3,toSeq:4} becomes 0..4, and a range whose toSeq is below fromSeq is still
            // kept.
            ranges.Add(new SeqRange(Math.Max(0L, from.Value), to.Value));
        }
        var types = CommandPayload.StrList(root, "eventTypes", null);
        // An empty eventTypes list is passed on as null rather than as an empty list.
        return (ranges, types.Count > 0 ? types : null);
    }

    // ---- Fail-closed imza doğrulaması ----

    private static async Task<IResult?> AuthenticateAsync(
        HttpContext http,
        ICloudSyncRuntime runtime,
        IInstallationIdentityService identity,
        TimeProvider clock,
        IMonotonicClock monotonic,
        byte[] body,
        ILogger log,
        CancellationToken ct)
    {
        // One snapshot of the runtime state is taken, so the current and previous secrets used
        // below come from the same read.
        var effective = runtime.Current();
        // Runtime'da sır YOK ise cihaz aktive edilmemiştir — hiçbir imza kabul edilemez.
        if (string.IsNullOrWhiteSpace(effective.DeviceSecret))
        {
            log.LogWarning("Sync {Path}: cihaz sırrı yok (aktivasyon bekliyor) → 401. Bu uçlar fail-closed'dır.",
                http.Request.Path);
            return Results.Json(new
            {
                error = Unauthorized,
                message = "Cihaz sırrı tanımlı değil.",
            }, statusCode: 401);
        }

        // Kurulum kimliği başlığı varsa ama yerel kimlikle eşleşmiyorsa hızla reddet —
        // imza yetkinliğinin kendisi anahtar sırrında; bu yalnızca yanlış uca yapılan
        // uyumsuz isteklerin yerelde 401 ile sonuçlanmasını sağlayan bir tutarlılık kontrolü.
        var installationHeader = http.Request.Headers["X-Drabeno-Installation"].ToString();
        if (!string.IsNullOrWhiteSpace(installationHeader))
        {
            // If the local identity cannot be read, null comes back and the header check is
            // skipped, so the request goes on to the signature check; a mismatch rejects only when
            // the identity was read.
            var install = await TryIdentityAsync(identity, log, ct);
            if (install is not null && !string.Equals(install.InstallationId, installationHeader,
                    StringComparison.OrdinalIgnoreCase))
            {
                log.LogWarning(
                    "Sync {Path}: kurulum kimliği eşleşmedi → 401.",
                    http.Request.Path);
                return Results.Json(new
                {
                    error = Unauthorized,
                    message = "Kurulum kimliği eşleşmiyor.",
                }, statusCode: 401);
            }
        }

        var ts = http.Request.Headers["X-Drabeno-Timestamp"].ToString();
        var nonce = http.Request.Headers["X-Drabeno-Nonce"].ToString();
        var sig = http.Request.Headers["X-Drabeno-Signature"].ToString();
        // All three headers must be non-blank, and a missing one gives INVALID_SIGNATURE rather
        // than a stale or unauthorized code.
        if (string.IsNullOrWhiteSpace(ts) || string.IsNullOrWhiteSpace(nonce) || string.IsNullOrWhiteSpace(sig))
        {
            return Results.Json(new
            {
                error = InvalidSignature,
                message = "İmza başlıkları eksik.",
            }, statusCode: 401);
        }

        // Bölge bilgisi olmayan zaman damgası UTC kabul edilir.
        if (!DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var tsUtc))
        {
            return Results.Json(new
            {
                error = StaleRequest,
                message = "Zaman damgası çözümlenemedi.",
            }, statusCode: 401);
        }

        // Kıyas istemci saatiyle değil, güvenilir (monotonik çapalı) saatle yapılır.
        var nowUtc = CloudSyncClock.TrustedNow(clock, monotonic);
        // Duration makes the skew absolute, so timestamps too far in the future are rejected the
        // same way as ones too far in the past.
        var skew = (nowUtc - tsUtc.ToUniversalTime()).Duration();
        if (skew > CloudRequestSignature.Window)
        {
            return Results.Json(new
            {
                error = StaleRequest,
                message = "İstek zaman penceresi dışında (±5 dk).",
            }, statusCode: 401);
        }

        // Zero-length bodies use the shared empty-body hash constant, and any other body is hashed
        // from its raw bytes with Sha256Hex.
        var bodyHash = body.Length == 0
            ? CloudRequestSignature.EmptyBodyHash
            : CloudRequestSignature.Sha256Hex(body);
        var method = http.Request.Method;
        // Request.Path excludes the query string, so the signed string contains only the route
        // path, not parameters such as from_seq.
        var path = http.Request.Path.Value ?? string.Empty;

        // The current secret is tried first and the previous one only when that fails; acceptance
        // by the previous secret is logged with its fingerprint.
        if (Matches(effective.DeviceSecret, method, path, ts, nonce, bodyHash, sig))
        {
            return null;
        }

        // Rotasyon penceresindeki önceki sırla doğrula.
        if (!string.IsNullOrWhiteSpace(effective.PreviousDeviceSecret)
            && Matches(effective.PreviousDeviceSecret, method, path, ts, nonce, bodyHash, sig))
        {
            log.LogInformation(
                "Sync {Path}: istek ROTASYON PENCERESİNDEKİ önceki sırla doğrulandı (parmak izi {Fp}).",
                path, CloudRequestSignature.Fingerprint(effective.PreviousDeviceSecret));
            return null;
        }

        // The warning logs only the current secret's fingerprint, not the secret itself.
        log.LogWarning(
            "Sync {Path}: imza doğrulanamadı → 401 (sır parmak izi {Fp}).",
            path, CloudRequestSignature.Fingerprint(effective.DeviceSecret));
        return Results.Json(new
        {
            error = InvalidSignature,
            message = "İmza doğrulanamadı.",
        }, statusCode: 401);
    }

    private static bool Matches(string secret, string method, string path, string timestamp, string nonce,
        string bodyHash, string provided)
    {
        // Recomputes the expected signature for this secret, and the provided value is then
        // compared through CryptographicEquals.
        var expected = CloudRequestSignature.Compute(secret, method, path, timestamp, nonce, bodyHash);
        return CryptographicEquals(expected, provided);
    }

    private static bool CryptographicEquals(string a, string b)
    {
        // Unequal lengths return early, and equal-length strings are compared in fixed time after
        // lowercasing only the provided value, so an uppercase hex signature matches a lowercase
        // expected one.
        if (a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b.ToLowerInvariant()));
    }

    private static async Task<InstallationRecord?> TryIdentityAsync(
        IInstallationIdentityService identity, ILogger log, CancellationToken ct)
    {
        try
        {
            return await identity.EnsureInstallationAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogDebug(ex, "Sync uçları: kurulum kimliği okunamadı; kurulum başlığı doğrulaması atlandı.");
            return null;
        }
    }
}
