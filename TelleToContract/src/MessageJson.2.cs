using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleTo.Contract
{
    /// <summary>
    /// The wire JSON's ONE notation and its ONE parse/emit setup — shared by the envelope
    /// serializer and the decoders, so the two can never drift apart.
    ///
    /// Duplicate keys are an error at parse time and trailing content after the value is rejected.
    /// </summary>
    public static class MessageJson
    {
        /// <summary>UTF-8 without BOM, throwing on invalid bytes.</summary>
        public static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false, throwOnInvalidBytes: true);

        /// <summary>
        /// Null and default values are always written, so every property appears on the wire even
        /// when unset.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
        };

        /// <summary>
        /// Comments are skipped at parse time, so JSON carrying comments is still accepted.
        /// </summary>
        private static readonly JsonLoadSettings ParseSettings = new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Ignore,
        };

        /// <summary>Envelope → compact JSON text.</summary>
        public static string Serialize(LinkMessage message) =>
            JsonConvert.SerializeObject(message, Settings);

        /// <summary>Envelope → the exact UTF-8 bytes the mod will put on the wire (no BOM, no trailing newline).</summary>
        public static byte[] SerializeToBytes(LinkMessage message) =>
            Utf8NoBom.GetBytes(Serialize(message));

        /// <summary>
        /// Round-trips through text so the token matches what a receiver would parse, including the
        /// duplicate-key and trailing-content checks.
        /// </summary>
        public static JObject ToToken(LinkMessage message) =>
            (JObject)Parse(Serialize(message));

        /// <summary>
        /// JSON text → JToken with the contract's notation enforced at the parse: duplicate keys are an
        /// error rather than last-one-wins, dates stay strings, floats parse as Double, and any content
        /// after the value is rejected.
        /// </summary>
        public static JToken Parse(string json)
        {
            using (var stringReader = new StringReader(json))
            using (var reader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                // Both settings are needed: the reader keeps dates as strings, and ParseSettings
                // makes duplicate keys an error.
                var token = JToken.ReadFrom(reader, ParseSettings);
                // Any further token, such as a second top-level value, fails the whole parse.
                if (reader.Read())
                    throw new JsonReaderException("trailing content after the JSON value");
                return token;
            }
        }

        /// <summary>
        /// Invalid UTF-8 throws from GetString, before parsing starts; a leading BOM is not
        /// stripped and reaches the parser as a character.
        /// </summary>
        public static JToken Parse(byte[] utf8) => Parse(Utf8NoBom.GetString(utf8));

        /// <summary>JToken → the exact UTF-8 bytes the transport will send.</summary>
        public static byte[] ToBytes(JToken token) =>
            Utf8NoBom.GetBytes(token.ToString(Formatting.None));

        /// <summary>The wire timestamp form: UTC ISO-8601 with second precision and a literal Z.</summary>
        public static string Timestamp(DateTime utc) =>
            utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>Parse of a wire timestamp (<c>YYYY-MM-DDTHH:MM:SSZ</c>, optionally with up to three fraction digits). Non-throwing.</summary>
        public static bool TryParseTimestamp(string s, out DateTime utc) => DateTime.TryParseExact(s,
              new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.f'Z'", "yyyy-MM-dd'T'HH:mm:ss.ff'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" }, CultureInfo.InvariantCulture,
              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }
}
