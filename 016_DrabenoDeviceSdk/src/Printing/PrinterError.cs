/*
 * Describes a printer failure with user-facing text, technical detail and a retry flag.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record PrinterError(
    PrinterErrorKind Kind,
    string Code,
    string UserMessage,
    string TechnicalDetail,
    bool IsRetryable);
