using System.Security.Cryptography;
using System.Text.Json;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>Stable verification reason codes for the signed-update gate.
/// A signed update package is a companion to the HTTP setup compatibility gate:
/// client/server compatibility AND entitlement always remain hard gates.
/// Nothing here bypasses licensing
/// or entitlement — this layer only answers "is this package exactly what the trusted
/// publisher signed?" for the downstream update-delivery flow.</summary>
public static class UpdateReasonCodes
{
    /// <summary>
    /// These strings are the stable contract for downstream callers; add new codes rather than
    /// renaming existing ones, since consumers match the literal text.
    /// </summary>
    public const string Valid = "UPDATE_OK";
    public const string ManifestMalformed = "UPDATE_MANIFEST_MALFORMED";
    public const string KeyUnknown = "UPDATE_KEY_UNKNOWN";
    public const string SignatureInvalid = "UPDATE_SIGNATURE_INVALID";
    public const string PackageMissing = "UPDATE_PACKAGE_MISSING";
    public const string PackageHashMismatch = "UPDATE_PACKAGE_HASH_MISMATCH";
    public const string PackageSizeMismatch = "UPDATE_PACKAGE_SIZE_MISMATCH";
    /// <summary>
    /// Version codes are separate from signature codes: a correctly signed package can still be
    /// refused here.
    /// </summary>
    public const string DowngradeBlocked = "UPDATE_DOWNGRADE_BLOCKED";
    public const string UpgradePathNotMet = "UPDATE_UPGRADE_PATH_NOT_MET";
    public const string VersionUnparseable = "UPDATE_VERSION_UNPARSEABLE";
}
