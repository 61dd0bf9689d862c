/*
 * Records for the terminal picker: the id-name rows returned by the query, and a response carrying
 * branch permission, the current terminal and a per-item IsCurrent flag.
 */
namespace Drabeno.LocalCore.Features.Reports;

public sealed record ReportTerminalOption(string Id, string Name);

public sealed record ReportTerminalsResponse(
    bool CanViewBranch,
    string CurrentTerminalId,
    IReadOnlyList<ReportTerminalItem> Terminals);

public sealed record ReportTerminalItem(string Id, string Name, bool IsCurrent);
