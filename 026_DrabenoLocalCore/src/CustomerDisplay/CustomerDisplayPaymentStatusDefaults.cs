/*
 * Sets the payment success hold in seconds, defaulting to 8 within a range of 3 to 60, and a
 * farewell length cap of 120.
 */
namespace Drabeno.LocalCore.CustomerDisplay;

internal static class CustomerDisplayPaymentStatusDefaults
{
    public const int SuccessHoldSeconds = 8;
    public const int MinSuccessHoldSeconds = 3;
    public const int MaxSuccessHoldSeconds = 60;
    public const int MaxFarewellLength = 120;
}
