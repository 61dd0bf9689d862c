/*
 * Bundles an optional membership and optional rule with required stats into one immutable record.
 */
namespace Drabeno.LocalCore.ProCari;

public sealed record ProCariContext(
    ProCariMembership? Membership,
    ProCariRule? Rule,
    ProCariStats Stats);
