/*
 * Checks the report query string and turns it into a ReportFilterRange, or returns the first error
 * result it finds. The checks run in this order: both dates present, both parse, from before to,
 * range length, branch, terminal selection and its permission, then cashier and shift ids. The
 * branch in the result always comes from the authenticated scope, and an omitted terminal defaults
 * to the bound one.
 */
using System.Runtime.CompilerServices;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports.Models;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Features.Reports;

/// <summary>
/// query string'i doğrulayıp kapsamları bağlı kullanıcıya göre netleştirir.
/// <c>branchId</c> bağlı kullanıcının şubesiyle eşleşmiyorsa 403 döner.
/// </summary>
public static class ReportFilterParser
{
    /// <summary>
    /// <c>terminalId=all</c> "Tüm kasalar" — kasa filtresi uygulanmaz;
    /// şube görüntüleme yetkisi gerekir.
    /// </summary>
    public const string AllTerminals = "all";

    /// <summary>Geçersiz/eksik parametre ya da zaman aralığı aşımı varsa olumsuz yanıt döndürür, aksi halde <paramref name="range"/> dolar.</summary>
    public static IResult? TryParse(
        string? from,
        string? to,
        string? branchId,
        string? terminalId,
        string? cashierId,
        string? shiftId,
        AuthenticatedScope scope,
        ReportsOptions options,
        bool canViewBranch,
        out ReportFilterRange? range)
    {
        // range stays null on every failure path and is set only just before the successful
        // return.
        range = null;
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
        {
            return Invalid("'from' ve 'to' parametreleri zorunludur.");
        }

        // AssumeUniversal treats a value without an offset as UTC. A value with an explicit offset
        // keeps it, and comparisons below use the absolute instant.
        if (!TryParseIsoUtc(from, out var fromUtc))
        {
            return Invalid("'from' geçerli bir ISO 8601 tarih-saat olmalıdır (UTC veya açık ofset).");
        }
        if (!TryParseIsoUtc(to, out var toUtc))
        {
            return Invalid("'to' geçerli bir ISO 8601 tarih-saat olmalıdır (UTC veya açık ofset).");
        }
        // Equal values are rejected because the half-open interval [from, to) would be empty.
        if (fromUtc >= toUtc)
        {
            return Invalid("'from' değeri 'to' değerinden önce olmalıdır ([from, to) aralığı).");
        }
        // TotalDays is fractional. With MaxRangeDays 31, exactly 31 days passes, but 31 days and
        // one hour fails with REPORT_RANGE_TOO_LARGE.
        if ((toUtc - fromUtc).TotalDays > options.MaxRangeDays)
        {
            return Invalid($"Rapor aralığı en fazla {options.MaxRangeDays} gün olabilir.", code: "REPORT_RANGE_TOO_LARGE");
        }

        // Başka bir şube isteniyorsa 403.
        if (!TryParseOptionalUlid(branchId, "branchId", out var parsedBranchId, out var branchError)) return branchError;
        // A branch id is only compared with the scope's branch. An omitted branch is accepted and
        // the scope's branch is used.
        if (parsedBranchId is not null && !string.Equals(parsedBranchId, scope.BranchId, StringComparison.Ordinal))
        {
            return Forbidden("Bu şubeye ait rapor görüntüleme yetkiniz yok.", code: "REPORT_SCOPE_FORBIDDEN");
        }

        // bağlı kasa varsayılan ve tek başına raporlanan kapsamdır;
        // diğer kasalar yalnızca explicit + yetkili seçimle istenebilir.
        string? parsedTerminalId;
        // The "all" value is trimmed and compared case-insensitively, so " ALL " selects all
        // terminals, shown by a null terminal id.
        if (string.Equals(terminalId?.Trim(), AllTerminals, StringComparison.OrdinalIgnoreCase))
        {
            parsedTerminalId = null;
        }
        else
        {
            if (!TryParseOptionalUlid(terminalId, "terminalId", out var parsedSelectedTerminalId, out var terminalError)) return terminalError;
            // When no terminal is given, the bound terminal is used.
            parsedTerminalId = parsedSelectedTerminalId ?? scope.TerminalId;
        }
        // "Tüm kasalar" (null) dahil, bağlı kasa dışındaki her seçim şube yetkisi ister.
        if (!string.Equals(parsedTerminalId, scope.TerminalId, StringComparison.Ordinal) && !canViewBranch)
        {
            // A null id (all terminals) also differs from scope.TerminalId, so it needs
            // branch-view permission as well. Explicitly naming the bound terminal needs none.
            return Forbidden("Diğer kasaların raporlarını görme yetkiniz yok.", code: "REPORT_SCOPE_FORBIDDEN");
        }

        // Cashier and shift ids are checked only for format here, with no permission check.
        if (!TryParseOptionalUlid(cashierId, "cashierId", out var parsedCashierId, out var cashierError)) return cashierError;
        if (!TryParseOptionalUlid(shiftId, "shiftId", out var parsedShiftId, out var shiftError)) return shiftError;

        range = new ReportFilterRange(fromUtc, toUtc, scope.BranchId, parsedTerminalId, parsedCashierId, parsedShiftId);
        return null;
    }

    /// <summary>
    /// An empty or whitespace value counts as omitted: it returns true with a null id. Other values
    /// are trimmed before validation and stored trimmed.
    /// </summary>
    private static bool TryParseOptionalUlid(string? value, string paramName, out string? parsed, out IResult? error)
    {
        parsed = null;
        error = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim();
        if (!Ulid.IsValid(normalized))
        {
            error = Invalid($"'{paramName}' geçerli bir ULID(26) olmalıdır.");
            return false;
        }

        parsed = normalized;
        return true;
    }

    private static bool TryParseIsoUtc(string value, out DateTimeOffset result)
        => DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowInnerWhite,
            out result);

    /// <summary>
    /// Filter errors use 400 with REPORT_FILTER_INVALID unless a code is given.
    /// </summary>
    private static IResult Invalid(string message, string code = "REPORT_FILTER_INVALID") => Results.BadRequest(new { error = message, code });
    /// <summary>
    /// Returns a 403 status with the same error and code JSON body shape as the 400 responses.
    /// </summary>
    private static IResult Forbidden(string message, string code) => Results.Json(new { error = message, code }, statusCode: StatusCodes.Status403Forbidden);
}
