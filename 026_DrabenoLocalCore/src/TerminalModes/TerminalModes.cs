/*
 * Immutable records that carry terminal mode data: a list of terminals with sector flags, a single
 * POS terminal's mode, and a request to change a mode; they hold no logic.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.TerminalModes
{
    /// <summary>
    /// One terminal's mode settings as shown in the list, including whether it can be edited.
    /// </summary>
    public sealed record TerminalModeItem(
        string TerminalId,
        string Code,
        string Name,
        string Kind,
        bool WaiterCloseEnabled,
        bool IsPrimary,
        bool IsCurrent,
        bool Editable,
        bool OnlineDeliveryEnabled,
        string OnlineCloseMode,
        bool OnlineTabHidden);

    public sealed record TerminalModeListResponse(
        bool RestaurantSector,
        IReadOnlyList<TerminalModeItem> Terminals,
        // Geriye dönük uyum: belirtilmezse true varsayılır.
        bool RetailSector = true);

    /// <summary>
    /// Unlike the list item, this carries CanCollectPayment and omits code, name and edit flags.
    /// </summary>
    public sealed record PosTerminalModeResponse(
        string TerminalId,
        string Kind,
        bool WaiterCloseEnabled,
        bool CanCollectPayment,
        bool OnlineDeliveryEnabled,
        string OnlineCloseMode,
        bool OnlineTabHidden);

    /// <summary>
    /// Only Kind must be given; every other setting is nullable, so null leaves it unset.
    /// </summary>
    public sealed record TerminalModeUpdateRequest(
        string Kind,
        bool? WaiterCloseEnabled,
        bool? OnlineDeliveryEnabled = null,
        string? OnlineCloseMode = null,
        bool? OnlineTabHidden = null);

}
