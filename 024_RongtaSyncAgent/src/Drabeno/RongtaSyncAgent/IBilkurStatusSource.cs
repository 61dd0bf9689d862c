namespace Drabeno.RongtaSyncAgent;

/// <summary>Bilkur'un gönderim sonrası gösterdiği durum metnini okur (bkz. <see cref="BilkurStatusParser"/>).</summary>
public interface IBilkurStatusSource
{
    /// <summary>Görünen durum metni; okunacak bir şey yoksa null.</summary>
    string? ReadStatusText();
}
