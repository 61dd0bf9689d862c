/*
 * Two immutable records: a payment line with method, label and a long amount, which can nest a
 * list of per-method lines that defaults to null when omitted.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Patron;

public sealed record PatronPaymentLine(
    string Method,
    string Label,
    long AmountMinor,
    IReadOnlyList<PatronPaymentMethodLine>? Methods = null);

public sealed record PatronPaymentMethodLine(string Kod, string Label, long AmountMinor);
