/*
 * Adds a `ModuleEntitlementFilter` for one module key to an endpoint registration and returns the
 * same builder, so calls can be chained.
 */
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>endpoint kaydına modül lisans filtresini ekler.</summary>
public static class ModuleEndpointConventionExtensions
{
    public static TBuilder RequireModule<TBuilder>(this TBuilder builder, string moduleKey)
        where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
        => builder.AddEndpointFilter(new ModuleEntitlementFilter(moduleKey));
}
