/*
 * Carries one Enabled flag for the landline caller ID setting.
 */
namespace Drabeno.LocalCore.CallerId;

public sealed record CallerIdLandlineSettingRequest(bool Enabled);
