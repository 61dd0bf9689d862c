/*
 * Turns a device's app version and health report into diagnostic codes. The version is checked
 * first, so an app older than 1.2.0 yields only AppOutdated; otherwise each explicitly false flag
 * adds one code.
 */
namespace Drabeno.LocalCore.CallerId;

public static class CallerIdDeviceDiagnostics
{
    public static readonly Version? ContactsCapableVersion = new(1, 2, 0);

    public static readonly Version? HealthReportingVersion = new(1, 3, 0);

    public const string AppOutdated = "APP_OUTDATED";
    public const string CallLogPermissionMissing = "CALL_LOG_PERMISSION_MISSING";
    public const string ScreeningRoleMissing = "SCREENING_ROLE_MISSING";
    public const string BatteryOptimizationActive = "BATTERY_OPTIMIZATION_ACTIVE";

    public const string PermissionsUnknown = "PERMISSIONS_UNKNOWN";

    public static bool IsCritical(string code) => code is AppOutdated or CallLogPermissionMissing;

    public static IReadOnlyList<string> Evaluate(string appVersion, CallerIdDeviceHealthReport report)
    {
        var version = TryParseVersion(appVersion);
        // A two-part version such as "1.2" parses with Build -1, which compares below 1.2.0 and
        // would read as outdated; padding it to 1.2.0 keeps the comparison fair.
        if (version is { Build: < 0 }) version = new Version(version.Major, version.Minor, 0);
        if (version is not null && version < ContactsCapableVersion) return new[] { AppOutdated };

        // With no call-log flag, only a parsed version below 1.3.0 yields PermissionsUnknown; an
        // unparseable or newer version returns no codes.
        if (report?.CallLogPermission is null) return version is not null && version < HealthReportingVersion ? new[] { PermissionsUnknown } : Array.Empty<string>();

        var codes = new List<string>(3);
        if (report.CallLogPermission == false) codes.Add(CallLogPermissionMissing);
        if (report.ScreeningRole == false) codes.Add(ScreeningRoleMissing);
        if (report.BatteryOptimizationExempt == false) codes.Add(BatteryOptimizationActive);
        return codes;
    }

    internal static Version? TryParseVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var core = value.Trim().Split('-', '+', ' ')[0]; // "1.4.0-lfp15" / "1.5-b3" → değerler 1.4.0/1.5 temel alır
        return Version.TryParse(core, out var version) ? version : null;
    }
}
