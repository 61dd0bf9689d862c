namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Kurye uygulamasının URL yüzeyi — tek doğruluk kaynağı.
/// </summary>
public static class CourierAppSurface
{
    /// <summary>Bir kurye-uygulaması API yolu mu?</summary>
    public static bool IsAllowedApiPath(string path)
    {
        // The trailing slash means "/courier-app" itself and "/courier-apps" do not match;
        // "/health/live" is also allowed.
        return path.StartsWith("/courier-app/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Uygulama paketinin bulutta açıldığı yol öneki.</summary>
    public const string RemotePathPrefix = "/kurye";

    /// <summary>Uygulamanın uzak çağrıları için taşınan başlık adı.</summary>
    public const string RemoteHeaderName = "X-Drabeno-Courier-Remote";
}
