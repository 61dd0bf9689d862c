using System.Text.RegularExpressions;

namespace Drabeno.LocalCore.Training;

/// <summary>
/// Eğitim tamamlanma çizelgesinde tutulan bir kullanıcı ilerleme satırı. Evren:
/// admin-panel <c>TrainingProgress</c> zod şemasının aynısı.
/// <see cref="TrainingRules.Merge"/> satırı ASLA değiştirmez; yeni bir satır
/// üretir.
/// </summary>
public sealed record TrainingProgressRow(
    string ScenarioId,
    string Track,
    long ScenarioVersion,
    string Status,
    string? CurrentStepId,
    IReadOnlyList<string> CompletedStepIds,
    long TotalSteps,
    long Attempt,
    bool EverCompleted,
    string? StartedAtUtc,
    string? CompletedAtUtc,
    string UpdatedAtUtc);

/// <summary>
/// <see cref="TrainingRules.Merge"/> sonucu. <see cref="Write"/>: kalıcılaştırılacak
/// tam satır. <see cref="Stale"/>: depodaki bu satır daha yeni — eski ilerleme
/// daha yenisini bastıramaz; depodaki kayıt değişmeden döner.
/// <see cref="Invalid"/>: şema/enum/kimlik ihlali (kod ve mesaj).
/// </summary>
public abstract record TrainingProgressMerge
{
    public sealed record Write(TrainingProgressRow Row) : TrainingProgressMerge;
    public sealed record Stale(TrainingProgressRow Current) : TrainingProgressMerge;
    public sealed record Invalid(string Code, string Message) : TrainingProgressMerge;
}

/// <summary>
/// Admin-panel'deki <c>TRAINING_TRACK_VALUES</c> /
/// <c>TRAINING_PROGRESS_STATUS_VALUES</c> / <c>PUBLIC_ID_SCHEMA</c>
/// /<c>MAX_TRAINING_STEPS</c> /<c>MAX_REGISTRY_OPAQUE_ID_LENGTH</c>
/// /<c>trainingIdPattern</c> sabitlerinin birebir karşılığı.
/// </summary>
public static partial class TrainingRules
{
    /// <summary>Bir senaryoda en fazla bu kadar adım — <c>MAX_TRAINING_STEPS</c>.</summary>
    public const int MaxSteps = 200;

    /// <summary>
    /// <c>senaryoId</c> / <c>stepId</c> uzunluğu.
    /// <c>MAX_REGISTRY_OPAQUE_ID_LENGTH</c>.
    /// </summary>
    public const int MaxIdLength = 64;

    /// <summary>
    /// <c>PublicId</c> şeması — <c>^[a-z0-9][a-z0-9.\-]{1,63}$</c>: küçük
    /// harf, rakam, nokta, tire; 2–64 karakter; nokta/tire ile
    /// <b>başlayamaz</b> (<c>!/^[.-]/</c> reddi dahildir).
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9.\-]{1,63}$")]
    private static partial Regex IdPattern();

    /// <summary><c>senaryoId</c> / <c>stepId</c> için geçerlilik denetimi.</summary>
    public static bool IsValidId(string? id)
        => id is not null && IdPattern().IsMatch(id);

    /// <summary>
    /// Tamamlanma yaşam döngüsünün izinli geçişleri — admin-panel
    /// <c>canTransition</c>'ın birebir karşılığı. NOT_OFFERED → OFFERED,
    /// DISMISSED veya STARTED; OFFERED → DISMISSED veya STARTED; DISMISSED → STARTED;
    /// STARTED → COMPLETED; aynı durum → yeniden gönderme daima geçerlidir;
    /// başka hiçbir durumdan NOT_OFFERED'a dönülemez.
    /// </summary>
    public static bool CanTransition(string from, string to)
    {
        // Resubmitting the same status is always accepted, including COMPLETED to COMPLETED.
        if (from == to)
        {
            return true;
        }
        // COMPLETED and any unknown status have no outgoing transition besides resubmission.
        return from switch
        {
            // NOT_OFFERED → OFFERED / DISMISSED / STARTED.
            "NOT_OFFERED" => to is "OFFERED" or "DISMISSED" or "STARTED",
            "OFFERED" => to is "DISMISSED" or "STARTED",
            "DISMISSED" => to is "STARTED",
            "STARTED" => to is "COMPLETED",
            _ => false,
        };
    }

    /// <summary>
    /// Admin-panel'deki <c>mergeTrainingProgress</c>'in karşılığı:
    /// <list type="bullet">
    /// <item><description>Önce <c>scenarioId</c> biçimi,
    /// <c>track</c>/<c>status</c> enum'u, <c>scenarioVersion</c>/<c>attempt</c>
    /// ≥ 1, <c>totalSteps</c> 1..max, tamamlanan adımlar ≤ totalSteps ve adımlar
    /// şema biçiminde olmalı, aksi halde <see cref="TrainingProgressMerge.Invalid"/>.</description></item>
    /// <item><description>Depoda kayıt yok → <see cref="TrainingProgressMerge.Write"/>.
    /// <c>completedAtUtc</c> yalnız <c>COMPLETED</c> ise <c>updatedAtUtc</c>'ye,
    /// değilse <c>null</c> olur; <c>everCompleted</c> da aynı bayrak.</description></item>
    /// <item><description>Depoda kayıt var ve gelen (<c>version</c>, <c>attempt</c>)
    /// ikilisi depodakinden küçük → <see cref="TrainingProgressMerge.Stale"/>,
    /// değişiklik yok.</description></item>
    /// <item><description>Daha yeni (version veya attempt artmış) → gelen satır
    /// yazılır; tamamlanan adımlar yalnız gelen listenin tekilleştirilmiş hâlidir;
    /// <c>everCompleted = stored OR incoming</c>; <c>startedAtUtc = now</c>;
    /// <c>updatedAtUtc = now</c>.</description></item>
    /// <item><description>Aynı (version, attempt) → <b>daraltma yasak</b>:
    /// depodaki <c>COMPLETED</c> hiçbir zaman gelen başka bir durumla
    /// çözülemez; tamamlanan adımlar depodakiyle birleşir (concat→dedupe→totalSteps
    /// dilimle). <c>everCompleted = stored OR incoming</c>; <c>completedAtUtc</c> depoda
    /// <c>COMPLETED</c>'sa depodaki değer <b>kalır</b>, gelende yeni bir
    /// <c>COMPLETED</c> geldiyse <c>updatedAtUtc</c>'ye atanır, aksi halde
    /// <c>null</c>; <c>startedAtUtc = stored ?? now</c>.</description></item>
    /// </list>
    /// <c>null</c> tamamlanan adım listesi boş liste olarak ele alınır.
    /// </summary>
    public static TrainingProgressMerge Merge(
        TrainingProgressRow? stored, string scenarioId, TrainingProgressRequest request,
        string nowUtc)
    {
        // The checks run in a fixed order, and the first failure decides the error code returned.
        if (!IsValidId(scenarioId))
        {
            return new TrainingProgressMerge.Invalid(
                "TRAINING_SCENARIO_INVALID", "Geçersiz senaryo kimliği.");
        }
        if (request.Track is null || !TrainingTrack.All.Contains(request.Track))
        {
            return new TrainingProgressMerge.Invalid(
                "TRAINING_TRACK_INVALID", "Geçersiz eğitim programı.");
        }
        if (request.Status is null || !TrainingProgressStatus.All.Contains(request.Status))
        {
            return new TrainingProgressMerge.Invalid(
                "TRAINING_STATUS_INVALID", "Geçersiz ilerleme durumu.");
        }
        // Version and attempt must be at least 1 and TotalSteps must be between 1 and MaxSteps.
        // Zero or negative values are rejected here.
        if (request.ScenarioVersion < 1 || request.Attempt < 1 || request.TotalSteps < 1
            || request.TotalSteps > MaxSteps)
        {
            return new TrainingProgressMerge.Invalid(
                "TRAINING_PROGRESS_INVALID", "Geçersiz sürüm, deneme veya adım sayısı.");
        }
        // A null step list is treated as empty. The same-attempt merge below applies the same null
        // rule to the raw request list.
        IReadOnlyList<string> completed = request.CompletedStepIds ?? Array.Empty<string>();
        // The count is checked before duplicates are removed, so duplicates count against
        // TotalSteps. For example, TotalSteps 3 with ["a","a","b","c"] is rejected even though
        // only three ids are distinct.
        if (completed.Count > request.TotalSteps || completed.Any(s => !IsValidId(s))
            || (request.CurrentStepId is not null && !IsValidId(request.CurrentStepId)))
        {
            return new TrainingProgressMerge.Invalid(
                "TRAINING_PROGRESS_INVALID", "Geçersiz adım kimliği.");
        }
        bool incomingCompleted = request.Status == "COMPLETED";

        // Kayıt yok: gelen değerler şemadan geçti — doğrudan yaz.
        if (stored is null)
        {
            // A first record starts, updates and, if completed, completes at now. EverCompleted is
            // set only by this request's status.
            return new TrainingProgressMerge.Write(new TrainingProgressRow(
                scenarioId, request.Track!, request.ScenarioVersion, request.Status!,
                request.CurrentStepId, completed.Distinct(StringComparer.Ordinal).ToArray(),
                request.TotalSteps, request.Attempt, incomingCompleted,
                nowUtc, incomingCompleted ? nowUtc : null, nowUtc));
        }

        // Eski (version, attempt) — eski ilerleme daha yenisini bastıramaz.
        if (request.ScenarioVersion < stored.ScenarioVersion
            || (request.ScenarioVersion == stored.ScenarioVersion
                && request.Attempt < stored.Attempt))
        {
            // Stale carries the stored row unchanged, so callers can return the newer state
            // instead of writing.
            return new TrainingProgressMerge.Stale(stored);
        }
        // Reaching this point means the version is not lower, and the attempt is not lower on an
        // equal version. A higher version wins whatever its attempt: stored (2,5) is replaced by
        // incoming (3,1). StartedAtUtc restarts at now, and only EverCompleted carries over from
        // the stored row.
        if (request.ScenarioVersion > stored.ScenarioVersion
            || request.Attempt > stored.Attempt)
        {
            // Daha yeni tur: gelen satır yazılır, everCompleted korunur.
            return new TrainingProgressMerge.Write(new TrainingProgressRow(
                scenarioId, request.Track!, request.ScenarioVersion, request.Status!,
                request.CurrentStepId, completed.Distinct(StringComparer.Ordinal).ToArray(),
                request.TotalSteps, request.Attempt, stored.EverCompleted || incomingCompleted,
                nowUtc, incomingCompleted ? nowUtc : null, nowUtc));
        }

        // Aynı tur: BİRLEŞTİRİLİR, DARALTILAMAZ.
        string[] mergedSteps = stored.CompletedStepIds
            .Concat(request.CompletedStepIds ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .Take((int)request.TotalSteps)
            .ToArray();
        // On the same version and attempt a stored COMPLETED always wins, so a late message
        // carrying STARTED cannot undo completion. CanTransition is not consulted here.
        bool storedCompleted = stored.Status == "COMPLETED";
        string mergedStatus = storedCompleted ? "COMPLETED" : request.Status!;
        // The original completion time is kept once stored is COMPLETED. Only a first completion
        // in this attempt stamps now.
        string? mergedCompletedAt = storedCompleted ? stored.CompletedAtUtc
            : incomingCompleted ? nowUtc : null;
        // Stored steps come first in the merge, so when TotalSteps truncates the list, stored
        // steps are kept first. For example, stored [a,b] plus incoming [c,d] with TotalSteps 3
        // gives [a,b,c]. The earlier bounds check keeps TotalSteps between 1 and 200, which bounds
        // the (int) cast in Take.
        return new TrainingProgressMerge.Write(new TrainingProgressRow(
            scenarioId, request.Track!, request.ScenarioVersion, mergedStatus,
            request.CurrentStepId, mergedSteps, request.TotalSteps, request.Attempt,
            stored.EverCompleted || mergedStatus == "COMPLETED",
            stored.StartedAtUtc ?? nowUtc, mergedCompletedAt, nowUtc));
    }
}
