/*
 * Holds cloud sync protocol version 2 and the HTTP header names used for the version, pending
 * count, LocalCore version, installation and fingerprint.
 */
namespace Drabeno.LocalCore.CloudSync;

public static class CloudSyncProtocol
{
    public const int Current = 2;
    public const string VersionHeader = "X-Drabeno-Sync-Protocol";
    public const string PendingCountHeader = "X-Drabeno-Pending-Count";
    public const string LocalCoreVersionHeader = "X-Drabeno-LocalCore-Version";
    public const string InstallationHeader = "X-Drabeno-Installation";
    public const string FingerprintHeader = "X-Drabeno-Fingerprint";
}
