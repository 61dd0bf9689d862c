/*
 * Chooses the printer profile row that a print job for a given role should go to, using Dapper
 * queries on a caller-supplied connection. Every printer query builds on
 * PrintQueueService.BuildSelectPrinterSql with the dialect given at construction, and it only
 * matches active, non-deleted rows for the tenant and branch. ResolveAsync walks a fixed fallback
 * chain and returns at the first hit, tagging the result with the step that found it.
 * ResolveExplicitRoleAsync uses only role matches and shared printers, and it can flag ambiguity.
 * Several helpers return null rather than pick one when more than one row qualifies.
 */
using System.Data;
using System.Linq;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Yazıcı çözümleme sonucu: seçilen yazıcı ve hangi adımda bulunduğu.
/// </summary>
public sealed record PrinterResolutionResult(PrinterProfileRow? Printer, PrinterResolutionOutcome Outcome)
{
    /// <summary>
    /// True whenever a printer was chosen, whichever outcome step supplied it.
    /// </summary>
    public bool Found => Printer is not null;

    /// <summary>
    /// Açık rol çözümlemesinde bu terminalde aynı rol için birden fazla aktif aday bulunduğu ve
    /// hiçbiri seçilemediği durumda <c>true</c> olur.
    /// </summary>
    public bool Ambiguous { get; init; }
}

public sealed class PrinterResolver : IPrinterResolver
{
    // Müşteriye giden belgeler: tek aktif yazıcı yalnız hazırlık rollerine aitse kullanılmaz.
    private static readonly HashSet<string> CustomerDocumentRoles = new(new[] { "SALE", "RETURN", "INFO", "CUSTOMER_RECEIPT" }, StringComparer.Ordinal);
    /// <summary>
    /// Both sets compare ordinally, so role names must match exactly in case;
    /// IsPreparationOnlyAsync checks roles against this set.
    /// </summary>
    private static readonly HashSet<string> PreparationRoles = new(new[] { "KITCHEN", "ORDER", "PACKING", "COURIER" }, StringComparer.Ordinal);

    /// <summary>
    /// Handed to BuildSelectPrinterSql for every printer query in this class.
    /// </summary>
    private readonly SqlDialect _dialect;

    public PrinterResolver(SqlDialect dialect)
    {
        _dialect = dialect;
    }

    /// <summary>
    /// Steps run in a fixed order and the first match wins: requested id, preferred id, role
    /// default, global default, sole active printer, then a shared printer from another terminal. A
    /// later step is queried only when every earlier one returned null, so the number of round
    /// trips grows the further the chain falls.
    /// </summary>
    public async Task<PrinterResolutionResult> ResolveAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        string? requestedPrinterId,
        string? preferredPrinterId,
        CancellationToken ct)
    {
        // (1) requested_printer_id — bu terminalin aktif yazıcıları arasında aranır; yoksa NotFound.
        if (!string.IsNullOrEmpty(requestedPrinterId))
        {
            // An explicitly requested id ends the chain either way: if that printer is inactive,
            // deleted or on another terminal, the result is NotFound and no fallback is tried.
            var requested = await GetActivePrinterAsync(conn, tenantId, branchId, terminalId, requestedPrinterId!, ct).ConfigureAwait(false);
            return requested is not null
                ? new PrinterResolutionResult(requested, PrinterResolutionOutcome.RequestedPrinter)
                : new PrinterResolutionResult(null, PrinterResolutionOutcome.NotFound);
        }

        // (2) preferred_printer_id — terminalin son kullandığı, hâlâ aktif olduğunu doğruladığı satır
        if (!string.IsNullOrEmpty(preferredPrinterId))
        {
            var preferred = await GetActivePrinterAsync(conn, tenantId, branchId, terminalId, preferredPrinterId!, ct).ConfigureAwait(false);
            // Unlike a requested id, a preferred printer that is no longer active simply falls
            // through to the role-based steps.
            if (preferred is not null)
            {
                return new PrinterResolutionResult(preferred, PrinterResolutionOutcome.PreferredPrinterStillActive);
            }
        }

        // (3) rol varsayılanı / rol etiketi, (4) genel varsayılan.
        bool isCustomerDocumentRole = CustomerDocumentRoles.Contains(role);
        // The customer-document check is used only at the sole-printer step; a role default or
        // global default found here is returned without looking at its other roles.
        var roleDefault = await FindRoleDefaultAsync(conn, tenantId, branchId, terminalId, role, ct).ConfigureAwait(false);
        if (roleDefault is not null)
        {
            return new PrinterResolutionResult(roleDefault, PrinterResolutionOutcome.RoleDefault);
        }

        // The global default is looked up on this terminal only and ignores the requested role
        // entirely.
        var globalDefault = await FindGlobalDefaultAsync(conn, tenantId, branchId, terminalId, ct).ConfigureAwait(false);
        if (globalDefault is not null)
        {
            return new PrinterResolutionResult(globalDefault, PrinterResolutionOutcome.GlobalDefault);
        }

        // (5) tek aktif yazıcı — müşteri belgesinde tek aktif yazıcı yalnız hazırlık rolündeyse kullanılmaz
        var sole = await FindSoleActivePrinterAsync(conn, tenantId, branchId, terminalId, ct).ConfigureAwait(false);
        // For a customer-document role such as SALE, a sole printer whose primary role is KITCHEN
        // and whose tags are all preparation roles, or absent, is dropped, so the job moves on to
        // the shared-printer step.
        if (isCustomerDocumentRole && sole is not null && await IsPreparationOnlyAsync(conn, sole, ct).ConfigureAwait(false))
        {
            sole = null;
        }
        if (sole is not null)
        {
            return new PrinterResolutionResult(sole, PrinterResolutionOutcome.SoleActivePrinter);
        }

        // (6) aynı şubede başka bir terminalde tanımlı, paylaşılan (is_shared) yazıcı
        var shared = await FindSharedPrinterAsync(conn, tenantId, branchId, terminalId, role, ct).ConfigureAwait(false);
        if (shared is not null)
        {
            return new PrinterResolutionResult(shared, PrinterResolutionOutcome.SharedPrinter);
        }

        // Reached when every step found nothing; unlike ResolveExplicitRoleAsync, Ambiguous is
        // never set here.
        return new PrinterResolutionResult(null, PrinterResolutionOutcome.NotFound);
    }

    /// <summary>
    /// Yalnız açık rol eşleşmesiyle çözümler: (1) bu terminalde rolün varsayılan yazıcısı; (2) bu terminalde
    /// birincil rolü ya da ek rolleri arasında bu rol bulunan tek aktif yazıcı; (3) başka terminaldeki paylaşılan
    /// yazıcı. Genel varsayılan ve tek-yazıcı yedeği kullanılmaz. Bu terminalde birden fazla aday varsa ve hiçbir
    /// yazıcı seçilemezse sonuç <see cref="PrinterResolutionResult.Ambiguous"/> olarak işaretlenir.
    /// </summary>
    public async Task<PrinterResolutionResult> ResolveExplicitRoleAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        CancellationToken ct)
    {
        // This is the same primary-role default query used by FindRoleDefaultAsync; explicit mode
        // skips the tag-only default and the global default.
        var roleDefault = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.role=@Role AND p.is_default AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Role = role },
                cancellationToken: ct)).ConfigureAwait(false);
        if (roleDefault is not null)
        {
            return new PrinterResolutionResult(roleDefault, PrinterResolutionOutcome.RoleDefault);
        }

        // Bu terminalde rolle eşleşen aktif yazıcılar; çok-rollü satırlar birden fazla gelebileceği için Id'ye göre tekilleştirilir.
        var candidates = (await conn.QueryAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.is_active AND p.deleted_at IS NULL\r\n" +
                "   AND (p.role=@Role OR EXISTS (\r\n" +
                "         SELECT 1 FROM printer_profile_roles r\r\n" +
                "         WHERE r.printer_profile_id = p.id AND r.role=@Role))",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Role = role },
                cancellationToken: ct)).ConfigureAwait(false)).GroupBy(c => c.Id).Select(g => g.First()).ToList();

        // A single active candidate, matched by primary role or by tag, is returned under the
        // RoleDefault outcome even when its is_default flag is false.
        if (candidates.Count == 1)
        {
            return new PrinterResolutionResult(candidates[0], PrinterResolutionOutcome.RoleDefault);
        }

        // Both zero and several local candidates fall through to shared printers on other
        // terminals.
        var shared = await FindSharedPrinterAsync(conn, tenantId, branchId, terminalId, role, ct).ConfigureAwait(false);
        if (shared is not null)
        {
            return new PrinterResolutionResult(shared, PrinterResolutionOutcome.SharedPrinter);
        }

        // Ambiguous is true only when two or more local candidates existed and no shared printer
        // was found; with zero candidates the result is a plain NotFound.
        return new PrinterResolutionResult(null, PrinterResolutionOutcome.NotFound) { Ambiguous = candidates.Count > 1 };
    }

    // Başka terminallerdeki paylaşılan yazıcılar: varsayılan olan, yoksa tek aday.
    private async Task<PrinterProfileRow?> FindSharedPrinterAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        CancellationToken ct)
    {
        // Matches only other terminals in the same branch; a printer qualifies through its primary
        // role or through any tag row for the role.
        var rows = (await conn.QueryAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id<>@TerminalId\r\n" +
                "   AND p.is_shared AND p.is_active AND p.deleted_at IS NULL\r\n" +
                "   AND (p.role=@Role OR EXISTS (\r\n" +
                "         SELECT 1 FROM printer_profile_roles r\r\n" +
                "         WHERE r.printer_profile_id = p.id AND r.role=@Role))",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Role = role },
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // A shared printer flagged as default wins, taking the first in query order if there are
        // several; otherwise a lone candidate is used, and two or more non-default candidates give
        // null.
        return rows.FirstOrDefault(r => r.IsDefault) ?? (rows.Count == 1 ? rows[0] : null);
    }

    private async Task<PrinterProfileRow?> GetActivePrinterAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string printerId,
        CancellationToken ct)
    {
        // Dapper's QuerySingleOrDefault returns null when no row matches and throws when more than
        // one does, so the id must identify at most one row.
        return await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.id=@Id AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Id = printerId },
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the primary-role default first, then a printer that carries the role only as a tag; a
    /// tagged printer counts as the default without checking is_default, provided it is the only
    /// one.
    /// </summary>
    private async Task<PrinterProfileRow?> FindRoleDefaultAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        CancellationToken ct)
    {
        // Primary role default first
        var primaryDefault = await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.role=@Role AND p.is_default AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Role = role },
                cancellationToken: ct)).ConfigureAwait(false);
        if (primaryDefault is not null)
        {
            return primaryDefault;
        }

        // Tag: any multi-role printer row that has the role, assume default
        var tagged = (await conn.QueryAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " JOIN printer_profile_roles r ON r.printer_profile_id = p.id\r\n" +
                " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND r.role=@Role AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, Role = role },
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

        // Single tagged printer → default; otherwise ambiguous (let caller continue to next step)
        return tagged.Count == 1 ? tagged[0] : null;
    }

    private async Task<PrinterProfileRow?> FindGlobalDefaultAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        CancellationToken ct)
    {
        // At most one active global default may exist per terminal, since more than one match
        // makes QuerySingleOrDefault throw.
        return await conn.QuerySingleOrDefaultAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.is_global_default AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId },
                cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when the primary role and every tag are preparation roles. A KITCHEN
    /// printer with no tag rows counts as preparation-only, because All over an empty sequence is
    /// true, while a KITCHEN printer tagged SALE does not.
    /// </summary>
    private static async Task<bool> IsPreparationOnlyAsync(
        IDbConnection conn,
        PrinterProfileRow printer,
        CancellationToken ct)
    {
        // Primary role must be prep role
        if (!PreparationRoles.Contains(printer.Role))
        {
            // A non-preparation primary role settles the answer without querying the tag table.
            return false;
        }

        // All tags must also be prep roles
        var tags = await conn.QueryAsync<string>(
            new CommandDefinition(
                @"SELECT role FROM printer_profile_roles WHERE printer_profile_id=@Id",
                new { Id = printer.Id },
                cancellationToken: ct)).ConfigureAwait(false);

        return tags.All(PreparationRoles.Contains);
    }

    /// <summary>
    /// Considers every active printer on this terminal regardless of role: one row returns that
    /// printer, while zero rows or two or more return null.
    /// </summary>
    private async Task<PrinterProfileRow?> FindSoleActivePrinterAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<PrinterProfileRow>(
            new CommandDefinition(
                PrintQueueService.BuildSelectPrinterSql(_dialect) + " WHERE p.tenant_id=@TenantId AND p.branch_id=@BranchId AND p.terminal_id=@TerminalId\r\n" +
                "   AND p.is_active AND p.deleted_at IS NULL",
                new { TenantId = tenantId, BranchId = branchId, TerminalId = terminalId },
                cancellationToken: ct)).ConfigureAwait(false)).ToList();

        return rows.Count == 1 ? rows[0] : null;
    }
}
