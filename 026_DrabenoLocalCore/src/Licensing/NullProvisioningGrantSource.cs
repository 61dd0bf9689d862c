/*
 * Grant source for when no license server is configured: every request returns Unavailable with
 * reason LICENSE_SERVER_NOT_CONFIGURED, through one shared Instance.
 */
namespace Drabeno.LocalCore.Licensing;

public sealed class NullProvisioningGrantSource : IProvisioningGrantSource
{
    public static readonly NullProvisioningGrantSource Instance = new();
    public Task<ProvisioningGrantResult> RequestAsync(string posTenantId, string patronInstallationId, CancellationToken ct)
        => Task.FromResult(ProvisioningGrantResult.Unavailable("LICENSE_SERVER_NOT_CONFIGURED"));
}
