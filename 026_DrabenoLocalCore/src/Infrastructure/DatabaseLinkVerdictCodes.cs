/*
 * Maps each DatabaseLinkVerdict to a fixed snake_case code. Any value outside the five named cases
 * becomes "unknown", so clients always receive one of six codes.
 */
namespace Drabeno.LocalCore.Infrastructure;

/// <summary>snake_case code ของ verdict สำหรับฝั่ง client ที่ parse ค่าแบบตรงตัว
/// (เช่น "local_network_down")</summary>
public static class DatabaseLinkVerdictCodes
{
    public static string ToCode(this DatabaseLinkVerdict verdict) => verdict switch
    {
        DatabaseLinkVerdict.Ok => "ok",
        DatabaseLinkVerdict.LocalNetworkDown => "local_network_down",
        DatabaseLinkVerdict.GatewayUnreachable => "gateway_unreachable",
        DatabaseLinkVerdict.HostUnreachable => "host_unreachable",
        DatabaseLinkVerdict.DatabaseServiceDown => "database_service_down",
        _ => "unknown",
    };
}
