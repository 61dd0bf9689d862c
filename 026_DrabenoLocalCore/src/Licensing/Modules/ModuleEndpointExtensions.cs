using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Licensing.Modules;

public static class ModuleEndpointExtensions
{
    /// <summary>
    /// Oluşturulan route group'a modül yetki filtresi bir kez bağlanır; grup altındaki TÜM endpointler
    /// bu filtreden geçer, her endpoint için ayrıca bağlamak gerekmez.
    /// </summary>
    public static IEndpointRouteBuilder MapModuleGroup(this IEndpointRouteBuilder app, string moduleKey)
        => app.MapGroup("").AddEndpointFilter(new ModuleEntitlementFilter(moduleKey));

    /// <summary>
    /// Same empty-prefix group as MapModuleGroup, but the filter receives every given key.
    /// </summary>
    public static IEndpointRouteBuilder MapAnyModuleGroup(this IEndpointRouteBuilder app, params string[] moduleKeys)
        => app.MapGroup("").AddEndpointFilter(new ModuleEntitlementFilter(moduleKeys));
}
