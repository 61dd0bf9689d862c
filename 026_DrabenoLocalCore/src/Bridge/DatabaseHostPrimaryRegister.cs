using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Bu kurulumun köprüde ana makine olup olmadığını belirler: önce <c>Bridge:Primary</c> ayarı, yoksa veritabanı bağlantısının uzak olup olmadığı.</summary>
public sealed class DatabaseHostPrimaryRegister : IBridgePrimaryRegister
{
    private readonly IConfiguration _config;
    private readonly DatabaseLinkMonitor? _link;

    public DatabaseHostPrimaryRegister(IConfiguration config, DatabaseLinkMonitor? link = null)
    {
        _config = config;
        _link = link;
    }

    public bool IsPrimary()
    {
        // bool.TryParse accepts "true" or "false" in any letter case. Any other value, or no
        // value, falls through to the database check.
        var declared = _config["Bridge:Primary"];
        if (bool.TryParse(declared, out var explicitValue))
        {
            return explicitValue;
        }
        // Ayar yoksa veritabanı uzak bir makinedeyse bu kurulum ana sayılmaz.
        var endpoint = _link?.Endpoint;
        // With no monitor or no known endpoint this returns true. Only a confirmed remote endpoint
        // yields false.
        return endpoint is not { IsRemote: true };
    }
}
