namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Uzak destek ajanının HKLM altındaki kayıt defteri anahtarından (64-bit görünüm)
/// NodeId değerini okur.
/// </summary>
public static class RemoteSupportAgent
{
    internal const string RegistryKey = @"SOFTWARE\Open Source\DrabenoDestek";

    /// <summary>
    /// Returns null on non-Windows systems, when the key or value is missing, or when the value is
    /// not a string.
    /// </summary>
    public static string? TryReadNodeId()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // The 64-bit registry view is read even when the process itself runs as 32-bit.
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(RegistryKey);
            return Normalize(key?.GetValue("NodeId") as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or IOException)
        {
            // Anahtar okunamadı (izin/kilit): Destek'i kurmamış kabul et.
            return null;
        }
    }

    /// <summary>
    /// Ham değeri doğrulayıp temizler; geçersizse null.
    /// </summary>
    internal static string? Normalize(string? raw)
    {
        // Accepts 16 to 128 characters after trimming, using only ASCII letters, digits, '$' or
        // '@'. Anything else gives null.
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value) || value.Length is < 16 or > 128)
            return null;
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('$' or '@'))
                return null;
        }
        return value;
    }
}
