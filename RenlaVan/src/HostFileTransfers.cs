using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Files sent to and read from this computer in chunks. An upload is staged beside its target as
/// "&lt;target&gt;.ixvonia-&lt;id&gt;.part", so its offset survives a restart, and is published by
/// a rename only once the whole file matches its SHA-256. Paths go through PathPolicy, and every
/// call through the command lifetime.
/// </summary>
internal sealed class HostFileTransfers {
    const int ReadLimit = 1024 * 1024;
    readonly string hostRoot, bridgeExe;
    readonly CommandLifetime lifetime;
    readonly object gate = new object();
    readonly Dictionary<string, string> staged = new Dictionary<string, string>();
    readonly Dictionary<string, string> completed = new Dictionary<string, string>();
    readonly HashSet<string> aborted = new HashSet<string>();

    internal HostFileTransfers(string hostRoot, string bridgeExe, CommandLifetime lifetime) {
        this.hostRoot = hostRoot; this.bridgeExe = bridgeExe; this.lifetime = lifetime;
    }

    static string Text(Dictionary<string, object> args, string key) {
        object value;
        if (!args.TryGetValue(key, out value) || !(value is string)) throw new IOException(key + " is required");
        return (string)value;
    }
    static string Id(Dictionary<string, object> args) {
        string id = Text(args, "transfer_id");
        if (!Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new IOException("transfer_id is invalid");
        return id;
    }
    static long Number(Dictionary<string, object> args, string key, long fallback) {
        object value;
        return args.TryGetValue(key, out value) && value != null ? Convert.ToInt64(value) : fallback;
    }
    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    static string Part(string path, string id) { return path + ".ixvonia-" + id + ".part"; }
    static string Modified(FileInfo info) { return info.LastWriteTimeUtc.ToString("o"); }

    internal object FileWrite(Dictionary<string, object> args, CommandLifetime.Ticket ticket) {
        return lifetime.Execute(ticket, delegate { lock (gate) return Write(args); });
    }

    object Write(Dictionary<string, object> args) {
        string id = Id(args);
        if (aborted.Contains(id)) throw new IOException("The transfer was aborted");
        string path = PathPolicy.Validate(Text(args, "path"), hostRoot, bridgeExe, true);
        long offset = Number(args, "offset", -1), total = Number(args, "total_size", -1);
        string digest = Text(args, "sha256");
        byte[] data = Convert.FromBase64String(Text(args, "data"));
        object final;
        bool last = args.TryGetValue("final", out final) && final is bool && (bool)final;
        string done;
        // A retried final chunk of a published upload is answered from memory.
        if (completed.TryGetValue(id, out done) && done == path) return new { received = total, complete = true };
        string part = Part(path, id);
        if (!File.Exists(part) && (File.Exists(path) || Directory.Exists(path)))
            throw new IOException("The destination already exists; choose a new destination");
        if (offset < 0 || total < 0 || offset + data.Length > total) throw new IOException("The chunk lies outside the file");
        staged[id] = part;
        long received;
        using (FileStream stream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            if (offset > stream.Length) throw new IOException("The chunk leaves a gap after the received data");
            // Bytes already staged must be sent again unchanged; only the rest is appended.
            int overlap = (int)Math.Min(data.Length, stream.Length - offset);
            byte[] present = new byte[overlap];
            stream.Position = offset;
            for (int read = 0; read < overlap; ) read += stream.Read(present, read, overlap - read);
            for (int i = 0; i < overlap; i++) if (present[i] != data[i]) throw new IOException("The chunk changed data already received");
            stream.Write(data, overlap, data.Length - overlap);
            received = stream.Length;
            if (!last) return new { received, complete = false };
            if (received != total) throw new IOException("The final chunk does not complete the file");
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create()) if (Hex(sha.ComputeHash(stream)) != digest) received = -1;
        }
        if (received < 0) {
            File.Delete(part);
            staged.Remove(id);
            throw new IOException("The file failed its checksum (integrity check)");
        }
        File.Move(part, path);
        staged.Remove(id);
        completed[id] = path;
        return new { received, complete = true };
    }

    internal object FileRead(Dictionary<string, object> args, CommandLifetime.Ticket ticket) {
        return lifetime.Execute(ticket, delegate {
            string path = PathPolicy.Validate(Text(args, "path"), hostRoot, bridgeExe, false);
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("The file does not exist", path);
            object expected;
            if (args.TryGetValue("expected_modified", out expected) && expected != null && Convert.ToString(expected) != Modified(info))
                throw new IOException("The file changed since it was listed");
            long offset = Number(args, "offset", 0), count = Math.Min(Number(args, "count", ReadLimit), ReadLimit);
            if (offset < 0 || count < 0) throw new IOException("The range is invalid");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] buffer = new byte[Math.Max(0, Math.Min(count, stream.Length - offset))];
                stream.Position = Math.Min(offset, stream.Length);
                for (int read = 0, got; read < buffer.Length; read += got)
                    if ((got = stream.Read(buffer, read, buffer.Length - read)) == 0) throw new IOException("The file changed while it was read");
                return new { data = Convert.ToBase64String(buffer), size = stream.Length, modified = Modified(info) };
            }
        });
    }

    /// <summary>
    /// Deletes the staged data; the id cannot be used again.
    /// </summary>
    internal object FileAbort(Dictionary<string, object> args, CommandLifetime.Ticket ticket) {
        return lifetime.Execute(ticket, delegate {
            lock (gate) {
                string id = Id(args), part;
                aborted.Add(id);
                if (staged.TryGetValue(id, out part)) { File.Delete(part); staged.Remove(id); }
                return new { aborted = true };
            }
        });
    }

    /// <summary>
    /// The bytes already staged for this upload (read from disk), or the size once published.
    /// </summary>
    internal long FileReceived(string transferId, string path, CommandLifetime.Ticket ticket) {
        return lifetime.Execute(ticket, delegate {
            lock (gate) {
                string full = PathPolicy.Validate(path, hostRoot, bridgeExe, true), done;
                if (completed.TryGetValue(transferId, out done) && done == full) return new FileInfo(full).Length;
                FileInfo part = new FileInfo(Part(full, transferId));
                return part.Exists ? part.Length : 0L;
            }
        });
    }
}
