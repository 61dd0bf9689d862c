namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Port doluluğunu "başka program" sanmamak için: aday portta GERÇEKTEN bu LocalCore çalışıyor mu?
/// </summary>
public static class PortOwnerDiagnostics
{
    public static async Task<bool> IsOwnLocalCoreAsync(string portUrl)
    {
        try
        {
            var baseUrl = portUrl.Replace("0.0.0.0", "127.0.0.1", StringComparison.Ordinal).TrimEnd('/');
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var body = await http.GetStringAsync($"{baseUrl}/health/live");
            // LocalCore'un health/live cevabinda hem "status" hem "phase" alani bulunur.
            return body.Contains("\"status\"", StringComparison.OrdinalIgnoreCase) &&
                   body.Contains("\"phase\"", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Refusal, the 2-second timeout, a non-success status or a malformed URL all mean "not
            // ours".
            return false;
        }
    }
}
