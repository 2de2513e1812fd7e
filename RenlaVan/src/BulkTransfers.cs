/*
 * Runs a background loop that polls a server for file transfer jobs for one computer and carries
 * out each one in 1 MiB pieces. Jobs with direction "to_desktop" are downloaded and written
 * through HostFileTransfers; all other jobs upload a local file after PathPolicy resolves its
 * path. Every HTTP exchange goes through Request, which adds the bearer token, honours the
 * ticket's cancellation token and caps the response size. Both directions resume from an offset:
 * the local offset for downloads and the server's received count for uploads. Per-job errors are
 * reported back to the server with a short code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Velvimex;

internal static class BulkTransfers {
    /// <summary>
    /// One piece of a transfer (1,048,576 bytes); it is also the hashing buffer size and, plus 64
    /// KiB, the largest response body Request accepts.
    /// </summary>
    private const int Chunk = 1024 * 1024;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };

    /// <summary>
    /// Takes "computer_id" from config if it is 1 to 64 letters, digits, '_' or '-'; otherwise
    /// reads and trims a file under the user profile; returns null when neither value matches,
    /// including when that file cannot be read for IO or access reasons.
    /// </summary>
    internal static string ComputerId(Dictionary<string, object> config) {
        object value; string id = config.TryGetValue("computer_id", out value) ? Convert.ToString(value) : "";
        if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,64}$")) {
            try { id = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".velvono", "SolidWorksBridge", "administrator-instance.txt")).Trim(); }
            catch (IOException) { id = ""; } catch (UnauthorizedAccessException) { id = ""; }
        }
        return Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,64}$") ? id : null;
    }
    /// <summary>
    /// A null computer id yields an already completed task, so the polling loop never starts.
    /// </summary>
    internal static Task Start(AccessPoint point, string token, string computer, string root, string bridge, HostFileTransfers files, CommandLifetime lifetime, CommandLifetime.Ticket ticket, Action<string> log) {
        return computer == null ? Task.FromResult(false) : Task.Run(() => Run(point, token, computer, root, bridge, files, lifetime, ticket, log));
    }
    private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    private static string Digest(byte[] value) { using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(value)); }
    private static Dictionary<string, object> Object(byte[] data) { return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)); }
    private static byte[] Serialize(object value) { return Encoding.UTF8.GetBytes(Json.Serialize(value)); }
    private static string Url(AccessPoint point, string computer, string suffix) { return point.Url + "/v1/transfers/host/" + computer + suffix; }
    private sealed class Reply { public byte[] Data; public string Sha; }
    /// <summary>
    /// A non-null digest marks a binary chunk: it is sent as the X-Chunk-SHA256 header with an
    /// octet-stream body, and the response's own X-Chunk-SHA256 header is returned in Sha; without
    /// it, the body is sent as JSON.
    /// </summary>
    private static Reply Request(AccessPoint point, string token, string computer, string suffix, string method, byte[] data, CancellationToken cancel, string digest = null) {
        cancel.ThrowIfCancellationRequested();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url(point, computer, suffix));
        request.Proxy = point.Proxy; request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.KeepAlive = true;
        request.Headers["Authorization"] = "Bearer " + token; request.UserAgent = "IXVONIA-Builder/3.4.16";
        if (digest != null) request.Headers["X-Chunk-SHA256"] = digest;
        // Cancelling the token aborts the in-flight request, so a blocked write or read ends
        // instead of waiting for the 30 second timeouts.
        using (CancellationTokenRegistration registration = cancel.Register(request.Abort))
        {
        if (data != null) { request.ContentType = digest == null ? "application/json" : "application/octet-stream"; request.ContentLength = data.Length; using (Stream output = request.GetRequestStream()) output.Write(data, 0, data.Length); }
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (MemoryStream body = new MemoryStream()) {
            byte[] buffer = new byte[65536]; int read;
            // The body is capped at Chunk + 65536 = 1,114,112 bytes; one byte more throws before
            // the whole response is buffered.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); body.Write(buffer, 0, read); if (body.Length > Chunk + 65536) throw new IOException("Transfer response is too large"); }
            return new Reply { Data = body.ToArray(), Sha = response.Headers["X-Chunk-SHA256"] };
        }
        }
    }
    /// <summary>
    /// Posts value as JSON to the suffix and parses the reply as a JSON object.
    /// </summary>
    private static Dictionary<string, object> Metadata(AccessPoint point, string token, string computer, string suffix, object value, CancellationToken cancel) { return Object(Request(point, token, computer, suffix, "POST", Serialize(value), cancel).Data); }
    /// <summary>
    /// Polls "/jobs" about every 3 seconds until cancelled. A failure in one job that maps to a
    /// known error code is reported, and the loop moves on to the next job. Any other failure ends
    /// the current poll and is logged at most once every 5 minutes.
    /// </summary>
    private static void Run(AccessPoint point, string token, string computer, string root, string bridge, HostFileTransfers files, CommandLifetime lifetime, CommandLifetime.Ticket ticket, Action<string> log) {
        CancellationToken cancel = ticket.Token;
        DateTime nextLog = DateTime.MinValue;
        while (!cancel.IsCancellationRequested) {
            try {
                lifetime.Execute(ticket, () => true); Dictionary<string, object> jobs = Object(Request(point, token, computer, "/jobs", "GET", null, cancel).Data);
                foreach (object value in (System.Collections.IEnumerable)jobs["transfers"]) {
                    cancel.ThrowIfCancellationRequested();
                    Dictionary<string, object> row = (Dictionary<string, object>)value;
                    // Any direction other than "to_desktop", including a missing or misspelled
                    // one, is handled as an upload.
                    try { string direction = (string)row["direction"]; if (direction == "to_desktop") Receive(point, token, computer, row, files, lifetime, ticket); else Send(point, token, computer, row, root, bridge, lifetime, ticket); }
                    catch (OperationCanceledException) { throw; } catch (UnauthorizedAccessException) { Fail(point, token, computer, row, "path-denied", cancel); }
                    catch (FileNotFoundException) { Fail(point, token, computer, row, "source-missing", cancel); }
                    catch (DirectoryNotFoundException) { Fail(point, token, computer, row, "directory-missing", cancel); }
                    catch (IOException error) {
                        // Classification relies on message text: "Downloaded chunk checksum does
                        // not match" and "Source changed during transfer" both map to
                        // integrity-or-source-changed. Unmatched IO errors are rethrown, which
                        // skips the remaining jobs in this poll.
                        if (error.Message.IndexOf("checksum", StringComparison.OrdinalIgnoreCase) >= 0 || error.Message.IndexOf("integrity", StringComparison.OrdinalIgnoreCase) >= 0 || error.Message.IndexOf("changed", StringComparison.OrdinalIgnoreCase) >= 0) Fail(point, token, computer, row, "integrity-or-source-changed", cancel);
                        else if (error.Message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0 || error.Message.IndexOf("new destination", StringComparison.OrdinalIgnoreCase) >= 0) Fail(point, token, computer, row, "destination-exists", cancel);
                        else throw;
                    }
                }
            } catch (OperationCanceledException) { return; } catch (Exception error) { if (cancel.IsCancellationRequested) return; if (DateTime.UtcNow >= nextLog) { log("File delivery will retry after connection recovery (" + error.GetType().Name + ")."); nextLog = DateTime.UtcNow.AddMinutes(5); } }
            // WaitOne returns true when cancellation is signalled during the 3 second pause, which
            // ends the loop at once.
            if (cancel.WaitHandle.WaitOne(3000)) return;
        }
    }
    /// <summary>
    /// Reports the code as {"code": ...} to "/{id}/error".
    /// </summary>
    private static void Fail(AccessPoint point, string token, string computer, Dictionary<string, object> row, string code, CancellationToken cancel) { Metadata(point, token, computer, "/" + (string)row["id"] + "/error", new { code }, cancel); }
    /// <summary>
    /// Resumes from the offset HostFileTransfers already holds for this transfer and repeats GET,
    /// verify, write and progress steps until offset reaches the declared size. The do-while runs
    /// at least once, so a zero-size transfer still writes one empty final piece.
    /// </summary>
    private static void Receive(AccessPoint point, string token, string computer, Dictionary<string, object> row, HostFileTransfers files, CommandLifetime lifetime, CommandLifetime.Ticket ticket) {
        string id = (string)row["id"]; string path = (string)row["path"]; string digest = (string)row["sha256"]; long total = Convert.ToInt64(row["size"]);
        long offset = files.FileReceived(id, path, ticket);
        do {
            lifetime.Execute(ticket, () => true); Reply reply = Request(point, token, computer, "/" + id + "/data?offset=" + offset, "GET", null, ticket.Token);
            // Each chunk's SHA-256 must equal the header digest, must not run past total, and may
            // be empty only at the end. For example, with total 2,500,000 and offset 2,097,152, a
            // 402,848-byte chunk passes and is final.
            if (Digest(reply.Data) != reply.Sha || offset + reply.Data.Length > total || (reply.Data.Length == 0 && offset < total)) throw new IOException("Downloaded chunk checksum does not match");
            bool final = offset + reply.Data.Length == total;
            files.FileWrite(new Dictionary<string, object> { {"transfer_id", id}, {"path", path}, {"offset", offset}, {"total_size", total}, {"sha256", digest}, {"data", Convert.ToBase64String(reply.Data)}, {"final", final} }, ticket);
            // The whole-file digest is sent only with the final progress report; earlier reports
            // carry a null sha256.
            offset += reply.Data.Length; Metadata(point, token, computer, "/" + id + "/progress", new { received = offset, final, sha256 = final ? digest : null }, ticket.Token);
        } while (offset < total);
    }
    /// <summary>
    /// Hashes the whole file first so the server gets the size and digest up front; the reply's
    /// "received" count then sets where uploading resumes.
    /// </summary>
    private static void Send(AccessPoint point, string token, string computer, Dictionary<string, object> row, string root, string bridge, CommandLifetime lifetime, CommandLifetime.Ticket ticket) {
        string id = (string)row["id"];
        using (PathLease source = lifetime.Execute(ticket, () => PathPolicy.Acquire((string)row["path"], root, bridge, false)))
        using (FileStream stream = lifetime.Execute(ticket, () => new FileStream(source.CanonicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))) {
            string digest;
            using (SHA256 hash = SHA256.Create()) { byte[] buffer = new byte[Chunk]; int read; while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { ticket.Token.ThrowIfCancellationRequested(); hash.TransformBlock(buffer, 0, read, buffer, 0); } hash.TransformFinalBlock(new byte[0], 0, 0); digest = Hex(hash.Hash); }
            Dictionary<string, object> start = Metadata(point, token, computer, "/" + id + "/metadata", new { size = stream.Length, sha256 = digest }, ticket.Token);
            Dictionary<string, object> transfer = (Dictionary<string, object>)start["transfer"]; long offset = Convert.ToInt64(transfer["received"]); stream.Position = offset;
            byte[] chunk = new byte[Chunk];
            while (offset < stream.Length) {
                // Reads the smaller of one chunk or the bytes left, e.g. 452,000 bytes when
                // 452,000 remain.
                lifetime.Execute(ticket, () => true); int used = 0; int wanted = (int)Math.Min(Chunk, stream.Length - offset);
                // Hitting end of file before the expected length means the file shrank after
                // hashing; this throws an error that the loop reports as
                // integrity-or-source-changed.
                while (used < wanted) { int value = stream.Read(chunk, used, wanted - used); if (value == 0) throw new IOException("Source changed during transfer"); used += value; }
                // A full read sends the shared buffer as is; a short last piece is copied so only
                // the bytes read are hashed and sent.
                byte[] piece = chunk; if (used != chunk.Length) { piece = new byte[used]; Array.Copy(chunk, piece, used); }
                Dictionary<string, object> acknowledged = Object(Request(point, token, computer, "/" + id + "/data?offset=" + offset, "PUT", piece, ticket.Token, Digest(piece)).Data);
                // The next offset comes from the server's acknowledged count rather than offset +
                // used, so a partly accepted piece is sent again from that point.
                offset = Convert.ToInt64(((Dictionary<string, object>)acknowledged["transfer"])["received"]); stream.Position = offset;
            }
            // Sent only after every byte has been acknowledged.
            Metadata(point, token, computer, "/" + id + "/commit", new { }, ticket.Token);
        }
    }
}
