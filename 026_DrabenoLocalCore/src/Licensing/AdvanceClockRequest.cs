/*
 * Immutable request record that carries a single integer, the number of Days.
 */
namespace Drabeno.LocalCore.Licensing;
public sealed record AdvanceClockRequest(int Days);
