namespace Drabeno.LocalCore.Components;

/// Bileşen dosyası imzalı kayıtla uyuşmadığında fırlatılır.
public sealed class ComponentIntegrityException : Exception
{
    /// <summary>
    /// Callers put the version and the failed check into the message.
    /// </summary>
    public ComponentIntegrityException(string message) : base(message)
    {
    }
}
