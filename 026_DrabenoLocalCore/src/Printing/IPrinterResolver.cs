using System.Data;

namespace Drabeno.LocalCore.Printing;

/// <summary>Belge rolüne göre hangi yazıcının kullanılacağını çözer.</summary>
public interface IPrinterResolver
{
    Task<PrinterResolutionResult> ResolveAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        string? requestedPrinterId,
        string? preferredPrinterId,
        CancellationToken ct);

    Task<PrinterResolutionResult> ResolveExplicitRoleAsync(
        IDbConnection conn,
        string tenantId,
        string? branchId,
        string terminalId,
        string role,
        CancellationToken ct);
}

/// <summary>Yazıcının çözümleme zincirinin hangi adımında bulunduğu.</summary>
public enum PrinterResolutionOutcome
{
    NotFound,
    RequestedPrinter,
    PreferredPrinterStillActive,
    RoleDefault,
    GlobalDefault,
    SoleActivePrinter,
    SharedPrinter,
}
