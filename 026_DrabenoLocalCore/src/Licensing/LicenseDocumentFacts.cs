/*
 * Turns a license document JSON string into an edition and an optional user cap. Read deserializes
 * the text into LicenseDocumentPayload with web defaults. It returns Default, premium with no cap,
 * when the text is blank, malformed, JSON null or below schema version 2. Edition becomes smart or
 * premium, and users.max comes from effectiveLimits when that key exists there, otherwise from
 * limits.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.Licensing;

public sealed record LicenseDocumentFacts(string Edition, int? UsersMax)
{
    public const string Premium = "premium";
    public const string Smart = "smart";
    public const string UsersMaxKey = "users.max";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static LicenseDocumentFacts Default { get; } = new(Premium, null);

    public bool IsSmart => string.Equals(Edition, Smart, StringComparison.Ordinal);

    /// <summary>
    /// A premium document yields no cap here even when UsersMax holds a number.
    /// </summary>
    public int? EnforcedUsersMax => IsSmart ? UsersMax : null;

    public static LicenseDocumentFacts Read(string? documentJson)
    {
        if (string.IsNullOrWhiteSpace(documentJson))
        {
            return Default;
        }

        LicenseDocumentPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseDocumentPayload>(documentJson, JsonOptions);
        }
        catch (JsonException)
        {
            return Default;
        }

        if (payload is null || payload.SchemaVersion < 2)
        {
            return Default;
        }

        // The edition text is trimmed and compared without case, so " Smart " gives smart, while
        // null or any other text falls back to premium.
        var edition = string.Equals(payload.Edition?.Trim(), Smart, StringComparison.OrdinalIgnoreCase)
            ? Smart
            : Premium;

        // The key's presence decides, not its value: users.max set to {"unlimited": true} in
        // effectiveLimits gives null, and limits is never consulted.
        var usersMax = HasLimit(payload.EffectiveLimits, UsersMaxKey)
            ? ReadLimit(payload.EffectiveLimits, UsersMaxKey)
            : ReadLimit(payload.Limits, UsersMaxKey);

        return new LicenseDocumentFacts(edition, usersMax);
    }

    private static bool HasLimit(JsonElement? limits, string code)
    {
        return limits is { ValueKind: JsonValueKind.Object } element
               && element.TryGetProperty(code, out _);
    }

    /// <summary>
    /// Accepts a bare integer or an object with a value member. Unlimited true, a missing key, a
    /// fraction, a negative or a number beyond int range all give null, so 5 and {"value": 5} both
    /// read as 5.
    /// </summary>
    internal static int? ReadLimit(JsonElement? limits, string code)
    {
        if (limits is not { ValueKind: JsonValueKind.Object } root
            || !root.TryGetProperty(code, out var limit))
        {
            return null;
        }

        switch (limit.ValueKind)
        {
            case JsonValueKind.Object:
                if (limit.TryGetProperty("unlimited", out var unlimited)
                    && unlimited.ValueKind == JsonValueKind.True)
                {
                    return null;
                }

                if (!limit.TryGetProperty("value", out var value)
                    || value.ValueKind != JsonValueKind.Number
                    || !value.TryGetInt32(out var objectSeatCount)
                    || objectSeatCount < 0)
                {
                    return null;
                }

                return objectSeatCount;
            case JsonValueKind.Number:
                if (!limit.TryGetInt32(out var seatCount) || seatCount < 0)
                {
                    return null;
                }

                return seatCount;
            default:
                return null;
        }
    }
}
