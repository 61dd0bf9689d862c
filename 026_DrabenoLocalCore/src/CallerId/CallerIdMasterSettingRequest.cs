/*
 * Carries one MasterEnabled flag for the caller ID setting.
 */
namespace Drabeno.LocalCore.CallerId;

public sealed record CallerIdMasterSettingRequest(bool MasterEnabled);
