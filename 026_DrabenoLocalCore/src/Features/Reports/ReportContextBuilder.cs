/*
 * Collects the names and time zone that head a report and the notes shown with it. The steps are:
 * one query joins the scoped terminal to its branch and tenant; optional lookups fetch the cashier
 * name and the name of a terminal other than the bound one; the branch time zone is resolved; the
 * warning list is built. Every query runs on the caller's connection and transaction, with the
 * configured timeout and the caller's token. The result is a ReportContext, returned together with
 * the branch time zone.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// rapor bağlamını (işletme/şube/kasa/kasiyer isimleri, şube saat dilimi)
/// toplar ve rapora eklenecek bilgilendirme uyarılarını hazırlar.
/// </summary>
public static class ReportContextBuilder
{
    /// <summary>
    /// Copied into ReportSchemaVersion of every context built here.
    /// </summary>
    public const string SchemaVersion = "1.0.0";

    /// <summary>
    /// Seçili kasa "Tüm kasalar" (<see cref="ReportFilterParser.AllTerminals"/>) iken bağlamda
    /// kullanılan kasa adı.
    /// </summary>
    public const string AllTerminalsName = "Tüm kasalar";

    /// <summary>
    /// <paramref name="pdfAvailable"/>: çağıran yolun PDF çıktısı üretip üretemeyeceği;
    /// <c>ReportCapabilities.Default</c>'a aktarılır.
    /// </summary>
    public static async Task<(ReportContext Context, TimeZoneInfo BranchTimeZone)> BuildAsync(
        IDbConnection conn,
        IDbTransaction tx,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        SqlDialect dialect,
        DateTimeOffset generatedAtUtc,
        bool pdfAvailable,
        CancellationToken ct)
    {
        // Şube/işletme/saat dilimi + bağlı kasanın adı
        var master = await conn.QuerySingleOrDefaultAsync<MasterRow>(new CommandDefinition(
            """
            SELECT te.name AS BusinessName, b.name AS BranchName, b.timezone AS Timezone,
                   t.name AS TerminalName
              FROM terminals t
              JOIN branches b ON b.id = t.branch_id AND b.tenant_id = t.tenant_id
              JOIN tenants te ON te.id = t.tenant_id
             WHERE t.id=@TerminalId AND t.tenant_id=@TenantId
            """, new { TerminalId = scope.TerminalId, TenantId = scope.TenantId },
            transaction: tx, commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // If no row matches the scoped terminal and tenant, or its branch or tenant join finds
        // nothing, the whole build fails. Matching the branch on tenant_id as well keeps a branch
        // from another tenant from being joined.
        if (master is null) throw new InvalidOperationException("Terminal, şube veya işletme kaydı bulunamadı.");

        // This stays null when no cashier filter is set. QuerySingleOrDefault also leaves it null
        // when the id matches no user of this tenant.
        string? cashierName = null;
        if (filter.CashierId is not null)
        {
            cashierName = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT full_name FROM users WHERE id=@CashierId AND tenant_id=@TenantId",
                new { CashierId = filter.CashierId, scope.TenantId }, transaction: tx,
                commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));
        }

        // The time zone id comes from the branch row fetched above.
        var branchTimeZone = ResolveTimeZone(master.Timezone);

        // There are three cases. A null terminal filter means all terminals and gets the fixed
        // label. The bound terminal reuses the name from the master row, so no extra query runs.
        // Any other terminal is looked up within the tenant, and its name stays null if no row is
        // found.
        string? terminalName;
        if (filter.TerminalId is null)
        {
            terminalName = AllTerminalsName;
        }
        else if (string.Equals(filter.TerminalId, scope.TerminalId, StringComparison.Ordinal))
        {
            terminalName = master.TerminalName;
        }
        else
        {
            terminalName = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT name FROM terminals WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = filter.TerminalId, scope.TenantId }, transaction: tx,
                commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));
        }

        var warnings = new List<ReportWarning>();
        // This is added only when the branch has several terminals and one terminal is selected.
        // If the name lookup returned null, the message falls back to "seçilen".
        if (filter.MultiTerminalBranch && filter.TerminalId is not null)
        {
            warnings.Add(new ReportWarning("LOCAL_SINGLE_TERMINAL_SCOPE",
                $"Bu rapor yalnızca {terminalName ?? "seçilen"} kasasını kapsar; şubedeki diğer kasalar dahil değildir. Tümü için kasa seçiminden \"{AllTerminalsName}\"ı seçin."));
        }

        // This is added for every multi-terminal branch, whether one terminal or all terminals are
        // selected. Because it comes after the scope warning, the order of warnings stays fixed.
        if (filter.MultiTerminalBranch)
        {
            warnings.Add(new ReportWarning("BRANCH_CASH_SEPARATED",
                "Şube kasası hareketleri (manuel giriş/çıkış, kurye mutabakatı) tek bir kasaya ait olmadığından ayrı \"Şube Kasası\" bölümünde gösterilir; beklenen nakde yalnız \"Tüm kasalar\" görünümünde eklenir."));
        }

        // These three are always added after the conditional ones, so a single-terminal branch
        // gets exactly three warnings.
        warnings.AddRange(
        [
            new ReportWarning("HISTORICAL_NAMES_USE_CURRENT_MASTER_DATA",
                "Bazı geçmiş satışlarda (isim snapshot'ının eklendiği güncellemeden önce oluşturulmuş) kasiyer/kategori adı güncel tanım kartından alınır. Yeni satışlarda ad satış anındaki haliyle sabittir."),
            new ReportWarning("CARI_COLLECTION_PAYMENT_METHOD_UNKNOWN",
                "Cari tahsilat nakit ve kredi kartı olarak ayrı gösterilir; bilgi amaçlıdır, kasa beklenen tutarına dahil edilmez. Ödeme türü kaydedilmeden önceki tahsilatlar nakit sayılır."),
            new ReportWarning("EXPENSE_AND_COLLECTION_NOT_LINKED_TO_SHIFT",
                "Gider ve cari tahsilat kayıtları vardiyaya bağlı tutulmadığından vardiya bazında kasa hareketi 0 gösterilir; dönem toplamı yine de tamdır."),
        ]);

        // ShiftName is always null, the currency is always TRY, IsComplete is always true, and
        // DataAsOfUtc equals GeneratedAtUtc. DataSource is the dialect name with "-local"
        // appended. The with expression copies the default capabilities and overrides only
        // SupportsMultiTerminal.
        var context = new ReportContext(
            TenantId: scope.TenantId,
            BusinessName: master.BusinessName,
            BranchId: scope.BranchId,
            BranchName: master.BranchName,
            TerminalId: filter.TerminalId,
            TerminalName: terminalName,
            CashierId: filter.CashierId,
            CashierName: cashierName,
            ShiftId: filter.ShiftId,
            ShiftName: null,
            CurrencyCode: "TRY",
            Timezone: master.Timezone,
            ReportSchemaVersion: SchemaVersion,
            GeneratedAtUtc: generatedAtUtc,
            DataAsOfUtc: generatedAtUtc,
            DataSource: $"{dialect.Name}-local",
            IsComplete: true,
            Capabilities: ReportCapabilities.Default(pdfAvailable) with
            {
                SupportsMultiTerminal = filter.MultiTerminalBranch,
            },
            Warnings: warnings);

        // The resolved TimeZoneInfo is returned beside the context, which itself holds only the
        // raw time zone id.
        return (context, branchTimeZone);
    }

    private static TimeZoneInfo ResolveTimeZone(string timezoneId) => BusinessDay.ResolveTimeZone(timezoneId);

    /// <summary>
    /// The property names match the SQL column aliases, so Dapper maps each column by name.
    /// </summary>
    private sealed record MasterRow(string BusinessName, string BranchName, string Timezone, string TerminalName);
}
