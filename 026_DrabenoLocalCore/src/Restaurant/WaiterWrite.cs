namespace Drabeno.LocalCore.Restaurant;

/// <summary>Garson yazma işlemi türü; yetki bayrağı <see cref="WaiterCapabilitySet"/> ile okunur.</summary>
public enum WaiterWrite
{
    OpenCheck,
    AddItems,
    TakePayment,
    ApplyDiscount,
    VoidSentLine,
    Transfer,
    PrintCheck,
    Merge,
    TransferItems,
    Presence,
}
