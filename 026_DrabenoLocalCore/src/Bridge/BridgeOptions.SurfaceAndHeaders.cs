/*
 * Names the bridge surfaces, the header and HTTP client names the bridge shares, and a check for
 * the primary register.
 */
namespace Drabeno.LocalCore.Bridge;

public enum BridgeSurface { None, Waiter, FieldSales, Courier }

public static class BridgeHeaders
{
    public const string RemoteHeaderName = "X-Drabeno-Bridge-Remote";
    public const string ForwardedProtoHeaderName = "X-Forwarded-Proto";
    public const string LocalHttpClientName = "DrabenoBridgeLocal";
}

public interface IBridgePrimaryRegister
{
    bool IsPrimary();
}
