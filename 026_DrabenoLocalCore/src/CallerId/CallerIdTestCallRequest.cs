/*
 * Carries an optional phone number for a caller ID test call.
 */
namespace Drabeno.LocalCore.CallerId;

public sealed record CallerIdTestCallRequest(string? PhoneNumber);
