/*
 * Pairs a success flag with the ASP.NET Core IResult for the response.
 */
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.SectorTemplates;

public sealed record SectorTemplateImportOutcome(bool Success, IResult Result);
