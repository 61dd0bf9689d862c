/*
 * Defines the customer-session states as upper-case string constants, groups them into read-only
 * sets for terminal, active-checkout, idle-eligible and customer-cancellable states, and keeps a
 * table of each state's legal next states. CanTransition and IsKnown both read that table. Every
 * set and the table compare with StringComparer.Ordinal, so a differently cased state such as
 * "cart" is unknown and no move from it is allowed.
 */
namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Explicit customer-session state machine. Transitions are table-driven so
/// an illegal move is refused rather than silently applied.
/// </summary>
public static class KioskSessionTransitions
{
    public static class States
    {
        public const string Idle                = "IDLE";
        public const string Browsing            = "BROWSING";
        public const string Cart                = "CART";
        public const string Checkout            = "CHECKOUT";
        public const string PaymentPending      = "PAYMENT_PENDING";
        public const string PaymentInProgress   = "PAYMENT_IN_PROGRESS";
        public const string PaymentSuccess      = "PAYMENT_SUCCESS";
        public const string OrderCreated        = "ORDER_CREATED";
        public const string Completed           = "COMPLETED";
        public const string PaymentDeclined     = "PAYMENT_DECLINED";
        public const string ResultUnknown       = "RESULT_UNKNOWN";
        public const string OutOfService        = "OUT_OF_SERVICE";
        public const string Cancelled           = "CANCELLED";
        public const string Expired             = "EXPIRED";
    }

    /// <summary>
    /// Holds the same fourteen states that key Allowed. A new state needs adding here, in Allowed,
    /// and in any group set that should include it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        States.Idle, States.Browsing, States.Cart, States.Checkout, States.PaymentPending,
        States.PaymentInProgress, States.PaymentSuccess, States.OrderCreated, States.Completed,
        States.PaymentDeclined, States.ResultUnknown, States.OutOfService, States.Cancelled,
        States.Expired
    ];

    /// <summary>Terminal states for a session — no further transitions are legal.</summary>
    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(StringComparer.Ordinal)
    {
        States.Completed, States.Cancelled, States.Expired, States.OutOfService
    };

    /// <summary>
    /// States that mean a live checkout-grade session exists.
    /// </summary>
    public static readonly IReadOnlySet<string> ActiveCheckoutStates = new HashSet<string>(StringComparer.Ordinal)
    {
        States.Checkout, States.PaymentPending, States.PaymentInProgress, States.PaymentSuccess,
        States.ResultUnknown
    };

    /// <summary>
    /// States in which it is safe to return the kiosk to <c>IDLE</c>: nothing is mid-payment.
    /// </summary>
    public static readonly IReadOnlySet<string> IdleEligible = new HashSet<string>(StringComparer.Ordinal)
    {
        States.Idle, States.Browsing, States.Cart, States.Checkout
    };

    /// <summary>
    /// States from which a <i>customer</i> may cancel outright (customer cancellation).
    /// </summary>
    public static readonly IReadOnlySet<string> CustomerCancellable = new HashSet<string>(StringComparer.Ordinal)
    {
        States.Idle, States.Browsing, States.Cart, States.Checkout,
        States.PaymentPending, States.PaymentDeclined
    };

    /// <summary>
    /// Builds each table row with the ordinal comparer. Called with no arguments it gives an empty
    /// set, which is how the four terminal states get no outgoing moves.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] states) =>
        new HashSet<string>(states, StringComparer.Ordinal);

    /// <summary>
    /// BROWSING and CART list themselves, so repeated edits are legal, but IDLE does not.
    /// PAYMENT_IN_PROGRESS cannot go to CANCELLED or CART. PAYMENT_SUCCESS leads only to
    /// ORDER_CREATED or RESULT_UNKNOWN. RESULT_UNKNOWN leaves only through success, decline or
    /// OUT_OF_SERVICE.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Allowed =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            [States.Idle]                 = Set(States.Browsing, States.Cancelled, States.Expired, States.OutOfService),
            [States.Browsing]             = Set(States.Cart, States.Browsing, States.Cancelled, States.Expired, States.OutOfService),
            [States.Cart]                 = Set(States.Browsing, States.Cart, States.Checkout, States.Cancelled, States.Expired, States.OutOfService),
            [States.Checkout]             = Set(States.Cart, States.PaymentPending, States.Cancelled, States.Expired, States.OutOfService),
            [States.PaymentPending]       = Set(States.PaymentInProgress, States.PaymentDeclined, States.Cart, States.Cancelled, States.OutOfService),
            [States.PaymentInProgress]    = Set(States.PaymentSuccess, States.PaymentDeclined, States.ResultUnknown, States.OutOfService),
            [States.PaymentSuccess]       = Set(States.OrderCreated, States.ResultUnknown),
            [States.OrderCreated]         = Set(States.Completed),
            [States.PaymentDeclined]      = Set(States.PaymentPending, States.Cart, States.Cancelled, States.Expired, States.OutOfService),
            [States.ResultUnknown]        = Set(States.PaymentSuccess, States.PaymentDeclined, States.OutOfService),
            [States.Completed]            = Set(),
            [States.Cancelled]            = Set(),
            [States.Expired]              = Set(),
            [States.OutOfService]         = Set()
        };

    /// <summary>
    /// Returns false when from is not a key or to is not in its set. For example, CHECKOUT to
    /// PAYMENT_PENDING is true, CHECKOUT to PAYMENT_IN_PROGRESS is false, and COMPLETED to anything
    /// is false. A null from throws ArgumentNullException from the dictionary lookup.
    /// </summary>
    public static bool CanTransition(string from, string to) =>
        Allowed.TryGetValue(from, out var targets) && targets.Contains(to);

    /// <summary>
    /// True only for the fourteen state strings, since each one, terminal states included, is a key
    /// of Allowed.
    /// </summary>
    public static bool IsKnown(string state) => Allowed.ContainsKey(state);
}
