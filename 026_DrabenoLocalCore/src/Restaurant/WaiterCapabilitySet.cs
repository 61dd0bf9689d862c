/*
 * Holds one branch's waiter permission flags and answers whether a classified waiter write is
 * allowed, mapping each WaiterWrite kind to its matching flag.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Merge and TransferItems default to false, so a caller passing only seven flags denies both.
/// </summary>
public readonly record struct WaiterCapabilitySet(
    bool OpenCheck, bool AddItems, bool TakePayment,
    bool ApplyDiscount, bool VoidSentLine, bool Transfer, bool PrintCheck,
    bool Merge = false, bool TransferItems = false)
{
    /// <summary>
    /// Presence has no flag here, so it falls to the default arm and returns false, as does any
    /// unlisted value.
    /// </summary>
    public bool Allows(WaiterWrite write) => write switch
    {
        WaiterWrite.OpenCheck     => OpenCheck,
        WaiterWrite.AddItems      => AddItems,
        WaiterWrite.TakePayment   => TakePayment,
        WaiterWrite.ApplyDiscount => ApplyDiscount,
        WaiterWrite.VoidSentLine  => VoidSentLine,
        WaiterWrite.Transfer      => Transfer,
        WaiterWrite.PrintCheck    => PrintCheck,
        WaiterWrite.Merge         => Merge,
        WaiterWrite.TransferItems => TransferItems,
        _ => false,
    };
}
