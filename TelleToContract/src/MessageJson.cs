using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleTo.Contract
{
    /// <summary>
    /// Serializer/parser pair for the contract's messages: fields in declaration order,
    /// no indentation, UTF-8 without BOM that throws on invalid input.
    /// </summary>
    public static class MessageJson
    {
        /// <summary>
        /// Decoding throws on malformed UTF-8, so Parse(byte[]) fails instead of substituting
        /// replacement characters.
        /// </summary>
        public static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false, throwOnInvalidBytes: true);

        /// <summary>
        /// Null, 0 and false are written unless a property opts out. Symbol writes NaN and the
        /// infinities as bare NaN and Infinity tokens.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture
        };

        // Duplicate property names are rejected; comments are skipped.
        private static readonly JsonLoadSettings ParseSettings = new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Ignore
        };

        public static string Serialize(LinkMessage message)
        {
            return JsonConvert.SerializeObject(message, Settings);
        }

        public static byte[] SerializeToBytes(LinkMessage message)
        {
            return Utf8NoBom.GetBytes(Serialize(message));
        }

        /// <summary>The message as the parsed JSON object it serializes to.</summary>
        public static JObject ToToken(LinkMessage message)
        {
            // Goes through text so that the token reflects the Order values and the per-property
            // null handling. The cast holds because every message writes an object.
            return (JObject)Parse(Serialize(message));
        }

        /// <summary>Parse a single JSON value; trailing content is rejected.</summary>
        public static JToken Parse(string json)
        {
            using (var sr = new StringReader(json))
            using (var reader = new JsonTextReader(sr))
            {
                // Timestamps stay strings; floats parse as double.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                var token = JToken.ReadFrom(reader, ParseSettings);
                // Read returns true only if another token follows. Trailing whitespace alone
                // leaves it false.
                if (reader.Read()) throw new JsonReaderException("trailing content after the JSON value");
                return token;
            }
        }

        public static JToken Parse(byte[] utf8)
        {
            return Parse(Utf8NoBom.GetString(utf8));
        }

        /// <summary>Compact re-serialization of a parsed token.</summary>
        public static byte[] ToBytes(JToken token)
        {
            return Utf8NoBom.GetBytes(token.ToString(Formatting.None));
        }

        // ---- timestamps ----
        // UTC, second precision, 'Z' suffix.
        public static string Timestamp(DateTime utc)
        {
            // Fractions are cut off, not rounded. A DateTime of Unspecified kind is treated as
            // local before the conversion.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// On success the result has Kind Utc. Null or any other form returns false.
        /// </summary>
        public static bool TryParseTimestamp(string s, out DateTime utc)
        {
            // Accepts the Z form with up to three fraction digits.
            return DateTime.TryParseExact(
                s,
                new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.f'Z'", "yyyy-MM-dd'T'HH:mm:ss.ff'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out utc);
        }
    }
}
