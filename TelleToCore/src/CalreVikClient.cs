/*
 * Sends uploads over HTTP and turns each outcome into an UploadResult. PostMessageAsync builds a
 * JSON body, gzipped when the settings ask for it, and PutBlobAsync sends raw PNG bytes. Both hand
 * their request to SendAsync with their own timeout. SendAsync reads the bearer token from the
 * caller's delegate on every send, bounds the request with a linked cancellation source, and fills
 * the result from the status code, Retry-After and ParseBody. Exceptions raised during the send
 * come back as status 0 with code "timeout" or "network"; an exception from the token delegate
 * itself propagates.
 */
namespace TelleTo.Core
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Outcome of one send. ParseBody fills Code, Message and Issues from the body, and the status
    /// line decides Success.
    /// </summary>
    public sealed class UploadResult
    {
        public int StatusCode;          // 0 = transport failure, nothing reached the server
        public string Code;             // status, code or error from the response body
        public string Message;
        public int RetryAfterSeconds;   // from Retry-After when present
        public string Issues;           // "path:code, path:code" when available

        public bool TransportError => StatusCode == 0;
        /// <summary>
        /// Only 200 to 299 counts as success, so 204 does and a 304 redirect status does not.
        /// </summary>
        public bool Success => StatusCode >= 200 && StatusCode < 300;

        /// <summary>
        /// For example, status 422 with code "invalid", an empty message and issues "a:b" prints as
        /// "422 invalid [a:b]".
        /// </summary>
        public override string ToString()
            => StatusCode == 0
                ? "transport error: " + Message
                : StatusCode + " " + Code + (string.IsNullOrEmpty(Message) ? "" : " " + Message)
                    + (string.IsNullOrEmpty(Issues) ? "" : " [" + Issues + "]");
    }

    /// <summary>
    /// Both paths are appended to BaseUrl after its trailing slashes are trimmed. Their {kind} and
    /// {sha256} placeholders are filled by plain string replacement.
    /// </summary>
    public sealed class ClientSettings
    {
        public string BaseUrl;                                 // e.g. https://ledger.example
        public string MessagesPath = "/api/plugins/valheim/link/messages/{kind}";
        public string BlobsPath = "/api/plugins/valheim/link/blobs/{sha256}";
        public bool Gzip = true;
        /// <summary>
        /// These timeouts are enforced per request by SendAsync's cancellation source, not by
        /// HttpClient.Timeout.
        /// </summary>
        public TimeSpan MessageTimeout = TimeSpan.FromSeconds(30);
        public TimeSpan BlobTimeout = TimeSpan.FromSeconds(120);
        public string UserAgent = "TelleTo";
    }

    /// <summary>
    /// HTTP transport for the valheim-link plugin: POSTs JSON messages (optionally gzipped) and
    /// PUTs referenced PNG blobs by their SHA-256.
    ///
    /// 2xx is stored; Retry-After is surfaced via <see cref="UploadResult.RetryAfterSeconds"/>;
    /// timeouts and transport failures come back with status 0. Retrying is the caller's decision.
    ///
    /// Auth: Authorization: Bearer with the token supplied by the caller.
    /// </summary>
    public sealed class CalreVikClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly ClientSettings _s;
        private readonly Func<string> _token;

        /// <summary>
        /// A supplied handler goes to the HttpClient constructor, which disposes it along with the
        /// client in Dispose.
        /// </summary>
        public CalreVikClient(ClientSettings settings, Func<string> token, HttpMessageHandler handler = null)
        {
            _s = settings;
            _token = token;
            // The OR adds TLS 1.2 to the process-wide protocol set without dropping protocols that
            // are already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { /* newer targets negotiate 1.2 by default */ }
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Set to infinite so that only the per-call cancellation source applies, letting
            // messages and blobs use different limits.
            _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;   // per-request cts below
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(_s.UserAgent);
        }

        /// <summary>
        /// A BaseUrl ending in one or more slashes loses them, so the path's leading slash is the
        /// only one between the two parts.
        /// </summary>
        public string MessageUrl(string kind) => _s.BaseUrl.TrimEnd('/') + _s.MessagesPath.Replace("{kind}", kind);
        public string BlobUrl(string sha256) => _s.BaseUrl.TrimEnd('/') + _s.BlobsPath.Replace("{sha256}", sha256);

        /// <param name="json">UTF-8 bytes of a message.</param>
        public Task<UploadResult> PostMessageAsync(string kind, byte[] json, CancellationToken ct = default(CancellationToken))
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, MessageUrl(kind));
            byte[] body = json;
            if (_s.Gzip)
            {
                // The GZipStream must be disposed before ToArray so that its final block and
                // footer are written. leaveOpen keeps the MemoryStream readable after that.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                        gz.Write(json, 0, json.Length);
                    body = ms.ToArray();
                }
            }
            ByteArrayContent content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            // The JSON content type stays, and Content-Encoding tells the receiver to inflate the
            // body before reading it.
            if (_s.Gzip) content.Headers.ContentEncoding.Add("gzip");
            req.Content = content;
            return SendAsync(req, _s.MessageTimeout, ct);
        }

        public Task<UploadResult> PutBlobAsync(string sha256, byte[] png, CancellationToken ct = default(CancellationToken))
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, BlobUrl(sha256));
            ByteArrayContent content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            req.Content = content;
            return SendAsync(req, _s.BlobTimeout, ct);
        }

        private async Task<UploadResult> SendAsync(HttpRequestMessage req, TimeSpan timeout, CancellationToken ct)
        {
            // The token is fetched per send, so a token that changes between calls is picked up. A
            // null token is sent as an empty bearer value.
            string token = _token() ?? "";
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The linked source fires either on the caller's token or once the timeout has
            // elapsed.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(timeout);
                try
                {
                    // ResponseContentRead buffers the whole response inside the same timeout
                    // window.
                    using (HttpResponseMessage res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                    {
                        UploadResult result = new UploadResult { StatusCode = (int)res.StatusCode };
                        // Only the delta form of Retry-After is read, so a date form leaves 0. A
                        // delta is rounded up, for example 1.2 seconds becomes 2.
                        if (res.Headers.RetryAfter != null && res.Headers.RetryAfter.Delta.HasValue)
                            result.RetryAfterSeconds = (int)Math.Ceiling(res.Headers.RetryAfter.Delta.Value.TotalSeconds);
                        string body = res.Content == null ? "" : await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ParseBody(body, result);
                        return result;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter treats a cancellation as a timeout only when the caller's token
                    // is not cancelled. For example, a 30 second limit reports "no response within
                    // 30s". A cancellation by the caller falls through to the next handler.
                    return new UploadResult { StatusCode = 0, Code = "timeout", Message = string.Format("no response within {0:0}s", timeout.TotalSeconds) };
                }
                catch (Exception e)
                {
                    // Wrapped exceptions are unwound to the innermost one so that the underlying
                    // cause is reported, cut to 200 characters.
                    return new UploadResult { StatusCode = 0, Code = "network", Message = Truncate(Innermost(e).Message, 200) };
                }
            }
        }

        // Status is authoritative (2xx / Retry-After). Body fields are recorded verbatim when present.
        private static void ParseBody(string text, UploadResult r)
        {
            // An empty body still yields a code: 204 gives "ok" and 500 gives "no_body".
            if (string.IsNullOrWhiteSpace(text))
            {
                r.Code = r.Success ? "ok" : "no_body";
                return;
            }
            try
            {
                JObject j = JObject.Parse(text);
                // The first non-null of status, code and error wins. For example, {"error":"bad"}
                // on a 400 gives "bad". A numeric value is converted to its text.
                r.Code = (string)(j["status"] as JValue) ?? (string)(j["code"] as JValue) ?? (string)(j["error"] as JValue) ?? (r.Success ? "ok" : "unknown");
                r.Message = Truncate((string)(j["message"] as JValue), 200);
                JArray issues = j["issues"] as JArray;
                if (issues != null)
                {
                    System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                    foreach (JToken t in issues)
                    {
                        JObject o = t as JObject;
                        // Entries that are not objects are skipped. An entry without a path still
                        // contributes ":code".
                        if (o != null) parts.Add((string)o["path"] + ":" + (string)o["code"]);
                    }
                    if (parts.Count > 0) r.Issues = string.Join(", ", parts.ToArray());
                }
                JArray missing = j["missingBlobs"] as JArray;
                // Only the count is kept. Three missing blobs append " missingBlobs=3", with its
                // leading space even when there is no message.
                if (missing != null && missing.Count > 0)
                    r.Message = (r.Message ?? "") + string.Format(" missingBlobs={0}", missing.Count);
            }
            catch (Exception)
            {
                // A body that is not a JSON object, such as an array or HTML, lands here. A 2xx
                // still reads "ok", and the first 120 characters of the raw text become the
                // message.
                r.Code = r.Success ? "ok" : "unparseable";
                r.Message = Truncate(text, 120);
            }
        }

        private static Exception Innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        private static string Truncate(string s, int max)
        {
            if (s == null) return null;
            // A 250-character string becomes its first 200 characters plus "…", 201 characters in
            // all.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
