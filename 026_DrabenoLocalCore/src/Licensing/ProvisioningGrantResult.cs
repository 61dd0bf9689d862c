/*
 * Outcome of a provisioning grant request; the factories give only Granted a grant string and the
 * fixed reason GRANTED, while Unavailable and Denied carry the caller's reason code.
 */
namespace Drabeno.LocalCore.Licensing;

public sealed record ProvisioningGrantResult(ProvisioningGrantOutcome Outcome, string? Grant, string ReasonCode)
{
    public static ProvisioningGrantResult Granted(string grant) => new(ProvisioningGrantOutcome.Granted, grant, "GRANTED");
    public static ProvisioningGrantResult Unavailable(string reasonCode) => new(ProvisioningGrantOutcome.Unavailable, null, reasonCode);
    public static ProvisioningGrantResult Denied(string reasonCode) => new(ProvisioningGrantOutcome.Denied, null, reasonCode);
}
