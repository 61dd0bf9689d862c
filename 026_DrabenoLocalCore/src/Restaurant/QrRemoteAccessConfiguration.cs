/*
 * Request records carrying QR remote access setup options and mode selection.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record QrRemoteAccessSetupRequest(string StoreName, bool ForceTunnelReissue = false);
public sealed record QrRemoteAccessModeRequest(string Mode);
