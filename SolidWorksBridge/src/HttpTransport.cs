using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTo {
    /// <summary>
    /// The agent API of the central service over HTTP with the enrollment's bearer token. A refused
    /// request becomes a ConnectorError with its status and Retry-After; network failures stay
    /// HttpRequestException, timeouts and cancellation OperationCanceledException, an unreadable
    /// reply InvalidDataException.
    /// </summary>
    public sealed class HttpTransport : IConnectorTransport, IBackupTransport {
        readonly HttpClient client;

        public HttpTransport(string serverUrl, string token, HttpMessageHandler handler = null) {
            client = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(100) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel) {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path.TrimStart('/'));
            if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            return Send(request, cancel);
        }

        public Task<Dictionary<string, object>> Upload(string file, string kind, string jobId, string lease, CancellationToken cancel) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "v1/agent/jobs/" + Paths.SafeId(jobId) + "/artifacts?kind="
                + Uri.EscapeDataString(kind ?? "") + "&name=" + Uri.EscapeDataString(Path.GetFileName(file)));
            request.Headers.Add("X-Lease-Token", lease);
            request.Content = new ByteArrayContent(File.ReadAllBytes(file));
            return Send(request, cancel);
        }

        public Task<Dictionary<string, object>> PutChunk(string sha256, byte[] data, int count, CancellationToken cancel) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, "v1/agent/backup/chunks/" + Paths.SafeId(sha256));
            request.Content = new ByteArrayContent(data, 0, count);
            return Send(request, cancel);
        }

        /// <summary>
        /// Writes beside the destination and moves the file in only once size and SHA-256 match.
        /// </summary>
        public async Task Download(string artifactId, string destination, string sha256, long expectedSize, CancellationToken cancel) {
            using (HttpResponseMessage response = await client.GetAsync("v1/agent/artifacts/" + Paths.SafeId(artifactId), cancel)) {
                if (!response.IsSuccessStatusCode) throw await Error(response);
                byte[] data = await response.Content.ReadAsByteArrayAsync();
                string digest;
                using (SHA256 sha = SHA256.Create()) digest = BackupChunker.Hex(sha.ComputeHash(data));
                if (data.LongLength != expectedSize || !string.Equals(digest, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The downloaded artifact does not match its size and checksum.");
                string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, data);
                try { File.Move(temp, destination); } catch { File.Delete(temp); throw; }
            }
        }

        async Task<Dictionary<string, object>> Send(HttpRequestMessage request, CancellationToken cancel) {
            using (request)
            using (HttpResponseMessage response = await client.SendAsync(request, cancel)) {
                if (!response.IsSuccessStatusCode) throw await Error(response);
                string text = await response.Content.ReadAsStringAsync();
                Dictionary<string, object> reply;
                try { reply = Json.Read<Dictionary<string, object>>(text); }
                catch (Exception) { throw new InvalidDataException("The server sent a reply that is not a JSON object."); }
                return reply ?? new Dictionary<string, object>();
            }
        }

        static async Task<ConnectorError> Error(HttpResponseMessage response) {
            string detail = null;
            try { detail = Json.Str(Json.Read<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()), "error", null); } catch { }
            return Refused((int)response.StatusCode, detail, response.Headers.RetryAfter, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// The server's own error text is kept (capped), never the request, so no token reaches the
        /// message. Retry-After is seconds or a date; a past date or none gives 0.
        /// </summary>
        internal static ConnectorError Refused(int status, string detail, RetryConditionHeaderValue retryAfter, DateTimeOffset now) {
            double seconds = 0;
            if (retryAfter != null && retryAfter.Delta.HasValue) seconds = retryAfter.Delta.Value.TotalSeconds;
            else if (retryAfter != null && retryAfter.Date.HasValue) seconds = Math.Ceiling((retryAfter.Date.Value - now).TotalSeconds);
            string reason = status == 401 || status == 403 ? "The server rejected the bridge's enrollment token"
                : status == 507 ? "The server's storage is full"
                : status == 404 || status == 405 || status == 501 ? "The server does not offer this request"
                : status == 429 || status >= 500 ? "The server is busy or unavailable" : "The server refused the request";
            if (!string.IsNullOrEmpty(detail)) reason += ": " + (detail.Length > 200 ? detail.Substring(0, 200) : detail);
            return new ConnectorError(status, reason + " (HTTP " + status + ").", (int)Math.Min(int.MaxValue, Math.Max(0, seconds)));
        }

        public void Dispose() { client.Dispose(); }
    }

    /// <summary>
    /// Where the bridge's server and token come from: the enrollment's
    /// &lt;data&gt;\connector\agent-token.dpapi, UTF-8 JSON {server_url, token} sealed with
    /// ProtectedData for the current user.
    /// </summary>
    public sealed class Enrollment {
        public readonly string ServerUrl, Token;

        Enrollment(string serverUrl, string token) { ServerUrl = serverUrl; Token = token; }

        public static string FileOf(string data) { return Path.Combine(data, "connector", "agent-token.dpapi"); }

        public static Enrollment Load(string data) {
            string file = FileOf(data);
            if (!File.Exists(file)) throw new FileNotFoundException("This computer is not enrolled: " + file + " is missing.");
            Dictionary<string, object> value;
            try { value = Json.Read<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))); }
            catch (Exception) { throw new InvalidDataException("The enrollment in " + file + " cannot be read by this user; enroll this computer again."); }
            Uri url;
            string server = Json.Str(value, "server_url", ""), token = Json.Str(value, "token", "");
            if (!Uri.TryCreate(server, UriKind.Absolute, out url) || (url.Scheme != "https" && url.Scheme != "http") || token.Length == 0)
                throw new InvalidDataException("The enrollment in " + file + " names no server or token; enroll this computer again.");
            return new Enrollment(server, token);
        }

        public HttpTransport Connect() { return new HttpTransport(ServerUrl, Token); }
    }
}
