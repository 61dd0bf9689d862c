namespace Drabeno.LocalCore.Warehouses;

/// <summary>Envanter çekirdek işleminin sonucu: ya değer ya da <see cref="InventoryCoreFailure"/>.</summary>
public sealed record InventoryCoreResult<T>(T? Value, InventoryCoreFailure? Failure)
{
    public bool Success => Failure is null;

    public static InventoryCoreResult<T> Ok(T value) => new(value, null);

    public static implicit operator InventoryCoreResult<T>(InventoryCoreFailure failure) => new(default, failure);
}

public static class InventoryCoreHttp
{
    /// <summary>Beklenen sürüm verilmişse güncel sürümle aynı olmalı; değilse sürüm çakışması döner.</summary>
    public static InventoryCoreFailure? CheckVersion(long? expectedVersion, long currentVersion, string entityLabel) =>
        expectedVersion is { } expected && expected != currentVersion
            ? InventoryCoreFailure.VersionConflict(entityLabel, currentVersion)
            : null;
}
