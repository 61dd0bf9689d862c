/*
 * Maps a stored license state and the current time to an evaluation: a status, a reason code, a
 * user message and a set of permission flags. Checks run in a fixed order: the fiscal lock, then
 * stored Suspended, Revoked or Restricted, then the trial or license period, then grace, and
 * finally Restricted. Full builds the all-allowed result, Restricted derives from it, and Blocked
 * derives from Restricted, so each layer only turns permissions off. The only database access is
 * the fiscal device count, which runs only when a fiscal lock is already in effect.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Saklanan lisans durumunu o anki tarihe göre değerlendirir: deneme/lisans süresi bitince ek
/// süre (Grace), ek süre bitince yalnız satış (Restricted); askıya alınmış ya da iptal edilmiş
/// lisans operasyonel değildir.
/// </summary>
public sealed class LicenseEvaluationService(IDbConnectionFactory? factory = null, IConfiguration? configuration = null)
    : ILicenseEvaluationService
{
    /// <summary>Süreli lisansın bitişine bu kadar gün kala durum Warning olur.</summary>
    private const int WarningDays = 14;

    /// <summary>
    /// The fiscal check is skipped for Suspended and Revoked so their own messages show. Because of
    /// the &amp;&amp; order, the device query runs last. The blocked result keeps the stored
    /// status.
    /// </summary>
    public LicenseEvaluation Evaluate(LocalLicenseStateRecord state, DateTimeOffset now)
    {
        // İmzalı belgedeki fiskal kilit (fiscalLock.effectiveAtUtc) geçtiyse mali cihazı olmayan kasa satış yapamaz.
        if (state.Status is not (LicenseStatus.Suspended or LicenseStatus.Revoked)
            && LicenseFiscalLock.Read(state) is { } fiscalLock && now >= fiscalLock.EffectiveAtUtc && !HasFiscalDevice())
        {
            // Blocks with the stored status, for example Trial, but with this reason code.
            return Blocked(state, state.Status, "LICENSE_FISCAL_DEVICE_REQUIRED",
                "Bu kasaya mali cihaz tanımlı değil. Satışa devam etmek için mali cihaz kurulumunu tamamlayın.", now);
        }

        // A stored Restricted status stays restricted whatever the dates say.
        switch (state.Status)
        {
            case LicenseStatus.Suspended:
                return Blocked(state, LicenseStatus.Suspended, "LICENSE_SUSPENDED",
                    "Lisansınız askıya alındı. Satış temsilcinizle iletişime geçin.", now);
            case LicenseStatus.Revoked:
                return Blocked(state, LicenseStatus.Revoked, "LICENSE_REVOKED",
                    "Lisansınız iptal edildi. Satış temsilcinizle iletişime geçin.", now);
            case LicenseStatus.Restricted:
                return Restricted(state, now);
        }

        // Deneme ya da süreli lisansın bitişi; kalıcı lisansın bitişi yoktur.
        var periodEnd = state.Status == LicenseStatus.Trial
            ? state.TrialEndsAtUtc
            : state.IsPerpetual ? null : state.LicenseEndsAtUtc;

        // A stored Grace status skips this block and goes straight to the grace check. A null
        // period end, as with a perpetual license or a trial without an end date, counts as still
        // running.
        if (state.Status != LicenseStatus.Grace && (periodEnd is null || now <= periodEnd))
        {
            var daysLeft = DaysUntil(periodEnd, now);
            if (state.Status == LicenseStatus.Trial)
            {
                return Full(state, LicenseStatus.Trial, daysLeft, "LICENSE_TRIAL_ACTIVE",
                    daysLeft is { } d ? $"Deneme sürenizin bitmesine {d} gün kaldı." : "Deneme sürümü.", now);
            }

            // Warning applies at 14 days or fewer: 14 days left gives Warning, 15 gives Active. A
            // perpetual license has null days and is always Active.
            return daysLeft is { } left && left <= WarningDays
                ? Full(state, LicenseStatus.Warning, left, "LICENSE_EXPIRING_SOON",
                    $"Lisansınızın bitmesine {left} gün kaldı.", now)
                : Full(state, LicenseStatus.Active, daysLeft, "LICENSE_ACTIVE", string.Empty, now);
        }

        // Reached after the period has ended, or for a stored Grace status. A null grace end falls
        // through to Restricted.
        if (state.GraceEndsAtUtc is { } graceEnd && now <= graceEnd)
        {
            var graceLeft = DaysUntil(graceEnd, now);
            return Full(state, LicenseStatus.Grace, graceLeft, "LICENSE_GRACE_PERIOD",
                $"Lisans süreniz doldu; ek sürenin bitmesine {graceLeft} gün kaldı. Lisansınızı yenileyin.", now);
        }

        return Restricted(state, now);
    }

    /// <summary>
    /// Kasaya düşen (terminal_id boş ya da bu kasa) etkin, mock olmayan mali cihaz profili var mı;
    /// heartbeat'in DeviceForTerminal bilgisiyle aynı ölçüt.
    /// </summary>
    private bool HasFiscalDevice()
    {
        // Without a connection factory, a device is assumed present, so the fiscal lock never
        // blocks.
        if (factory is null) return true;
        using var conn = factory.Create();
        conn.Open();
        // A profile counts when it is for this tenant, enabled, not deleted, not the mock
        // provider, and either unassigned or assigned to this terminal. A missing terminal id is
        // sent as an empty string.
        return conn.ExecuteScalar<long>(
            """
            SELECT COUNT(*) FROM fiscal_device_profiles
             WHERE tenant_id=@TenantId AND enabled=1 AND deleted_at IS NULL AND provider<>'mock-fiscal'
               AND (terminal_id IS NULL OR terminal_id=@TerminalId)
            """, new { TenantId = configuration?["Terminal:TenantId"], TerminalId = configuration?["Terminal:Id"] ?? "" }) > 0;
    }

    /// <summary>Yerel saat son bilinen değerin toleranstan fazla gerisindeyse true.</summary>
    public bool IsClockRollback(DateTimeOffset lastKnownLocalTimeUtc, DateTimeOffset now, TimeSpan tolerance)
        => now < lastKnownLocalTimeUtc - tolerance;

    /// <summary>
    /// Part days round up, and past ends clamp to 0. An end 36 hours away gives 1.5, which becomes
    /// 2 days.
    /// </summary>
    private static int? DaysUntil(DateTimeOffset? end, DateTimeOffset now)
        => end is { } e ? Math.Max(0, (int)Math.Ceiling((e - now).TotalDays)) : null;

    /// <summary>
    /// Grants every permission, and the three end dates are copied from the state unchanged.
    /// </summary>
    private static LicenseEvaluation Full(LocalLicenseStateRecord state, LicenseStatus status, int? remainingDays,
        string reasonCode, string message, DateTimeOffset now) => new(
        Status: status,
        IsOperational: true,
        CanStartSale: true,
        CanCreateReturn: true,
        CanModifyProducts: true,
        CanModifyStock: true,
        CanViewReports: true,
        CanExportData: true,
        CanCreateUserBackup: true,
        CanUsePatronApp: true,
        TrialEndsAt: state.TrialEndsAtUtc,
        LicenseEndsAt: state.LicenseEndsAtUtc,
        GraceEndsAt: state.GraceEndsAtUtc,
        RemainingDays: remainingDays,
        ReasonCode: reasonCode,
        UserMessage: message,
        EvaluatedAtUtc: now);

    /// <summary>Satış ve iade açık kalır; yönetim, rapor ve dışa aktarma kapanır.</summary>
    private static LicenseEvaluation Restricted(LocalLicenseStateRecord state, DateTimeOffset now)
        => Full(state, LicenseStatus.Restricted, 0, "LICENSE_RESTRICTED",
            "Lisans ve ek süre doldu. Satış yapabilirsiniz; yönetim ekranları lisansınızı yenileyene kadar kapalıdır.", now) with
        {
            CanModifyProducts = false,
            CanModifyStock = false,
            CanViewReports = false,
            CanExportData = false,
            CanCreateUserBackup = false,
            CanUsePatronApp = false,
        };

    /// <summary>
    /// Built on Restricted, so the management permissions are already off. This also disables sales
    /// and returns and clears the remaining days.
    /// </summary>
    private static LicenseEvaluation Blocked(LocalLicenseStateRecord state, LicenseStatus status, string reasonCode,
        string message, DateTimeOffset now)
        => Restricted(state, now) with
        {
            Status = status,
            IsOperational = false,
            CanStartSale = false,
            CanCreateReturn = false,
            RemainingDays = null,
            ReasonCode = reasonCode,
            UserMessage = message,
        };
}
