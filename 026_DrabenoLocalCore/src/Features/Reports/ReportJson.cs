/*
 * Shared JSON serializer options that write report property names in camelCase.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Features.Reports;

public static class ReportJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
