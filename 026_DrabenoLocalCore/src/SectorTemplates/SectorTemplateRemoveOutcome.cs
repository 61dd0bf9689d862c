using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Kaldırma çıktısı. <see cref="Failure"/> dolu ise çağıran IResult'u doğrudan döner;
/// <see cref="Response"/> dolu ise 200 body olarak serialize edilir.
/// </summary>
public sealed record SectorTemplateRemoveOutcome(SectorTemplateRemoveResponse? Response, IResult? Failure);
