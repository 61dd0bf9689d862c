namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Persisted runtime override for the cloud sync pass. Stored in
/// <c>sync_settings</c> (single row, <c>id = 1</c>). Effective config merges over bootstrap
/// <see cref="CloudSyncOptions"/> exposed via <c>IOptions</c>.
/// </summary>
/// <param name="Enabled"><c>false</c> keeps the worker dormant.</param>
/// <param name="BaseUrl">Cloud API root; empty means unset → worker dormant.</param>
/// <param name="DeviceSecret">Bearer token value; empty means unset.</param>
public sealed record CloudSyncSettings(
    bool Enabled,
    string BaseUrl,
    string DeviceSecret)
{
    /// <summary>Previous Bearer sent once to the cloud edge before rotation.</summary>
    public string PreviousDeviceSecret { get; init; } = string.Empty;

    /// <summary>When <see cref="DeviceSecret"/> was last rotated locally.</summary>
    public DateTimeOffset? SecretRotatedAt { get; init; }

    /// <summary><c>sha256:…</c> of the current secret after a full snapshot apply.</summary>
    public string SecretFingerprint { get; init; } = string.Empty;

    /// <summary>Grace window during which the edge still validates <see cref="PreviousDeviceSecret"/>.</summary>
    public bool PreviousSecretValidAt(DateTimeOffset now) =>
        !string.IsNullOrEmpty(PreviousDeviceSecret)
        && SecretRotatedAt is { } rotated
        && now - rotated < CloudSyncSettingsStore.PreviousSecretWindow;
}
