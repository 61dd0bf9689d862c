/*
 * Decides which landline caller-ID problems to report from a sidecar supervisor snapshot and the
 * last landline health report. EffectiveState maps the supervisor state to what this tenant should
 * see. Evaluate turns that state into codes, checking heartbeat age and hardware only while
 * running or starting.
 */
namespace Drabeno.LocalCore.CallerId;

public static class CallerIdLandlineDiagnostics
{
    public const string DeviceDisconnected = "LANDLINE_DEVICE_DISCONNECTED";

    public const string SidecarDown = "LANDLINE_SIDECAR_DOWN";
    public const string SidecarMissing = "LANDLINE_SIDECAR_MISSING";

    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromMinutes(3);

    public static bool IsCritical(string code) => code is DeviceDisconnected or SidecarDown or SidecarMissing;

    public static string EffectiveState(CidshowSidecarSnapshot supervisor, string tenantId, bool isThisInstallation)
    {
        // A sidecar on another installation is never judged here, and Evaluate gives it no codes.
        if (!isThisInstallation) return "otherInstallation";

        // Listed states count only when the supervisor runs for this tenant; any other tenant or
        // state becomes "disabled", which yields no codes.
        return supervisor.State switch
        {
            "unsupported" => "unsupported",
            "starting" or "running" or "restarting" or "missing" => supervisor.TenantId == tenantId ? supervisor.State : "disabled",
            _ => "disabled",
        };
    }

    public static IReadOnlyList<string> Evaluate(bool landlineEnabled, bool isThisInstallation, string tenantId, CidshowSidecarSnapshot supervisor, CallerIdLandlineHealthReport report, DateTimeOffset now)
    {
        if (!landlineEnabled) return Array.Empty<string>();

        var codes = new List<string>(2);
        switch (EffectiveState(supervisor, tenantId, isThisInstallation))
        {
            case "missing":
                codes.Add(SidecarMissing);
                return codes;
            case "restarting":
            case "unsupported":
                codes.Add(SidecarDown);
                return codes;
            case "running" or "starting":
                // Heartbeat, süreç başladıktan SONRA alınmış olmalı; aksi halde bayatlık ölçülecek heartbeat yok.
                var lastHeard = report is not null && report.ReportedAt >= supervisor.StateSince
                    ? report.ReportedAt
                    : supervisor.StateSince;
                // Example: the sidecar started at 10:00 and the last report came at 09:58, so age
                // counts from 10:00; at 10:04, four minutes exceed three, giving SidecarDown.
                if (now - lastHeard > HeartbeatTimeout)
                {
                    codes.Add(SidecarDown);
                    return codes;
                }
                break;
            default:
                return codes;
        }

        if (report?.HardwareConnected == false) codes.Add(DeviceDisconnected);

        return codes;
    }
}
