namespace Drabeno.LocalCore.Diagnostics;

/// <summary>Client text from POS/UI (signInDebug, shell.bootError, shell.errorBoundary).</summary>
public sealed record ClientLogRequest(
    string Source,
    string Level,
    string Message,
    string? Stack,
    string? Path,
    int? Count,
    string? AppVersion = null,
    string? RequestId = null,
    IReadOnlyList<string>? Breadcrumbs = null);
