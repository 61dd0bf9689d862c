/*
 * Reads seven per-minute request limits from configuration and clamps each into a fixed range. It
 * then registers each limit as a named fixed-window rate-limiting policy. Each policy splits
 * callers into buckets by a key: the remote IP address for pairing, cashier switching and caller
 * ID, or a key from WaiterSurface or RestaurantQrSecurity for refresh and QR traffic. The limits
 * are read once at startup and captured by the policy lambdas, so later configuration changes do
 * not affect them.
 */
using Drabeno.LocalCore.Restaurant;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;

var builder = WebApplication.CreateBuilder(args);

// ----------------------------------------------------------------------------
// Rate limiting
// ----------------------------------------------------------------------------
var clientPairPermitLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:ClientAuth:RateLimitPermitLimit") ?? 60,
    10,
    1_000);
// A missing key or null value falls back to the default before clamping, so no setting yields zero
// permits. For example, a configured 2 becomes 5, 900 becomes 500, and an absent key gives 30.
var refreshPermitLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:ClientAuth:RateLimitRefreshPermitLimit") ?? 30,
    5,
    500);
var cashierSwitchPermitLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:RateLimits:CashierSwitchPermitLimit") ?? 12,
    3,
    100);
var qrReadLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:RateLimits:QrReadPermitLimit") ?? 120,
    30,
    5_000);
var qrWriteLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:RateLimits:QrWritePermitLimit") ?? 20,
    5,
    500);
var qrVersionLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:RateLimits:QrConflictPermitLimit") ?? 10,
    3,
    200);
// A configured 20 is raised to the floor of 60, and an absent key gives 600.
var callerIdPermitLimit = Math.Clamp(
    builder.Configuration.GetValue<int?>("Security:RateLimits:CallerIdPermitLimit") ?? 600,
    60,
    10_000);

// Every policy uses a one-minute window with QueueLimit 0, so a request over the limit is rejected
// at once rather than held until the window resets.
builder.Services.AddRateLimiter(options =>
{
    // With no remote IP, requests fall back to the shared key "unknown", so all such callers draw
    // from one bucket of clientPairPermitLimit permits.
    options.AddPolicy("clientPair", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = clientPairPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("clientRefresh", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = refreshPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    // A missing IP maps to the single key "local".
    options.AddPolicy("cashierSwitch", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "local",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = cashierSwitchPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    // qrRead, qrWrite and qrVersion use the same partition key but are separate policies, so each
    // keeps its own per-key count and limit.
    options.AddPolicy("qrRead", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            RestaurantQrSecurity.ResolveRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrReadLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("qrWrite", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            RestaurantQrSecurity.ResolveRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrWriteLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("qrVersion", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            RestaurantQrSecurity.ResolveRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrVersionLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("callerId", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "local",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = callerIdPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));
});
