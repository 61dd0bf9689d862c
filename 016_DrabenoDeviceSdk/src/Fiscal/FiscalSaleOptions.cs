using System.Collections.Generic;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Configures one fiscal sale. Has no Windows or device-brand dependencies.
/// </summary>
public sealed record FiscalSaleOptions(
    bool Unattended,
    bool AllowCustomerDismissCardRead = true,
    IReadOnlyList<string>? CardSlots = null,
    bool ContinueWithCardInserted = true,
    int? CardReadTimeoutSeconds = null)
{
    // Standard kiosk: contactless then chip, the customer cannot dismiss the
    // card read, the sale does not continue with a card left inserted, and the
    // card read times out after 60 seconds.
    public static readonly FiscalSaleOptions Kiosk = new(
        Unattended: true,
        AllowCustomerDismissCardRead: false,
        CardSlots: new[] { CardSlotContactless, CardSlotChip },
        ContinueWithCardInserted: false,
        CardReadTimeoutSeconds: 60);

    /// <summary>
    /// Card reader slot names usable in <see cref="CardSlots"/>.
    /// </summary>
    public const string CardSlotContactless = "contactless";
    /// <summary>
    /// Kiosk above uses these constants before they are declared; that works because const values
    /// are compile-time constants and do not depend on static initialization order.
    /// </summary>
    public const string CardSlotChip = "chip";
    public const string CardSlotMagstripe = "magstripe";
    public const string CardSlotQr = "qr";
    public const string CardSlotManual = "manual";
}
