using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// Maps the numeric <c>errorCode</c> returned by ODEAL API v2 onto the
/// driver's fault vocabulary (ODEAL
/// integration spec §10). The names and social messages are working
/// versions of the draft integration PDF and are deliberately centralised
/// here so operator guidance can be retuned without changing mapping logic
/// (spec Appendix C, open item 4).
/// </summary>
public static class OdealCodeMap
{
    // Documented API errorCode values (spec §10).
    public const int ValidationMessage = 59999;
    /// <summary>
    /// The values are not contiguous and are not listed in numeric order; match on the constants,
    /// never on a range.
    /// </summary>
    public const int UnknownError = 60000;
    public const int TerminalNotFound = 60001;
    public const int TerminalNotActive = 60002;
    public const int OrganisationNotFound = 60003;
    public const int OrganisationNotActive = 60004;
    public const int SubscriptionNotFound = 60005;
    public const int ActiveSubscriptionNotFound = 60006;
    public const int InsufficientPaymentLimit = 60007;
    public const int IllegalArgument = 60008;
    public const int Unauthorized = 60010;
    public const int UnmatchedPaymentAmount = 60011;
    public const int UnmatchedPaymentCount = 60012;
    public const int RequestAlreadyExist = 60016;
    public const int UnmatchedRecord = 60017;
    public const int ObjectMapException = 60022;
    public const int CheckPaymentStatus = 60026;
    public const int NotValidationParam = 60046;
    public const int EinvoiceIntegratorNotFound = 60039;
    public const int EinvoiceIntegratorCredentialNotFound = 60040;
    public const int GmoNotAvailable = 60031;
    public const int GmoApplicationNotFound = 60032;
    public const int GmoNotApproved = 60045;
    public const int ProductNotFound = 60033;
    /// <summary>
    /// This is the only value outside the 59999–60046 band.
    /// </summary>
    public const int ProfileNotFound = 2018;

    /// <summary>
    /// A null code matches no pattern, so all three predicates return false for it.
    /// </summary>
    public static bool IsCredentialProblem(int? code) =>
        code is ProfileNotFound or OrganisationNotFound or Unauthorized;

    /// <summary>
    /// The categories do not overlap, so a code passes at most one predicate. RequestAlreadyExist,
    /// UnmatchedRecord, CheckPaymentStatus and UnknownError fall in none of them.
    /// </summary>
    public static bool IsAccountProblem(int? code) => code is
        TerminalNotFound or TerminalNotActive or OrganisationNotActive or
        SubscriptionNotFound or ActiveSubscriptionNotFound or InsufficientPaymentLimit or
        GmoNotAvailable or GmoApplicationNotFound or GmoNotApproved or
        EinvoiceIntegratorNotFound or EinvoiceIntegratorCredentialNotFound;

    /// <summary>
    /// These codes point to a problem with the basket content itself, not with credentials or the
    /// account.
    /// </summary>
    public static bool IsBasketValidation(int? code) => code is
        ValidationMessage or IllegalArgument or UnmatchedPaymentAmount or
        UnmatchedPaymentCount or ObjectMapException or ProductNotFound or NotValidationParam;

    /// <summary>Driver condition for a stable Odeal reason-code string (see
    /// <c>OdealCheckout.Classify</c>). Kept here with the rest of the code
    /// knowledge so retuning the guidance does not touch transaction logic.</summary>
    public static FiscalCondition Classify(string code) => code switch
    {
        "ODEAL_UNREACHABLE" => FiscalCondition.DeviceOffline,
        "ODEAL_AUTH" or "ODEAL_PROFILE_TYPE" => FiscalCondition.AuthenticationFailed,
        "ODEAL_UNSUPPORTED" or "ODEAL_ACCOUNT" or "ODEAL_SANDBOX" or "ODEAL_JOURNAL" or "ODEAL_NOT_CONFIGURED"
            or "ODEAL_ADDRESS_MISSING" or "ODEAL_REQUEST_INVALID" or "ODEAL_PAYMENT_UNSUPPORTED" => FiscalCondition.UnsupportedRequest,
        "ODEAL_VAT_UNSUPPORTED" => FiscalCondition.VatModeUnsupported,
        "ODEAL_TOTAL_MISMATCH" => FiscalCondition.TotalMismatch,
        "ODEAL_CANCELLED_ON_DEVICE" => FiscalCondition.DeviceCancelled,
        "ODEAL_BASKET_IN_FLIGHT" => FiscalCondition.TransactionInFlight,
        "ODEAL_CANCELLED_BY_CASHIER" => FiscalCondition.OperatorCancelled,
        "ODEAL_RESULT_UNKNOWN" or "ODEAL_RESULT_TIMEOUT" or "ODEAL_RESULT_UNREADABLE" or "ODEAL_CONFLICT" => FiscalCondition.ReconciliationRequired,
        _ => FiscalCondition.None,
    };
}
