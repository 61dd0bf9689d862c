namespace Drabeno.LocalCore.Ordering;

/// <summary>Metin parçasının sepete etkisi: ekle ya da çıkar.</summary>
public enum OrderTextAction
{
    Add,
    Remove,
}
