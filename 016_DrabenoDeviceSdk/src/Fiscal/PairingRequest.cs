/*
 * Immutable data naming a terminal and tenant, with string credentials.
 */
namespace Drabeno.DeviceSdk.Fiscal
{
    public sealed record PairingRequest(
        string TerminalId,
        string TenantId,
        System.Collections.Generic.IReadOnlyDictionary<string, string> Credentials);
}
