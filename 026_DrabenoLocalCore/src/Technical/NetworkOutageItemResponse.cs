/*
 * Immutable record describing one network outage: its time span, duration, cause and interruption
 * flag.
 */
namespace Drabeno.LocalCore.Technical
{
    public sealed record NetworkOutageItemResponse(
        DateTimeOffset StartedAtUtc,
        DateTimeOffset EndedAtUtc,
        long DurationSeconds,
        string Cause,
        bool Interrupted);
}
