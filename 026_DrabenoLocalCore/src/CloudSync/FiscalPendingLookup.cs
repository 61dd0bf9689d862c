namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// <see cref="FiscalPendingCountCache"/> okuma snapshot'ı: isabet, sayı, okuma anı ve
/// tenant üretim sayacı.
/// </summary>
public readonly record struct FiscalPendingLookup(
    string TenantId, string BranchId, bool Hit, long Count,
    DateTimeOffset At, long Generation);
