/*
 * Keeps the latest device report, landline report and landline call line for each device id, each
 * in its own concurrent dictionary with ordinal keys. Every Record call overwrites any earlier
 * entry for that id, and every Get returns null for an id never recorded, so the three maps fill
 * independently of each other.
 */
using System.Collections.Concurrent;

namespace Drabeno.LocalCore.CallerId;

public sealed class CallerIdDeviceHealthStore
{
    private readonly ConcurrentDictionary<string, CallerIdDeviceHealthReport> _reports = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CallerIdLandlineHealthReport> _landline = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _landlineLastLine = new(StringComparer.Ordinal);

    public void Record(string deviceId, CallerIdDeviceHealthReport report) => _reports[deviceId] = report;

    public CallerIdDeviceHealthReport? Get(string deviceId) => _reports.TryGetValue(deviceId, out var report) ? report : null;

    public void RecordLandline(string deviceId, CallerIdLandlineHealthReport report) => _landline[deviceId] = report;

    public CallerIdLandlineHealthReport? GetLandline(string deviceId) => _landline.TryGetValue(deviceId, out var report) ? report : null;

    public void RecordLandlineCallLine(string deviceId, string line) => _landlineLastLine[deviceId] = line;

    public string? GetLandlineCallLine(string deviceId) => _landlineLastLine.TryGetValue(deviceId, out var line) ? line : null;
}
