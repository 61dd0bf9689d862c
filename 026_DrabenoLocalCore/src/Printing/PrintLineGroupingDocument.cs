namespace Drabeno.LocalCore.Pos;

/// <summary>
/// Satır birleştirme ayarının hangi belge sütununa bakacağı. Preparation ve
/// PreparationCancellation, mutfak ve iptal fişlerinin hazırlık akışındaki adlarıdır.
/// </summary>
public enum PrintLineGroupingDocument
{
    Account,
    Kitchen,
    Courier,
    Cancel,
    Info,
    Parked,
    Preparation = Kitchen,
    PreparationCancellation = Cancel,
}
