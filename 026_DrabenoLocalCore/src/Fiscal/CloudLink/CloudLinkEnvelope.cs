using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// CloudLink response envelope:
///   { "result":"SUCCESS|PASS|FAIL|ERROR", "data":{...}, "metadata":{"instance","timestamp"} }
/// HTTP status is always 200 (the code lives in `result`); ERROR carries code/title/description
/// instead of data.
/// </summary>
public static class CloudLinkEnvelope
{
    private static object Metadata(DateTimeOffset now, string? instance)
    {
        // When instance is null, the key is left out entirely rather than written as null.
        return instance is not null
            ? new { instance, timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ") }
            : new { timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ") };
    }

    /// <summary>SUCCESS envelope with a typed data payload.</summary>
    public static IResult Success(object data, DateTimeOffset now, string? instance = null) =>
        Results.Json(new { result = "SUCCESS", data, metadata = Metadata(now, instance) }, statusCode: 200);

    /// <summary>PASS envelope, metadata only, no data.</summary>
    public static IResult Pass(DateTimeOffset now, string? instance = null) =>
        Results.Json(new { result = "PASS", metadata = Metadata(now, instance) }, statusCode: 200);

    /// <summary>FAIL envelope, metadata only.</summary>
    public static IResult Fail(DateTimeOffset now, string? instance = null) =>
        Results.Json(new { result = "FAIL", metadata = Metadata(now, instance) }, statusCode: 200);

    /// <summary>
    /// ERROR envelope: fault with code, title and description plus metadata, no data. HTTP stays 200.
    /// </summary>
    public static IResult Error(string code, string title, string description,
        DateTimeOffset now, string? instance = null) =>
        Results.Json(new
        {
            result = "ERROR",
            error = new { code, title, description },
            metadata = Metadata(now, instance),
        }, statusCode: 200);
}
