/*
 * Immutable payment record: mediator code and amount are required; given amount, reference text
 * and related payment id default to null.
 */
namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoPaymentInformation(
    int Mediator,
    decimal Amount,
    decimal? GivenAmount = null,
    string? ExternalReferenceText = null,
    long? RelatedPaymentId = null);
