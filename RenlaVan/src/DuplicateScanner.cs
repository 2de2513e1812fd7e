/*
 * Finds duplicate files under a root folder and writes CSV reports into an audit folder inside it.
 * Run walks the tree through Files and groups files by length. For every length shared by two or
 * more files it hashes each file with Digest in quick mode, and for large files whose quick hashes
 * match it hashes them again over their full contents. Groups whose final hashes match go to the
 * report. Every failure goes to the error CSV through one shared delegate and the scan continues,
 * while progress snapshots go to the optional update callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Snapshot passed to the update callback; Phase is "inventory", "hashing", "verifying" or
/// "completed", and fields not set for a phase stay zero or null.
/// </summary>
internal sealed class DuplicateScanProgress {
    public string Phase { get; set; }
    public int Processed { get; set; }
    public int Total { get; set; }
    public int Files { get; set; }
    public int Errors { get; set; }
    public int DuplicateGroups { get; set; }
    public int ExtraFiles { get; set; }
    public long ExtraBytes { get; set; }
    public string ReportPath { get; set; }
    public string ErrorPath { get; set; }
}

/// <summary>
/// Candidates counts files whose length is shared with at least one other file, the only ones that
/// get hashed.
/// </summary>
internal sealed class DuplicateScanResult {
    public int Files { get; set; }
    public int Candidates { get; set; }
    public int DuplicateGroups { get; set; }
    public int ExtraFiles { get; set; }
    public long ExtraBytes { get; set; }
    public int Errors { get; set; }
    public string ReportPath { get; set; }
    public string ErrorPath { get; set; }
}

internal static class DuplicateScanner {
    /// <summary>
    /// The long-path prefix lifts the MAX_PATH limit; already prefixed paths are left unchanged so
    /// the prefix is never doubled. A UNC path takes the UNC form of the prefix; a path without a
    /// drive letter (a Unix path) has no prefix.
    /// </summary>
    public static string IOPath(string path) {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + path.Substring(2);
        return path.Length > 1 && path[1] == ':' ? @"\\?\" + path : path;
    }

    /// <summary>
    /// Quotes a CSV field and doubles embedded quotes, so a path with commas or quotes stays one
    /// field; null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string value) {
        return '"' + (value ?? "").Replace("\"", "\"\"") + '"';
    }

    private static bool Inside(string path, string directory) {
        // The trailing separator stops the match at a folder boundary: with directory C:\data,
        // C:\data\x is inside but C:\data2\x is not, and the directory itself is not inside.
        var normalized = directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns lowercase hex SHA-256. Quick mode on a file over 2 MiB hashes only its first and
    /// last 1 MiB; otherwise the whole stream is hashed, so both modes agree for files up to 2 MiB.
    /// </summary>
    private static string Digest(string path, bool quick) {
        var original = new FileInfo(IOPath(path));
        var originalLength = original.Length;
        var originalModified = original.LastWriteTimeUtc;
        string result;
        using (var input = new FileStream(IOPath(path), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
            using (var sha = SHA256.Create()) {
                if (!quick || input.Length <= 2u << 20) {
                    result = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                } else {
                    var block = new byte[1 << 20];
                    var length = input.Read(block, 0, block.Length);
                    sha.TransformBlock(block, 0, length, block, 0);
                    // For a 5 MiB file this seeks to 4 MiB, so the digest covers bytes 0 to 1 MiB
                    // and 4 to 5 MiB; since this branch only sees files over 2 MiB, the blocks
                    // never overlap.
                    input.Position = input.Length - (1 << 20);
                    length = input.Read(block, 0, block.Length);
                    sha.TransformFinalBlock(block, 0, length);
                    result = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        // Quick hashing cannot prove that the unread middle of a large file stayed constant.
        // Refresh the source metadata after reading and discard the file if either value raced.
        original.Refresh();
        if (original.Length != originalLength || original.LastWriteTimeUtc != originalModified) {
            throw new IOException("File changed during duplicate scan");
        }
        return result;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that yields file paths lazily; paths are built
    /// without the long-path prefix, which is added only when the file system is touched. A folder
    /// that cannot be listed is reported through error and skipped.
    /// </summary>
    private static IEnumerable<string> Files(string root, string audit, Action<string> error) {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0) {
            var directory = stack.Pop();
            FileSystemInfo[] entries;
            try {
                entries = new DirectoryInfo(IOPath(directory)).GetFileSystemInfos();
            } catch (Exception exception) {
                error(directory + ": " + exception.Message);
                continue;
            }
            foreach (var entry in entries) {
                var path = Path.Combine(directory, entry.Name);
                // Skipping the audit folder and everything under it keeps the scan's own report
                // files out of the inventory.
                if (Inside(path, audit) || string.Equals(path, audit, StringComparison.OrdinalIgnoreCase)) continue;
                // Entries matching a fixed name list, or any name starting with .env, are skipped
                // whether file or folder, so their contents are never read.
                var secret = new[] { ".ssh", ".codex", ".aws", ".azure", "RenlaVan", "VELVIMEXDesktopHost", "VELVIMEXAdministrator", "SolidWorksBridge" }.Any(name => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                    || entry.Name.StartsWith(".env", StringComparison.OrdinalIgnoreCase);
                if (secret) continue;
                string output = null;
                try {
                    // Reparse points such as symbolic links and junctions are not followed, so the
                    // walk cannot loop back into the tree.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((entry.Attributes & FileAttributes.Directory) != 0) {
                        if (entry.Name == "$RECYCLE.BIN" || entry.Name == "System Volume Information" || entry.Name == "FOUND.000") continue;
                        stack.Push(path);
                    }
                    else output = path;
                } catch (Exception exception) {
                    error(path + ": " + exception.Message);
                }
                // The yield sits outside the try because C# forbids yield return inside a try
                // block with a catch clause; output stays null for folders and skipped entries.
                if (output != null) yield return output;
            }
        }
    }

    public static DuplicateScanResult Run(string root, string audit, Action<DuplicateScanProgress> update) {
        // Both folders must exist and the audit folder must lie below the root, otherwise
        // ArgumentException is thrown before any file is created.
        if (!Path.IsPathRooted(root) || !Path.IsPathRooted(audit)) throw new ArgumentException("Choose absolute paths");
        if (!Directory.Exists(IOPath(root)) || !Directory.Exists(IOPath(audit)) || !Inside(audit, root)) throw new ArgumentException("Choose an existing report directory inside the scanned folder");
        // A fresh GUID in both names, together with FileMode.CreateNew, means a run never
        // overwrites an earlier report; a clash would throw instead.
        var token = Guid.NewGuid().ToString("N");
        var reportPath = Path.Combine(audit, "duplicate-groups-" + token + ".csv");
        var errorPath = Path.Combine(audit, "duplicate-scan-errors-" + token + ".csv");
        var result = new DuplicateScanResult { ReportPath = reportPath, ErrorPath = errorPath };
        var bySize = new Dictionary<long, List<string>>();
        using (var errors = new StreamWriter(new FileStream(IOPath(errorPath), FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))) {
            errors.WriteLine("path,error");
            // Each row is flushed at once, so the error file stays readable while the scan runs.
            Action<string, string> fail = delegate(string path, string message) {
                result.Errors++;
                errors.WriteLine(Csv(path) + "," + Csv(message));
                errors.Flush();
            };
            // Enumeration errors already carry the path in their message, so they are logged with
            // an empty path column.
            foreach (var path in Files(root, audit, message => fail("", message))) {
                try {
                    var length = new FileInfo(IOPath(path)).Length;
                    List<string> group;
                    // Files of different lengths cannot be identical, so bucketing by exact length
                    // limits hashing to possible matches.
                    if (!bySize.TryGetValue(length, out group)) bySize[length] = group = new List<string>();
                    group.Add(path);
                    result.Files++;
                    if (result.Files % 1000 == 0 && update != null) update(new DuplicateScanProgress { Phase = "inventory", Files = result.Files, Errors = result.Errors, ReportPath = reportPath, ErrorPath = errorPath });
                } catch (Exception exception) { fail(path, exception.Message); }
            }
            // Example: lengths {10: 3 files, 20: 1 file} leave only length 10, giving 3
            // candidates; groups are processed smallest first.
            var candidates = bySize.Where(pair => pair.Value.Count > 1).OrderBy(pair => pair.Key).ToArray();
            result.Candidates = candidates.Sum(pair => pair.Value.Count);
            var processed = 0;
            using (var output = new StreamWriter(new FileStream(IOPath(reportPath), FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))) {
                output.WriteLine("sha256,size,copies,path");
                foreach (var group in candidates) {
                    // For groups of at most 2 MiB the quick digest already covers the whole file,
                    // so the verify pass reuses it instead of reading again.
                    var complete = group.Key <= 2u << 20;
                    var quick = new Dictionary<string, List<string>>();
                    foreach (var path in group.Value) {
                        try {
                            var hash = Digest(path, true);
                            List<string> files;
                            if (!quick.TryGetValue(hash, out files)) quick[hash] = files = new List<string>();
                            files.Add(path);
                        } catch (Exception exception) { fail(path, exception.Message); }
                        processed++;
                        if (processed % 100 == 0 && update != null) update(new DuplicateScanProgress { Phase = "hashing", Files = result.Files, Processed = processed, Total = result.Candidates, Errors = result.Errors, ReportPath = reportPath, ErrorPath = errorPath });
                    }
                    foreach (var match in quick.Where(pair => pair.Value.Count > 1)) {
                        var full = new Dictionary<string, List<string>>();
                        foreach (var path in match.Value) {
                            try {
                                if (!complete && update != null) update(new DuplicateScanProgress { Phase = "verifying", Files = result.Files, Processed = processed, Total = result.Candidates, Errors = result.Errors, ReportPath = reportPath, ErrorPath = errorPath });
                                // For large files the full hash separates quick matches that
                                // differ only in the unread middle.
                                var hash = complete ? match.Key : Digest(path, false);
                                List<string> files;
                                if (!full.TryGetValue(hash, out files)) full[hash] = files = new List<string>();
                                files.Add(path);
                            } catch (Exception exception) { fail(path, exception.Message); }
                        }
                        foreach (var duplicate in full.Where(pair => pair.Value.Count > 1)) {
                            result.DuplicateGroups++;
                            // Example: three identical 4 MiB files form one group adding 2 extra
                            // files and 8 MiB of extra bytes, counting every copy beyond the
                            // first.
                            result.ExtraFiles += duplicate.Value.Count - 1;
                            result.ExtraBytes += group.Key * (duplicate.Value.Count - 1);
                            foreach (var path in duplicate.Value) output.WriteLine(duplicate.Key + ',' + group.Key + ',' + duplicate.Value.Count + ',' + Csv(path));
                        }
                    }
                    output.Flush();
                }
            }
        }
        // Sent after both writers are closed, with Processed set to the candidate total.
        if (update != null) update(new DuplicateScanProgress { Phase = "completed", Files = result.Files, Processed = result.Candidates, Total = result.Candidates, Errors = result.Errors, DuplicateGroups = result.DuplicateGroups, ExtraFiles = result.ExtraFiles, ExtraBytes = result.ExtraBytes, ReportPath = reportPath, ErrorPath = errorPath });
        return result;
    }
}
