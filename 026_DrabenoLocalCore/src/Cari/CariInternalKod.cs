namespace Drabeno.LocalCore.Cari;

public static partial class CariEndpointRouteBuilderExtensions
{
    /// <summary>Kodu verilmeyen cari için hesap kimliğinden türetilen tekil iç kod.</summary>
    public static string BuildInternalKod(string cariId) => "C" + cariId;
}
