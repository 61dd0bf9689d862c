namespace Drabeno.RongtaSyncAgent;

/// <summary>Rongta RLS1000 ana penceresini bulma ve ona tuş (F8/F9) gönderme.</summary>
public interface IRongtaWindowAutomation
{
    /// <summary>Sınıf (ve verildiyse başlık) ile eşleşen pencere; yoksa <see cref="IntPtr.Zero"/>.</summary>
    IntPtr FindWindow(string windowClass, string? windowTitle);

    /// <summary>Pencereye sanal tuş basışı (KEYDOWN+KEYUP) gönderir.</summary>
    bool SendKey(IntPtr window, int virtualKey);
}
