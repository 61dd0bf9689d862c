/*
 * Declares immutable positional records that carry kiosk provisioning results and admin request
 * bodies; they hold data only, with value equality and no validation or logic.
 */
namespace Drabeno.LocalCore.Kiosk;

public sealed record KioskProvisionResponse(
    string TerminalId,
    string TerminalKind,
    string ServiceUserId,
    string Secret,
    long CredentialVersion,
    string CredentialFilePath);

public sealed record KioskAdminUnlockRequest(string Pin);

public sealed record KioskAdminOutOfServiceRequest(bool Forced);

public sealed record KioskAdminShellActionRequest(string Action);

public sealed record KioskAdminPinRequest(string TerminalId, string Pin);
