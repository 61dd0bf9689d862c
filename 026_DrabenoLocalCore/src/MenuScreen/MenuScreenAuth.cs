/*
 * Request and response records for menu-screen terminal credentials: token requests carry a
 * terminal id and secret, and provisioning can optionally rotate the secret.
 */
namespace Drabeno.LocalCore.MenuScreen;

public sealed record MenuScreenTokenRequest(string TerminalId, string Secret);
public sealed record MenuScreenProvisionRequest(bool? RotateSecret);
public sealed record MenuScreenDeprovisionRequest(string TerminalId);
public sealed record MenuScreenProvisionResponse(string TerminalId, string TerminalKind, string ServiceUserId, string Secret, long CredentialVersion, string CredentialFilePath);
