/*
 * Turns error code strings from the token service into the SDK's FiscalCondition categories, so
 * callers can branch on a category instead of on each code. Matching is exact and case-sensitive.
 * A null code or any code not listed falls through to Unknown.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>0.25 Errors: A-FSC-TOKEN-*.</summary>
public static class TokenCodeMap
{
    /// <summary>
    /// Several codes share one category. For example "TOKEN_TERMINAL_MODE" and
    /// "TOKEN_SCREEN_CLOSED" both give DeviceBusyPreOp, and "TOKEN_CANCELLED_ON_DEVICE" gives
    /// ReceiptVoided, the same as "TOKEN_RECEIPT_VOIDED". "TOKEN_ABANDONED" is listed on its own
    /// arm, but it gives Unknown, which is the same result as the default arm.
    /// </summary>
    public static FiscalCondition Classify(string? code) => code switch
    {
        // Untouched device
        "TOKEN_BRIDGE_UNREACHABLE" or "TOKEN_DEVICE_DISCONNECTED"
            => FiscalCondition.DeviceNotReady,
        "TOKEN_TERMINAL_MODE" => FiscalCondition.DeviceBusyPreOp,
        "TOKEN_SCREEN_CLOSED" or "TOKEN_DEVICE_NOT_READY"
            => FiscalCondition.DeviceBusyPreOp,
        "TOKEN_BASKET_IN_FLIGHT" => FiscalCondition.BasketInFlight,
        "TOKEN_VAT_NOT_DEFINED" => FiscalCondition.VatNotDefined,
        "TOKEN_TOTAL_MISMATCH" => FiscalCondition.TotalMismatch,
        "TOKEN_RECEIPT_VOIDED" => FiscalCondition.ReceiptVoided,

        // Unknown (post unverified)
        "TOKEN_CALLBACK_TIMEOUT" or "TOKEN_RESULT_UNKNOWN" or "TOKEN_SEND_UNCERTAIN"
            or "TOKEN_CONFLICT" or "TOKEN_RESULT_UNREADABLE"
            => FiscalCondition.ResultUncertain,

        "TOKEN_CLOUD_FORBIDDEN" or "TOKEN_BRIDGE_AUTH" or "TOKEN_CLOUD_AUTH"
            => FiscalCondition.AuthError,
        "TOKEN_ABANDONED" => FiscalCondition.Unknown,
        "TOKEN_PAYMENT_UNSUPPORTED" or "TOKEN_TEST_ENVIRONMENT" or "TOKEN_TERMINAL_UNKNOWN"
            or "TOKEN_REQUEST_INVALID" or "TOKEN_MODEL_UNSUPPORTED"
            or "TOKEN_SDK_MISSING" or "TOKEN_MOCK_BRIDGE" or "TOKEN_UNSUPPORTED"
            or "TOKEN_BRIDGE_ERROR" or "TOKEN_CLOUD_NOT_CONFIGURED"
            => FiscalCondition.Vendor,
        "TOKEN_CANCELLED_ON_DEVICE" => FiscalCondition.ReceiptVoided,
        _ => FiscalCondition.Unknown,
    };
}
