/*
 * Immutable payment display row whose unfiscalized amount is nullable and may be absent.
 */
namespace Drabeno.Reporting.Export;

public sealed record PaymentDisplayRow(
    string ChannelName,
    string Name,
    long AmountMinor,
    long TransactionCount,
    long? UnfiscalizedMinor,
    bool IsSub);
