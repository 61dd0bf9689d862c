namespace Drabeno.LocalCore.Loyalty;

/// <summary>Outcome of one command pull→apply→ack cycle.</summary>
public sealed record LoyaltyCommandCycleResult(
    int Pulled,
    int Acked,
    int Nacked,
    int EventsSent,
    int ReservationEventsSent = 0);
