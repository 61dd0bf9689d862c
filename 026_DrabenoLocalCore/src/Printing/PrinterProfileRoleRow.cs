/*
 * Holds one role string linked to a printer profile by its id.
 */
namespace Drabeno.LocalCore.Printing;

public sealed record PrinterProfileRoleRow(string PrinterProfileId, string Role);
