/*
 * Defines the JSON wire format for the bridge: frame type names, capability strings, size limits,
 * close codes, cancel reasons, one shared serializer configuration, and encode/decode helpers.
 * Every message is a single flat BridgeFrame envelope whose Type says which of its optional fields
 * matter, and because null properties are skipped when writing, each encoded frame carries only
 * the fields that were set. Decode turns malformed JSON, a missing type and a wrong version into
 * BridgeProtocolException, so a caller has one exception type to catch for any bad frame. Headers
 * pass through a custom converter that reads a string or an array but always writes an array, and
 * the New* factories fill in the fields each frame type uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Cloudflare Köprüsü kablo protokolü — çerçeve tipleri, yetenekler, sınırlar ve kapanış kodları.</summary>
public static class BridgeProtocol
{
    /// <summary>Protokol sürümü — farklı sürümlü çerçeve reddedilir.</summary>
    public const int Version = 1;

    /// <summary>
    /// These values travel in the "type" field; Decode only checks that the field is not blank, so
    /// a frame with an unknown type still decodes and has to be handled by whoever dispatches on
    /// Type.
    /// </summary>
    public const string Hello = "hello";
    public const string Ack = "ack";
    public const string Request = "request";
    public const string Body = "body";
    public const string Response = "response";
    public const string Cancel = "cancel";
    public const string Ping = "ping";
    public const string Pong = "pong";

    /// <summary>Garson yüzeyi.</summary>
    public const string CapabilityWaiter = "garson";

    /// <summary>Saha satış yüzeyi.</summary>
    public const string CapabilityFieldSales = "saha";

    /// <summary>Kurye yüzeyi.</summary>
    public const string CapabilityCourier = "kurye";

    /// <summary>Çerçeve gövdesi üst sınırı (sunucu doğrulaması).</summary>
    public const int MaxFrameBytes = 1024 * 1024;

    /// <summary>Sunucunun kabul ettiği üst chunk sınırı; istemci ne duyurursa duyursun bunu aşamaz.</summary>
    public const int MaxChunkBytes = 64 * 1024;

    /// <summary>Edge/sunucu close kodları — WS close kodları 4000-4999 özel aralığında.</summary>
    public const int CloseReplaced = 4000;
    public const int CloseProtocol = 4400;
    public const int CloseIdle = 4408;
    public const int CloseVersion = 4426;

    /// <summary>İstek iptal nedenleri (<see cref="BridgeFrame.Reason"/>).</summary>
    public const string ReasonClientAborted = "client_aborted";
    public const string ReasonTimeout = "timeout";
    public const string ReasonStoreError = "store_error";
    public const string ReasonTooLarge = "too_large";
    public const string ReasonShutdown = "shutdown";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read;
    /// WhenWritingNull is why most BridgeFrame fields are nullable, so NewPing(5) encodes only v,
    /// type and t. V and Type are not nullable, so they are always written.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new BridgeHeadersConverter() },
    };

    /// <summary>
    /// System.Text.Json writes the byte[] Chunk field as a base64 string, so each body chunk grows
    /// by about a third on the wire.
    /// </summary>
    public static byte[] Encode(BridgeFrame frame) => JsonSerializer.SerializeToUtf8Bytes(frame, Json);

    /// <summary>
    /// Checks run in order (parse, then type, then version), so a frame that is both untyped and of
    /// the wrong version is reported as missing its type.
    /// </summary>
    public static BridgeFrame Decode(ReadOnlySpan<byte> payload)
    {
        BridgeFrame? frame;
        try
        {
            // A payload holding the JSON literal null deserializes to a null frame without
            // throwing; the check below catches that case.
            frame = JsonSerializer.Deserialize<BridgeFrame>(payload, Json);
        }
        catch (JsonException ex)
        {
            // Also covers JsonException thrown by BridgeHeadersConverter, so a badly shaped
            // headers object surfaces as a protocol error too.
            throw new BridgeProtocolException($"Köprü çerçevesi çözülemedi: {ex.Message}");
        }
        // An absent "type" leaves the property at its string.Empty initializer, which
        // IsNullOrWhiteSpace rejects.
        if (frame is null || string.IsNullOrWhiteSpace(frame.Type))
        {
            throw new BridgeProtocolException("Köprü çerçevesinde 'type' yok.");
        }
        // Deserialization runs the property initializers, so a frame with no "v" at all gets V =
        // Version and passes; only an explicit different number, such as "v":2, is rejected.
        if (frame.V != Version)
        {
            throw new BridgeProtocolException($"Desteklenmeyen köprü protokol sürümü: {frame.V} (beklenen {Version}).");
        }
        return frame;
    }
}

/// <summary>Sabit çerçeve zarfı; bilinmeyen alanlar decode'da sessizce yok sayılır.</summary>
public sealed class BridgeFrame
{
    /// <summary>
    /// The explicit names pin the wire keys independently of the naming policy; note the short "v"
    /// and "t" keys.
    /// </summary>
    [JsonPropertyName("v")]
    public int V { get; set; } = BridgeProtocol.Version;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("installationId")]
    public string? InstallationId { get; set; }

    [JsonPropertyName("capabilities")]
    public string[]? Capabilities { get; set; }

    [JsonPropertyName("localCoreVersion")]
    public string? LocalCoreVersion { get; set; }

    /// <summary>Bu kurulum ana makine mi; hello çerçevesinde gönderilir.</summary>
    [JsonPropertyName("primary")]
    public bool? Primary { get; set; }

    [JsonPropertyName("serverTime")]
    public string? ServerTime { get; set; }

    [JsonPropertyName("pingSeconds")]
    public int? PingSeconds { get; set; }

    [JsonPropertyName("idleSeconds")]
    public int? IdleSeconds { get; set; }

    [JsonPropertyName("maxConcurrent")]
    public int? MaxConcurrent { get; set; }

    [JsonPropertyName("maxBodyBytes")]
    public long? MaxBodyBytes { get; set; }

    [JsonPropertyName("chunkBytes")]
    public int? ChunkBytes { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("surface")]
    public string? Surface { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    /// <summary>Yerel yol: <c>/garson</c>, <c>/api/v1/...</c>, <c>/assets/...</c> — asla tam URL değil.</summary>
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("query")]
    public string? Query { get; set; }

    /// <summary>Çok değerli başlıklar çok değerli kalır; başlık değerleri birleştirilmez.</summary>
    [JsonPropertyName("headers")]
    public Dictionary<string, string[]>? Headers { get; set; }

    [JsonPropertyName("hasBody")]
    public bool? HasBody { get; set; }

    /// <summary>Edge'in bildirdiği gerçek tarayıcı IP'si.</summary>
    [JsonPropertyName("clientIp")]
    public string? ClientIp { get; set; }

    /// <summary>Base64: istek, yanıt ve server push gövde chunk'ı.</summary>
    [JsonPropertyName("chunk")]
    public byte[]? Chunk { get; set; }

    [JsonPropertyName("last")]
    public bool? Last { get; set; }

    [JsonPropertyName("status")]
    public int? Status { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("t")]
    public long? T { get; set; }

    /// <summary>
    /// ToArray copies the capabilities into the frame, so later changes to the caller's sequence do
    /// not alter it; primary defaults to true when not given.
    /// </summary>
    public static BridgeFrame NewHello(string installationId, IEnumerable<string> capabilities, string localCoreVersion, bool primary = true) => new()
    {
        Type = BridgeProtocol.Hello,
        InstallationId = installationId,
        Capabilities = capabilities.ToArray(),
        Primary = primary,
        LocalCoreVersion = localCoreVersion,
    };

    /// <summary>
    /// The headers dictionary is stored by reference, so changes made to it before Encode still
    /// show up in the output.
    /// </summary>
    public static BridgeFrame NewResponse(string id, int status, Dictionary<string, string[]> headers, bool hasBody) => new()
    {
        Type = BridgeProtocol.Response,
        Id = id,
        Status = status,
        Headers = headers,
        HasBody = hasBody,
    };

    public static BridgeFrame NewBody(string id, byte[] chunk, bool last) => new()
    {
        Type = BridgeProtocol.Body,
        Id = id,
        Chunk = chunk,
        Last = last,
    };

    public static BridgeFrame NewCancel(string id, string reason) => new()
    {
        Type = BridgeProtocol.Cancel,
        Id = id,
        Reason = reason,
    };

    public static BridgeFrame NewPing(long t) => new()
    {
        Type = BridgeProtocol.Ping,
        T = t,
    };

    /// <summary>
    /// Takes a nullable t; when it is null, the t field is left out of the encoded pong.
    /// </summary>
    public static BridgeFrame NewPong(long? t) => new()
    {
        Type = BridgeProtocol.Pong,
        T = t,
    };
}

/// <summary>Protokol ihlali.</summary>
public sealed class BridgeProtocolException : Exception
{
    public BridgeProtocolException(string message)
        : base(message)
    {
    }
}

/// <summary>Başlık değerlerini dize ya da dize dizisi olarak okur; her zaman dizi olarak yazar.</summary>
internal sealed class BridgeHeadersConverter : JsonConverter<Dictionary<string, string[]>?>
{
    /// <summary>
    /// Any token other than null or an object start fails, so a headers value such as a bare string
    /// or array is rejected.
    /// </summary>
    public override Dictionary<string, string[]>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("headers nesne olmalı.");
        }
        // Keys compare case-insensitively and assignment overwrites, so
        // {"Accept":"a","accept":["b","c"]} ends up as a single entry holding ["b","c"].
        var dict = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return dict;
            }
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException("headers anahtarı bekleniyordu.");
            }
            var name = reader.GetString() ?? string.Empty;
            // Moves to the value token; only a string, an array of strings or null is accepted, so
            // nested objects and numbers are errors.
            reader.Read();
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    // A single string becomes a one-element array, so "X":"a" and "X":["a"] decode
                    // identically.
                    dict[name] = [reader.GetString() ?? string.Empty];
                    break;
                case JsonTokenType.StartArray:
                {
                    var values = new List<string>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.String)
                        {
                            throw new JsonException("headers dizi değeri dize olmalı.");
                        }
                        values.Add(reader.GetString() ?? string.Empty);
                    }
                    dict[name] = values.ToArray();
                    break;
                }
                // A null value adds no key at all, so {"X":null} decodes to an empty dictionary
                // rather than an entry with no values.
                case JsonTokenType.Null:
                    // null değerli başlık atlanır.
                    break;
                default:
                    throw new JsonException("headers değeri dize ya da dize dizisi olmalı.");
            }
        }
        // Reached only when the tokens run out before the closing brace of the headers object.
        throw new JsonException("headers nesnesi kapanmadı.");
    }

    /// <summary>
    /// Every value is written as an array, even a single one, so a header read from "a" is written
    /// back as ["a"]; WhenWritingNull leaves a null Headers property out of the output.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Dictionary<string, string[]>? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (name, values) in value!)
        {
            writer.WritePropertyName(name);
            writer.WriteStartArray();
            foreach (var v in values)
            {
                writer.WriteStringValue(v);
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}
