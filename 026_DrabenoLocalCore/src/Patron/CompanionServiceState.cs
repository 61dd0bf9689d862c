namespace Drabeno.LocalCore.Patron;

/// <summary>Yönetilen bir Windows servisinin yerleşik durumu (bekleyen durumlar Transitioning sayılır).</summary>
internal enum CompanionServiceState
{
    NotInstalled,
    Running,
    Stopped,
    Transitioning,
}
