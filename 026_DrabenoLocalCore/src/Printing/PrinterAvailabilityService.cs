using Dapper;
using Drabeno.LocalCore.Data;
using System.Data;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// One printer profile as seen from this POS host's live Windows printer queue
/// (`GET /api/printing/availability`). The status is computed on demand, never stored.
/// </summary>
public sealed record PrinterAvailabilityItem(
    string Id,
    string Name,
    /// <summary>`WINDOWS_SPOOLER` | `USB_DIRECT` | `NETWORK_ESCPOS` | `HARDWARE_LABEL`.</summary>
    string ConnectionType,
    string? WindowsPrinterName,
    string? PrinterTerminalId,
    /// <summary>The profile belongs to this POS host — the only kind the host can fix itself.</summary>
    bool OwnedByThisTerminal,
    bool IsShared,
    /// <summary>Some catalog row points at the profile as a preparation printer (a licensed printer).</summary>
    bool UsedAsPreparationPrinter,
    /// <summary>
    /// `Installed` · `Missing` · `ForeignLocal` (another POS host's printer, or a USB_DIRECT profile)
    /// · `Unknown` (no local driver, or the host could not be asked).
    /// </summary>
    string Status,
    /// <summary>Win32 error of the open attempt when the printer could not be opened (2 = not found, 5 = access denied).</summary>
    int? Win32Error = null);

/// <summary>`GET /api/printing/availability` — the readiness signal behind the offline-printing watchdog.</summary>
public sealed record PrinterAvailabilityReport(
    /// <summary>False on non-Windows hosts — the watchdog cannot run there.</summary>
    bool Supported,
    string? LocalTerminalId,
    IReadOnlyList<PrinterAvailabilityItem> Items);

/// <summary>
/// Resolves the live readiness of every printer profile a POS client could need — the whole
/// Connection catalog, always, since chains keep working offline but the catalog can change at
/// any time. Never writes back.
/// </summary>
public sealed class PrinterAvailabilityService
{
    // 3 s: long enough a healthy spooler always answers, short enough that a single hanging printer
    // cannot stall the whole availability probe.
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private readonly ILocalPrinterProbe _probe;
    private readonly SqlDialect _dialect;

    public PrinterAvailabilityService(ILocalPrinterProbe probe, SqlDialect dialect)
    {
        _probe = probe;
        _dialect = dialect;
    }

    public async Task<PrinterAvailabilityReport> CheckAsync(
        IDbConnection conn, string tenantId, string branchId, string? localTerminalId, CancellationToken ct)
    {
        // An empty terminal id counts as no local terminal, the same as null.
        var hasLocal = !string.IsNullOrEmpty(localTerminalId);

        // Own profiles, plus the shared/used Windows ones this host can actually print through.
        var profilesSql = PrintQueueService.BuildSelectPrinterSql(_dialect) + @" WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.deleted_at IS NULL AND p.is_active=1
   AND (@HasLocal=0 OR p.terminal_id=@Local
        OR (p.connection_type IN ('WINDOWS_SPOOLER','USB_DIRECT')
            AND (p.is_shared=1
                 OR EXISTS (SELECT 1 FROM categories c WHERE c.tenant_id=p.tenant_id
                              AND c.preparation_printer_profile_id=p.id AND c.deleted_at IS NULL)
                 OR EXISTS (SELECT 1 FROM products pr WHERE pr.tenant_id=p.tenant_id
                              AND pr.preparation_printer_mode='printer'
                              AND pr.preparation_printer_profile_id=p.id AND pr.deleted_at IS NULL))))
 ORDER BY p.role, p.name";
        // Local is bound to an empty string when there is no local terminal, so the parameter
        // always exists. HasLocal=0 then drops the terminal filter and returns every active
        // profile in the branch.
        var rows = (await conn.QueryAsync<PrinterProfileRow>(new CommandDefinition(profilesSql,
            new { TenantId = tenantId, BranchId = branchId, HasLocal = hasLocal ? 1 : 0, Local = localTerminalId ?? "" },
            cancellationToken: ct))).ToList();

        const string usedSql = @"SELECT c.preparation_printer_profile_id FROM categories c
 WHERE c.tenant_id=@TenantId AND c.preparation_printer_profile_id IS NOT NULL AND c.deleted_at IS NULL
UNION
SELECT pr.preparation_printer_profile_id FROM products pr
 WHERE pr.tenant_id=@TenantId AND pr.preparation_printer_mode='printer'
   AND pr.preparation_printer_profile_id IS NOT NULL AND pr.deleted_at IS NULL";
        // This set is filtered by tenant only, not branch. Ids are compared ordinally, so they
        // must match profile ids exactly.
        var usedAsPreparation = (await conn.QueryAsync<string>(new CommandDefinition(usedSql,
            new { TenantId = tenantId }, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

        // One spooler enumeration per request, then a cheap set lookup per profile — no per-profile
        // OpenPrinter/EnumPrinters pair, no quadratic EnumPrinters calls.
        var installed = _probe.IsSupported
            ? new HashSet<string>(_probe.ListInstalledNames(), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var items = new List<PrinterAvailabilityItem>();
        foreach (var row in rows)
        {
            // Without a local terminal id, every profile counts as owned by this host.
            var owned = !hasLocal || row.TerminalId == localTerminalId;
            var usedForPrep = usedAsPreparation.Contains(row.Id);
            // Owned profiles appear only when they are WINDOWS_SPOOLER. Profiles owned by another
            // host are always reported, whatever their connection type.
            if (!owned || row.ConnectionType == "WINDOWS_SPOOLER")
            {
                var (status, win32Error) = await ResolveStatusAsync(row, owned, installed, ct);
                items.Add(new PrinterAvailabilityItem(row.Id, row.Name, row.ConnectionType, row.WindowsPrinterName,
                    row.TerminalId, owned, row.IsShared, usedForPrep, status, win32Error));
            }
        }

        return new PrinterAvailabilityReport(_probe.IsSupported, hasLocal ? localTerminalId : null, items);
    }

    private async Task<(string Status, int? Win32Error)> ResolveStatusAsync(
        PrinterProfileRow row, bool owned, HashSet<string> installed, CancellationToken ct)
    {
        // USB_DIRECT profiles bind a serial number, not a driver name — there is no local driver to check.
        if (row.ConnectionType == "USB_DIRECT")
            return ("ForeignLocal", null);
        // On non-Windows hosts the installed set is empty, so every spooler profile resolves to
        // Unknown rather than Missing.
        if (!_probe.IsSupported)
            return ("Unknown", null);

        // A null driver name becomes empty. It skips the set lookup and, without an open attempt,
        // ends as Missing or ForeignLocal with Win32 error 0.
        var name = row.WindowsPrinterName ?? "";
        if (name.Length > 0 && installed.Contains(name))
            return ("Installed", null);

        // Not in the enumeration: try OpenPrinter as a second level of check, guarded by a hard timeout.
        var (opened, win32, timedOut) = await TryOpenWithTimeoutAsync(name, ct);
        // A timeout proves nothing about the printer, so it reports Unknown instead of a false
        // Missing.
        if (timedOut)
            return ("Unknown", null);
        if (opened)
            return ("Installed", null);
        // A printer on another host that cannot be opened stays ForeignLocal, because this host
        // cannot fix it. The open error is still passed on.
        return (owned ? "Missing" : "ForeignLocal", win32);
    }

    private async Task<(bool Opened, int Win32, bool TimedOut)> TryOpenWithTimeoutAsync(string name, CancellationToken ct)
    {
        if (name.Length == 0)
            return (false, 0, false);
        // The probe blocks inside winspool.drv; run it off the request thread and give it a hard
        // ceiling — a hanging spooler must not pin the availability endpoint.
        var task = Task.Run(() =>
        {
            var opened = _probe.CanOpen(name, out var win32);
            return (opened, win32);
        }, ct);
        try
        {
            // The timeout only stops the wait. The blocked probe keeps running on a pool thread
            // and its result is discarded. Cancellation through ct is not caught here and
            // propagates to the caller.
            var (opened, win32) = await task.WaitAsync(ProbeTimeout, ct);
            return (opened, win32, false);
        }
        catch (TimeoutException)
        {
            return (false, 0, true);
        }
    }
}
