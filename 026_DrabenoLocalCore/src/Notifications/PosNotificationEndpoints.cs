/*
 * Maps the POS notification routes under /pos/notifications: a list of current notifications, a
 * history list, and seen, acknowledge and dismiss actions that write through
 * IPosNotificationRepository. A group filter runs before every handler and short-circuits when the
 * request carries a terminal binding. Both read routes compare start times against EffectiveNow,
 * which never goes below the monotonic clock's floor, while the write routes stamp the plain clock
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Notifications
{
    // 後端通知端點：POS **純拉取**消費伺服器**已算好**的通知。
    // pos/notifications 只掛 RequireAuthorization（任何持 pos 權杖的角色租賃中可拉，
    // 不綁 operator；綁 operator 會讓 drabeno-print 被擋成公告全機收不到），不掛
    // RequireUnpaidCheckout。電檯模式整組收掉：
    // GET 回 [] 不連線、POST seen/ack/dismiss 回 204 不做事。
    public static class PosNotificationEndpoints
    {
        public static IEndpointRouteBuilder MapPosNotificationEndpoints(this IEndpointRouteBuilder app)
        {
            // Every route below inherits this authorization requirement and the filter added next.
            var group = app.MapGroup("/pos/notifications").RequireAuthorization();

            // 電檯模式整組收掉：沒有終端綁定才放行，有綁定時 GET 回 []、其餘回 204。
            group.AddEndpointFilter(async (context, next) =>
            {
                if (TerminalIdentity.GetBinding(context.HttpContext) is null)
                {
                    // Only this branch reaches the handler; in the other branch the repository is
                    // never called.
                    object? result = await next(context);
                    return result;
                }
                return HttpMethods.IsGet(context.HttpContext.Request.Method)
                    ? Results.Ok(Array.Empty<object>())
                    : Results.NoContent();
            });

            // 拉取非解除通知：過 starts_at／expires_at 的行本機照樣保留，拉取時視而
            // 不見。
            // 時鐘地板：本機時計落在租賃事實之前時，「尚未到期」以地板為準（後端審查）。
            group.MapGet("", async (
                IPosNotificationRepository repo,
                IMonotonicClock monotonic,
                TimeProvider clock,
                CancellationToken ct) =>
            {
                DateTimeOffset now = EffectiveNow(clock, monotonic);
                IReadOnlyList<PosNotification> rows = await repo.GetNonDismissedAsync(ct);
                // Start is inclusive and expiry exclusive: with now at 10:00, a row starting at
                // 10:00 is shown and one expiring at 10:00 is not.
                var result = rows
                    .Where(n => n.StartsAtUtc is null || n.StartsAtUtc <= now)
                    .Where(n => n.ExpiresAtUtc is null || n.ExpiresAtUtc > now)
                    .ToList();
                return Results.Ok(result);
            });

            group.MapGet("/history", async (
                int? days, int? limit,
                IPosNotificationRepository repo,
                IMonotonicClock monotonic,
                TimeProvider clock,
                CancellationToken ct) =>
            {
                DateTimeOffset now = EffectiveNow(clock, monotonic);
                // Missing values default to 30 days and 100 rows; days=0 becomes 1 and days=1000
                // becomes 365, limit=0 becomes 1 and limit=900 becomes 500.
                int window = Math.Clamp(days ?? 30, 1, 365);
                int take = Math.Clamp(limit ?? 100, 1, 500);
                // The cutoff is now minus the window, e.g. 30 days before the effective now.
                IReadOnlyList<PosNotification> rows = await repo.GetHistoryAsync(
                    now.AddDays(-window), take, ct);
                // 尚未開始的行不列。
                var result = rows
                    .Where(n => n.StartsAtUtc is null || n.StartsAtUtc <= now)
                    .ToList();
                // Unlike the main list, expiry is not checked, so expired rows in the window are
                // still returned.
                return Results.Ok(result);
            });

            group.MapPost("/{id}/seen", async (
                string id, IPosNotificationRepository repo, TimeProvider clock,
                CancellationToken ct) =>
            {
                // Uses the plain clock, not EffectiveNow, for the stored time.
                await repo.MarkSeenAsync(id, clock.GetUtcNow(), ct);
                return Results.NoContent();
            });

            // 確認 = 記下確認 + 解除。
            group.MapPost("/{id}/acknowledge", async (
                string id, IPosNotificationRepository repo, TimeProvider clock,
                CancellationToken ct) =>
            {
                // The acknowledgement time is recorded before the row is dismissed.
                await repo.MarkAckAsync(id, clock.GetUtcNow(), ct);
                await repo.MarkDismissedAsync(id, ct);
                return Results.NoContent();
            });

            // 關閉 = 標記已看 + 解除。
            group.MapPost("/{id}/dismiss", async (
                string id, IPosNotificationRepository repo, TimeProvider clock,
                CancellationToken ct) =>
            {
                await repo.MarkSeenAsync(id, clock.GetUtcNow(), ct);
                await repo.MarkDismissedAsync(id, ct);
                return Results.NoContent();
            });

            return app;
        }

        /// <summary>
        /// 拉取／歷史用的「現在」（後端審查）：提供端時計 vs 已落盤的租賃事實時間，
        /// 落在租賃前面就取地板。
        /// </summary>
        private static DateTimeOffset EffectiveNow(TimeProvider clock, IMonotonicClock monotonic)
        {
            // Takes the later time: with the clock at 09:00 and the floor at 10:00, 10:00 is used,
            // so a row expiring at 09:30 stays hidden.
            DateTimeOffset now = clock.GetUtcNow();
            DateTimeOffset floor = monotonic.MonotonicFloorUtc;
            return now > floor ? now : floor;
        }
    }
}
