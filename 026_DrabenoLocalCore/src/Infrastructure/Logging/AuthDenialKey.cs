/*
 * Value-equal records keying an auth denial, with IP, user and terminal defaulting to "-", plus a
 * suppressed count over a span.
 */
namespace Drabeno.LocalCore.Infrastructure.Logging;

public sealed record AuthDenialKey(string Client, string Method, string Route, int Status,
    string Ip = "-", string User = "-", string Terminal = "-");

public sealed record AuthDenialSummary(AuthDenialKey Key, long Suppressed, TimeSpan Span);
