/*
 * Wraps one serial message from the device. Parse keeps the raw text; when it is a JSON object, it
 * copies the properties into a case-insensitive dictionary and lifts common fields into nullable
 * typed properties. If parsing fails or the text is not an object, Parsed stays false and only
 * Type and Raw are set. IsCancelledOnDevice later checks the kept fields against the strict shape
 * of a cancellation made on the device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge
{
    /// <summary>
    /// Token POS'un seri porta gönderdiği bir mesajın ham JSON'unu olduğu gibi
    /// saklayan ve temel alanlarını okuyan sınıf.
    /// </summary>
    public sealed class TokenSerialMessage
    {
        private const string CancelledPrefix = "CANCELLED bnk:";

        public int Type { get; set; }
        public string Raw { get; set; } = string.Empty;

        public string? BasketId { get; set; }
        public int? Status { get; set; }
        public long? ReceiptNo { get; set; }
        public long? ZNo { get; set; }
        public string? Uuid { get; set; }
        public string? Message { get; set; }

        public bool Parsed { get; set; }
        private Dictionary<string, JToken?>? _fields;

        /// <summary>
        /// Mesajın cihazda iptal edilmiş bir sepeti bildirip bildirmediğini denetler:
        /// status ve documentType -1, receiptNo yok ya da 0, UUID/invoiceID boş,
        /// paymentItems yok ya da boş, message "CANCELLED bnk:" ile başlar ve her
        /// kayıtta code 2'dir.
        /// </summary>
        public bool IsCancelledOnDevice()
        {
            // Messages that were not parsed as JSON objects are never treated as cancellations.
            if (!Parsed || _fields is not { } f) return false;
            // Needs a real JSON integer: a numeric string such as "-1", or a float, fails.
            static bool IsInteger(Dictionary<string, JToken?> m, string k, long expected)
                => m.TryGetValue(k, out var t) && t?.Type == JTokenType.Integer && (long)t! == expected;
            // Passes when the key is absent, JSON null or an empty string; a whitespace-only
            // string fails.
            static bool IsAbsentOrEmptyString(Dictionary<string, JToken?> m, string k)
                => !m.TryGetValue(k, out var t) || t?.Type == JTokenType.Null || (t?.Type == JTokenType.String && string.IsNullOrEmpty((string)t!));
            if (!IsInteger(f, "status", -1) || !IsInteger(f, "documentType", -1)) return false;
            // receiptNo may be absent or null; otherwise it must be the integer 0.
            if (f.TryGetValue("receiptNo", out var r) && r is not { Type: JTokenType.Null })
            {
                if (r.Type != JTokenType.Integer || (long)r! != 0) return false;
            }

            if (!IsAbsentOrEmptyString(f, "UUID") || !IsAbsentOrEmptyString(f, "invoiceID")) return false;
            // paymentItems may be absent or null; otherwise it must be an empty array.
            if (f.TryGetValue("paymentItems", out var p) && p is not { Type: JTokenType.Null })
            {
                if (p is not JArray a || a.Count != 0) return false;
            }

            // The message must be a JSON string; it is trimmed, then the prefix is matched
            // ordinally, so the match is case-sensitive.
            if (!f.TryGetValue("message", out var msg) || msg?.Type != JTokenType.String) return false;
            var text = ((string?)msg ?? string.Empty).Trim();
            if (!text.StartsWith(CancelledPrefix, StringComparison.Ordinal)) return false;
            JArray bnk;
            try
            {
                // The text after the prefix must parse as a JSON array; an object or scalar
                // returns false, and malformed JSON is caught below.
                if (JToken.Parse(text.Substring(CancelledPrefix.Length)) is not JArray parsed) return false;
                bnk = parsed;
            }
            catch (JsonException)
            {
                return false;
            }
            // An empty list does not count as a cancellation.
            if (bnk.Count == 0) return false;
            foreach (var token in bnk)
            {
                if (token is not JObject o) return false;
                var codes = o.Properties().Where(prop => string.Equals(prop.Name, "code", StringComparison.OrdinalIgnoreCase)).ToList();
                // JObject names are case-sensitive, so "code" and "Code" could both appear.
                // Exactly one such property with integer value 2 is required: [{"code":2,"id":0}]
                // passes, [{"code":2},{"code":1}] fails.
                if (codes.Count != 1 || codes[0].Value.Type != JTokenType.Integer || (long)codes[0].Value != 2) return false;
            }

            return true;
        }

        public static TokenSerialMessage Parse(int type, string? value)
        {
            // Null becomes an empty Raw; null, empty or whitespace input returns with Parsed
            // false.
            var msg = new TokenSerialMessage { Type = type, Raw = value ?? string.Empty };
            if (string.IsNullOrWhiteSpace(value)) return msg;

            try
            {
                // Valid JSON that is not an object, such as an array or a number, is returned
                // unparsed.
                if (JToken.Parse(value!) is not JObject o)
                    return msg;
                var f = new Dictionary<string, JToken?>(StringComparer.OrdinalIgnoreCase);
                // With case-insensitive keys, a later property whose name differs only in case
                // overwrites the earlier one.
                foreach (var prop in o.Properties()) f[prop.Name] = prop.Value;
                msg.BasketId = Str(f, "basketID");
                msg.Status = Int(f, "status");
                msg.ReceiptNo = Long(f, "receiptNo");
                msg.ZNo = Long(f, "zNo");
                msg.Uuid = Str(f, "UUID");
                msg.Message = Str(f, "message");
                msg._fields = f;
                // Parsed is set last, so only a complete pass marks the message parsed; exceptions
                // other than JsonException propagate.
                msg.Parsed = true;
            }
            catch (JsonException)
            {
            }

            return msg;
        }
        /// <summary>
        /// Any present, non-null value is turned into text, so a numeric basketID of 42 gives "42".
        /// </summary>
        private static string? Str(Dictionary<string, JToken?> m, string k)
            => m.TryGetValue(k, out var t) && t?.Type != JTokenType.Null
                ? Convert.ToString(t, CultureInfo.InvariantCulture)
                : null;
        /// <summary>
        /// Accepts integer or float tokens, then parses their invariant text as an integer, so 5.5
        /// or a value beyond the int range gives null.
        /// </summary>
        private static int? Int(Dictionary<string, JToken?> m, string k)
            => m.TryGetValue(k, out var t) && t?.Type is JTokenType.Integer or JTokenType.Float
               && int.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : null;
        /// <summary>
        /// Same rule as Int with the long range: a fractional value or an out-of-range number gives
        /// null.
        /// </summary>
        private static long? Long(Dictionary<string, JToken?> m, string k)
            => m.TryGetValue(k, out var t) && t?.Type is JTokenType.Integer or JTokenType.Float
               && long.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : null;
    }
}
