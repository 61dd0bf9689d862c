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

    /// <summary>Çekirdek hatayı HTTP sonucuna çevirir; sürüm çakışması güncel sürümü de taşır.</summary>
    public static IResult Map(this InventoryCoreFailure failure) => failure.Kind switch
    {
        InventoryCoreFailureKind.NotFound => Results.NotFound(new { message = failure.Message, code = failure.Code }),
        InventoryCoreFailureKind.Forbidden => Results.Json(new { message = failure.Message, code = failure.Code }, statusCode: StatusCodes.Status403Forbidden),
        InventoryCoreFailureKind.Conflict => Results.Conflict(new { message = failure.Message, code = failure.Code }),
        InventoryCoreFailureKind.VersionConflict => Results.Conflict(new { message = failure.Message, code = failure.Code, currentVersion = failure.CurrentVersion }),
        _ => Results.BadRequest(new { message = failure.Message, code = failure.Code }),
    };
}
