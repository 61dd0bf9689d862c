/*
 * Carries a send's outcome along with the sidecar message id or error code.
 */
namespace Drabeno.LocalCore.WhatsApp;

public sealed record WhatsAppSendResult(
    WhatsAppSendOutcome Outcome,
    string? WaMessageId,
    string? ErrorCode
);
