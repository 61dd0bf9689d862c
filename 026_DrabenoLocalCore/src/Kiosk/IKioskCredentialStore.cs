namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Terminalin kiosk kimlik dosyası (<see cref="KioskCredentialStore"/>).
/// </summary>
public interface IKioskCredentialStore
{
    string FilePath { get; }

    Task<KioskCredential?> LoadAsync(CancellationToken ct);

    Task SaveAsync(KioskCredential credential, CancellationToken ct);

    Task ClearAsync(CancellationToken ct);
}
