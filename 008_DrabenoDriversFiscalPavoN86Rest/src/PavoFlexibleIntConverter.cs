/*
 * Converts a nullable int that the device may send as a JSON number, a numeric string or null, and
 * writes it back as a plain number or null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Reads an integer the device may send as a number, as a numeric string or as null/empty.
/// </summary>
public sealed class PavoFlexibleIntConverter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                // A number that does not fit Int32, such as 12.7, is read as decimal and truncated
                // toward zero, giving 12.
                return reader.TryGetInt32(out var number) ? number : (int)reader.GetDecimal();
            case JsonTokenType.String:
                var text = reader.GetString();
                // A string that does not parse, including empty or whitespace-only text, becomes
                // null instead of raising an error; "42" gives 42.
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            default:
                // Booleans, objects and arrays are rejected.
                throw new JsonException("ErrorCode sayı ya da metin olmalı.");
        }
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteNumberValue(value.Value);
    }
}
