namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Kendini güncelleme: feed kontrolü, indirme + doğrulama + kurulum başlatma ve durum anlık görüntüsü.
/// </summary>
public interface IUpdateService
{
    UpdateStatus Current { get; }

    Task<UpdateStatus> CheckAsync(CancellationToken ct);

    Task<UpdateApplyResult> ApplyAsync(CancellationToken ct, bool force, Guid? commandId = null);

    bool TryStartApplyInBackground(bool force);

    bool CancelInFlight();
}
