using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

#region legacy loyalty contracts

/// <summary>
/// Any enum is converted through its EnumMember value, falling back to the field name.
/// </summary>
public sealed class EnumMemberJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert))!;

    private sealed class Converter<T> : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// This must be declared before FromWire. Static initializers run in textual order, and
        /// Build fills this map.
        /// </summary>
        private static readonly ConcurrentDictionary<T, string> ToWire = new();
        private static readonly Dictionary<string, T> FromWire = Build();

        private static Dictionary<string, T> Build()
        {
            // Reads are case-insensitive and accept both the EnumMember value and the field name.
            // The indexer lets an EnumMember value override, while TryAdd never replaces an
            // existing entry.
            var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var value = (T)f.GetValue(null)!;
                var name = f.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? f.Name;
                map[name] = value;
                map.TryAdd(f.Name, value);
                ToWire[value] = name;
            }
            return map;
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers and null throw, with empty quotes in the message.
            var s = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            if (s is not null && FromWire.TryGetValue(s, out var v)) return v;
            throw new JsonException($"{typeof(T).Name}: bilinmeyen değer '{s}'.");
        }

        /// <summary>
        /// Undeclared values, such as combined flags, fall back to ToString.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(ToWire.TryGetValue(value, out var s) ? s : value.ToString());
    }
}

#endregion legacy loyalty contracts
