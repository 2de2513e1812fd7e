/*
 * Runs one backup pass against the server. Execute refreshes the plan, loads the local index,
 * keeps the usable roots and opens a server run, then calls Scan, Deletions and Upload in that
 * order. Scan walks each root, marks known files as seen and spools changed files to disk;
 * Deletions reports unseen index entries under fully scanned roots; Upload hashes changed files
 * into chunks, uploads only the chunks the server lacks and commits each file. The index, the
 * counters, the two byte buffers and the spool files are shared by all passes. Finish sends the
 * final counts, and Cleanup persists or discards the index and deletes the spools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SybeTo {
    // One backup run: scan the configured roots, hash what changed, ask the
    // server about each chunk, upload only the chunks it lacks, commit each
    // file, record what vanished.
    internal sealed class BackupRun {
        /// <summary>
        /// ChangeBatch caps the entries per batch read back from a spool, CommitBatch caps the
        /// files per upload group, and MissingBatch caps both the hashes per missing-chunk query
        /// and the chunks per upload group.
        /// </summary>
        const int ChangeBatch = 500, CommitBatch = 100, MissingBatch = 1000;
        /// <summary>
        /// Batches and UploadFiles add up estimated costs against this figure and close a batch
        /// before the next item would pass it; the first item of a batch is always taken, even if
        /// it alone is larger.
        /// </summary>
        const int BodyBudget = 700000;                          // below the 1 MB limit
        /// <summary>
        /// Skip counts every skipped path but keeps at most MaxSamples path/reason pairs, whose
        /// estimated JSON size stays within SampleBudget.
        /// </summary>
        const int MaxSamples = 200, SampleBudget = 400000;       // skipped paths shown in the UI
        /// <summary>
        /// MaxProtected caps the protected-folder table and also the longest path Skip will keep as
        /// a sample; paths longer than MaxPathChars are skipped as path_too_long.
        /// </summary>
        const int MaxProtected = 4096, MaxPathChars = 32000;
        /// <summary>
        /// Read checks this limit twice: once against the attributes read before opening, and again
        /// against the size of the open handle.
        /// </summary>
        const int MaxChunksPerFile = 9000;                       // lets every path fit one commit

        readonly BackupService service;
        public readonly string Reason;
        public string RunNowId;
        public BackupPlan Plan;
        public string RunId;                 // empty-until: never counts as running until assigned
        /// <summary>
        /// When set, Cleanup discards the index instead of compacting it, unless the service is
        /// stopping, and reports the count with no resync ID.
        /// </summary>
        public bool DropIndex;               // resync: the next index starts empty

        /// <summary>
        /// Set to "scanning" by Scan and to "uploading" by Deletions and Upload.
        /// </summary>
        public string Phase = "scanning";

        BackupIndex index;
        BackupScope scope;
        List<BackupRoot> roots = new List<BackupRoot>();
        HashSet<string> rootSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Roots whose whole tree was either listed or recorded as protected; only entries under
        /// these roots can be reported as deleted.
        /// </summary>
        readonly HashSet<string> completeRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folders that were skipped or could not be listed; IsProtected checks every ancestor of a
        /// path against this set, so indexed files beneath these folders are never reported as
        /// deleted.
        /// </summary>
        readonly HashSet<string> protectedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path/reason dictionaries sent as "skipped" by Finish; sampleCost is their running size
        /// estimate.
        /// </summary>
        readonly List<object> samples = new List<object>();
        long sampleCost = 0, filesScanned = 0, filesChanged = 0, filesUploaded = 0, bytesUploaded = 0, filesDeleted = 0, skippedCount = 0;

        // A changed file waiting for upload: path, size and mtime.
        sealed class Candidate { public string Path; public long Size, Mtime; }

        /// <summary>
        /// Count and total size of spooled candidates not yet resolved; Resolve lowers both, and
        /// Report shows them as the work still pending.
        /// </summary>
        long pendingFiles = 0, pendingBytes = 0;
        /// <summary>
        /// Counts RunCall reopen attempts across the whole run, not per call.
        /// </summary>
        int reopened = 0;
        /// <summary>
        /// slice is the read buffer used while hashing; chunk holds one chunk at a time and is
        /// reused by Load and Put.
        /// </summary>
        byte[] slice, chunk;
        string pendingSpool, deletedSpool;        // spooled to disk so RAM never holds a million paths
        string currentPath;
        /// <summary>
        /// Two separate clocks, so polls made while hashing do not push back the next Checkpoint
        /// report.
        /// </summary>
        readonly Stopwatch pollClock = Stopwatch.StartNew();     // pause/stop/idle polling is time based, not per file
        readonly Stopwatch gateClock = Stopwatch.StartNew();

        public BackupRun(BackupService owner, string reason) { service = owner; Reason = reason; }

        /// <summary>
        /// Until Open assigns RunId, Finish posts nothing and Cleanup does not call RunEnded, so
        /// any failure before Open leaves no server run behind.
        /// </summary>
        public string Execute() {
            try {
                service.RefreshPlan();
                Plan = service.CurrentPlan;
                if (Plan == null || !Plan.Enabled || service.Blocked) return "skipped";
                // A manual run goes ahead only while the service reports a pending manual request;
                // its RunNowId is then sent by Open.
                if (Reason == "manual") {
                    if (!service.ManualPending(Plan)) return "skipped";
                    RunNowId = Plan.RunNowId;
                }
                index = new BackupIndex(service.Folder);
                index.Load(Plan.ResyncId);
                if (index.Dropped) service.Audit("backup-index-reset", new { reason = "resync or unreadable index" });
                service.IndexCount(index.Count, Plan.ResyncId);
                scope = BackupScope.Create(service.ProfileFolder, service.DataFolder, Plan);
                // Execute creates scope before this loop because UsableRoot reads it.
                foreach (BackupRoot root in service.RootProvider(Plan) ?? new List<BackupRoot>())
                    if (UsableRoot(root)) roots.Add(root);
                // Built from the filtered roots, so ScanRoot passes over a nested folder only when
                // that folder is itself scanned as a root.
                rootSet = new HashSet<string>(roots.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
                slice = new byte[Math.Min(BackupChunker.SliceBytes, Plan.ChunkBytes)];     // read granularity only, never the size sent
                chunk = new byte[Plan.ChunkBytes];
                // Open has to come before RunStarted, because it is Open that assigns RunId.
                Open();
                service.RunStarted(RunId, Reason);
                service.Audit("backup-run-started", new { run_id = RunId, reason = Reason, roots = roots.Count, remembered = index.Count });
                // Order matters: Scan marks known entries as seen before Deletions reads those
                // marks, and Scan writes the pending spool that Upload reads.
                Scan();
                Deletions();
                Upload();
                Finish("complete", filesUploaded + " files uploaded, " + filesDeleted + " deletions recorded, " + skippedCount + " skipped.");
                return "complete";
            } catch (BackupRunEnd end) {
                Finish(end.State, end.Message);
                return end.State;
            } catch (BackupStorageFull) {
                Finish("storage_full", "The server's backup storage is full.");
                service.SetError("The server's backup storage is full.");
                return "storage_full";
            } catch (BackupAuthFailure failure) {
                service.SetError(failure.Message);
                return "auth";
            } catch (BackupUnsupported) {
                return "unsupported";
            } catch (OperationCanceledException) {
                // A cancellation while the service is stopping returns without Finish; any other
                // cancellation is reported as a failed run.
                if (service.Stopping) return "stopped";
                Finish("failed", "The backup was interrupted.");
                return "failed";
            } catch (Exception error) {
                // The message is cut to 500 characters, e.g. a 620-character error is sent as its
                // first 500.
                string message = error.Message.Length > 500 ? error.Message.Substring(0, 500) : error.Message;
                service.SetError("Backup failed: " + message);
                Finish("failed", message);
                return "failed";
            } finally { Cleanup(); }
        }

        bool UsableRoot(BackupRoot root) {
            // Drops roots that are excluded by scope, have unreadable attributes, are not
            // directories or are link-like; only a cloud-only root is counted as skipped.
            if (scope.Excluded(root.Path)) return false;
            uint attr; long size, mtime;
            if (BackupNative.Attributes(root.Path, out attr, out size, out mtime) != 0) return false;
            if ((attr & BackupNative.Directory) == 0) return false;
            // The reparse tag is read only when the reparse-point attribute is set; otherwise 0 is
            // passed.
            if (BackupRules.LinkLike(attr, (attr & BackupNative.ReparsePoint) != 0 ? BackupNative.ReparseTag(root.Path) : 0)) return false;
            if (BackupRules.CloudOnly(attr)) { Skip(root.Path, "cloud_only"); return false; }
            return true;
        }

        // ---------------- server calls ----------------

        void Open() {
            // Sends the reason, the run-now ID and at most the first 64 root paths; a 404 or 405
            // means the server has no backup endpoint, and the run returns "unsupported".
            Dictionary<string, object> result;
            try {
                result = service.Invoke((cancel) => service.Api.Request("POST", "/v1/agent/backup/runs",
                    new Dictionary<string, object> {
                        { "reason", Reason }, { "run_now_id", RunNowId },
                        { "roots", roots.Select(r => r.Path).Take(64).ToArray() }
                    }, cancel), this, false, service.GiveUpSeconds);
            } catch (ConnectorError error) {
                if (error.Status == 404 || error.Status == 405) throw new BackupUnsupported();
                throw;
            }
            // Segment validates the returned ID before RunCall and Finish put it into a URL path.
            RunId = Segment(Json.Str(result, "run_id"));
        }

        // The run ID comes back from the network, so "RunId != null" alone is not
        // a proof that it ended up in a URL path. Check it before any call uses it.
        static string Segment(string id) {
            // Accepts 1 to 128 characters taken from ASCII letters and digits, '-', '_' and '.',
            // with no "..". For example, "run_42.a" passes, while "a/b", "a..b" and any non-ASCII
            // letter throw.
            if (string.IsNullOrEmpty(id) || id.Length > 128 || id.Contains("..") || id.Any(c =>
                (!char.IsLetterOrDigit(c) || c >= 128) && c != '-' && c != '_' && c != '.'))
                throw new InvalidDataException("The server returned an invalid backup run ID.");
            return id;
        }

        // A 404 or 409 on a run call means the server forgot the run. Open a new
        // one, at most three times per run; after that the error is thrown.
        Dictionary<string, object> RunCall(string suffix, object body) {
            // The ID is read again on each pass, so once Open has replaced RunId, the next attempt
            // posts the same body to the new run.
            while (true) {
                string id = RunId;
                try {
                    return service.Invoke((cancel) => service.Api.Request("POST", "/v1/agent/backup/runs/" + id + "/" + suffix, body, cancel),
                        this, false, service.GiveUpSeconds);
                } catch (ConnectorError error) {
                    // reopened is shared by the whole run, so once three reopens have been used,
                    // every later 404 or 409 is rethrown.
                    if ((error.Status != 409 && error.Status != 404) || reopened >= 3) throw;
                    reopened++;
                    service.Audit("backup-run-reopened", new { run_id = id, status = error.Status });
                    Open();
                    // The new run is announced to the service and progress is reported again
                    // before the call is retried.
                    service.RunStarted(RunId, Reason);
                    Report();
                }
            }
        }

        void Finish(string state, string message) {
            // Returns when no run was opened, so nothing is posted.
            if (RunId == null) return;
            var body = new Dictionary<string, object> {
                { "state", state }, { "files_scanned", filesScanned }, { "files_changed", filesChanged },
                { "files_uploaded", filesUploaded }, { "bytes_uploaded", bytesUploaded }, { "files_deleted", filesDeleted },
                { "skipped", samples.ToArray() }, { "skipped_count", skippedCount },
                { "message", message == null ? null : (message.Length > 1000 ? message.Substring(0, 1000) : message) }
            };
            string id = RunId;
            // Uses FinishGiveUpSeconds and passes null where the other calls pass the run; a
            // failure is audited unless the service is stopping, and the finished audit is written
            // either way.
            try { service.Invoke((cancel) => service.Api.Request("POST", "/v1/agent/backup/runs/" + id + "/finish", body, cancel), null, false, service.FinishGiveUpSeconds); }
            catch (Exception error) { if (!service.Stopping) service.Audit("backup-finish-error", new { run_id = id, message = error.Message }); }
            service.Audit("backup-run-finished", new { run_id = id, state, scanned = filesScanned, uploaded = filesUploaded, bytes = bytesUploaded, deleted = filesDeleted, skipped = skippedCount });
        }

        // ---------------- per-run state ----------------

        void Cleanup() {
            // When stopping, Flush keeps the index as it is; otherwise DropIndex picks Discard
            // over Compact. Errors are audited, and Dispose runs in every case.
            if (index != null) {
                try {
                    if (service.Stopping) index.Flush();
                    else if (DropIndex) index.Discard();
                    else index.Compact();
                    service.IndexCount(index.Count, DropIndex ? null : Plan.ResyncId);
                } catch (Exception error) { service.Audit("backup-index-error", new { message = error.Message }); }
                finally { index.Dispose(); index = null; }
            }
            // Both spools are deleted on every exit; IO and access errors during deletion are
            // ignored.
            TryDelete(pendingSpool); TryDelete(deletedSpool);
            slice = null; chunk = null;
            // Paired with the RunStarted calls, which happen only once RunId is set.
            if (RunId != null) service.RunEnded();
        }
        static void TryDelete(string path) { try { if (path != null && File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        void Skip(string path, string reason) {
            skippedCount++;
            // Always counts the skip. A sample is kept only while fewer than 200 are stored, the
            // path is at most 4096 characters and it fits the budget. For example, a 100-character
            // path is checked at 600 and then charged 640.
            if (samples.Count >= MaxSamples || path.Length > MaxProtected || sampleCost + path.Length * 6L > SampleBudget) return;
            sampleCost += path.Length * 6L + 40;
            samples.Add(new Dictionary<string, object> { { "path", path }, { "reason", reason } });
        }

        // Remember a folder that cannot be enumerated, so its files are counted
        // unknown rather than deleted. Returns false once the table is full.
        bool Protect(string folder) {
            // When the table is full, the caller marks the root incomplete, so no deletions are
            // recorded for that root.
            if (protectedFolders.Count >= MaxProtected) return false;
            protectedFolders.Add(folder);
            return true;
        }
        bool IsProtected(string path) {
            // Only ancestors are checked, not the path itself.
            for (string parent = Parent(path); parent != null; parent = Parent(parent)) if (protectedFolders.Contains(parent)) return true;
            return false;
        }
        static string Parent(string path) {
            // Walks up one backslash at a time. "C:\Users\a" gives "C:\Users", then "C:\", and
            // "C:\" gives null; any path whose last backslash is at index 0 or 1 also gives null.
            int slash = path.LastIndexOf('\\');
            if (slash < 2) return null;
            if (slash > 2) return path.Substring(0, slash);
            return path.Length > 3 ? path.Substring(0, 3) : null;
        }

        void Report() { service.Progress(currentPath, filesScanned, pendingFiles, pendingBytes, bytesUploaded); }

        // ---------------- the main loop ----------------

        // Report progress and run the idle/pause/stop gate, but only once per
        // CheckInterval. The check is a clock read.
        void Checkpoint() {
            // Returns at once until CheckIntervalMilliseconds have passed since the last pass;
            // after that it restarts the clock, reports progress and calls service.Gate.
            if (gateClock.ElapsedMilliseconds < service.CheckIntervalMilliseconds) return;
            gateClock.Restart();
            Report();
            service.Gate(this);
        }

        // Called while hashing, so a large file still honours pause/stop/idle
        // once per CheckInterval.
        void Poll() {
            // Stopping is checked on every call, before the clock. A pause throws BackupPause,
            // which Read catches to call Gate and then re-read the file from the start.
            if (service.Stopping) throw new OperationCanceledException();
            if (pollClock.ElapsedMilliseconds < service.CheckIntervalMilliseconds) return;
            pollClock.Restart();
            if (service.PauseCheck(this) != null) throw new BackupPause();
        }

        // ---------------- pass 1: traversal ----------------

        void Scan() {
            Phase = "scanning";
            service.SetState("scanning");
            // A fixed name in service.Folder; the writer is disposed before Upload reads the file
            // back.
            pendingSpool = Path.Combine(service.Folder, "run-pending.spool");
            using (StreamWriter pending = Spool(pendingSpool)) {
                foreach (BackupRoot root in roots) ScanRoot(root, pending);
            }
            Report();
        }

        // One path per line, never the whole list: a profile with a million
        // previously seen files would otherwise hold a million strings in RAM.
        static StreamWriter Spool(string path) {
            // FileMode.Create truncates any earlier spool; lines are UTF-8 without BOM and end in
            // "\n", matching the StreamReader in Batches.
            return new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65536),
                new UTF8Encoding(false), 65536) { NewLine = "\n" };
        }

        void ScanRoot(BackupRoot root, StreamWriter pending) {
            // Walks the tree depth-first with an explicit stack. Children are pushed in reverse
            // listing order, so the first folder listed is visited first.
            Stack<string> stack = new Stack<string>();
            var buffer = new List<BackupNative.Item>();
            bool complete = true;
            stack.Push(root.Path);
            while (stack.Count > 0) {
                Checkpoint();
                string folder = stack.Pop();
                currentPath = folder;
                buffer.Clear();
                int status = BackupNative.List(folder, buffer);
                if (status != 0) {
                    // A folder gone between scan and visit is ordinary movement; anything
                    // else means its files are still there but could not be listed.
                    if (BackupNative.Vanished(status) && folder != root.Path) continue;
                    Skip(folder, BackupNative.Reason(status));
                    // An unlisted root, or a subfolder that cannot be protected, makes the whole
                    // root incomplete and suppresses its deletions.
                    if (folder == root.Path || !Protect(folder)) complete = false;
                    continue;
                }
                // Compared through BackupRoots.Same rather than ==, and used only for the
                // FoldersOnlyAtTop rule.
                bool atRootTop = BackupRoots.Same(folder, root.Path);
                for (int i = buffer.Count - 1; i >= 0; i--) {
                    BackupNative.Item item = buffer[i];
                    string path = BackupRoots.Join(folder, item.Name);
                    if ((item.Attributes & BackupNative.Directory) != 0) {
                        if (rootSet.Contains(path)) continue;      // another backed-up folder owns its own rows
                        string folderSkip = BackupRules.Folder(scope, folder, item.Name, path, item.Attributes, item.Tag);
                        if (folderSkip == null && path.Length > MaxPathChars) folderSkip = "path_too_long";
                        if (folderSkip == null) stack.Push(path);
                        else if (folderSkip.Length > 0) { Skip(path, folderSkip); if (!Protect(path)) complete = false; }
                        continue;
                    }
                    if (atRootTop && root.FoldersOnlyAtTop) continue;      // only folders are taken at the top of such a root
                    string skip = BackupRules.File(scope, item.Name, item.Attributes, item.Tag, item.Size);
                    if (skip != null && skip.Length == 0) continue;        // an empty reason leaves the file out uncounted
                    filesScanned++;
                    // Known files are marked seen before the skip checks, so a remembered file
                    // that is now skipped, for example for path length, is not reported as
                    // deleted.
                    ulong key = index.Key(path);
                    BackupIndex.Entry entry;
                    bool known = index.TryGet(key, out entry);
                    if (known) index.MarkSeen(key, entry);
                    if (skip == null && path.Length > MaxPathChars) skip = "path_too_long";
                    if (skip == null && !BackupRules.Portable(path)) skip = "error";
                    if (skip != null) { Skip(path, skip); continue; }
                    // Same size and mtime as the index entry means no change. For example, an
                    // entry of 1200 bytes at mtime T matches a listing of 1200 bytes at T and is
                    // not spooled.
                    if (known && entry.Size == item.Size && entry.Mtime == item.Mtime) continue;
                    // Written as path, size and mtime separated by tabs, in invariant digits,
                    // which is the format ParseCandidate expects.
                    pending.WriteLine(path + "\t" + item.Size.ToString(CultureInfo.InvariantCulture) + "\t" + item.Mtime.ToString(CultureInfo.InvariantCulture));
                    pendingFiles++;
                    pendingBytes += item.Size;
                }
            }
            if (complete) completeRoots.Add(root.Path);
        }

        // Whole lines only - a partial line must never become a path.
        IEnumerable<List<T>> Batches<T>(string path, Func<string, T> parse, Func<T, long> cost) {
            // Reads lazily and keeps the reader open while the caller works through each yielded
            // batch. Lines that parse to null are dropped.
            List<T> batch = new List<T>();
            long used = 0;
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536),
                new UTF8Encoding(false), false, 65536)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    T item = parse(line);
                    if (item == null) continue;
                    long weigh = cost(item);
                    // A batch closes at ChangeBatch items, or when the next item would push it
                    // over BodyBudget. With items of 100000 each, seven fit (700000), and the
                    // eighth opens a new batch.
                    if (batch.Count > 0 && (batch.Count >= ChangeBatch || used + weigh > BodyBudget)) { yield return batch; batch = new List<T>(); used = 0; }
                    batch.Add(item);
                    used += weigh;
                }
                if (batch.Count > 0) yield return batch;
            }
        }

        // Upper bound of one path's share of a request body: every character
        // escaped, plus the object around it.
        static long PathCost(string path) { return path.Length * 6L + 96; }

        static Candidate ParseCandidate(string line) {
            // Anything other than exactly three fields, or a size or mtime with a sign or other
            // non-digit (NumberStyles.None), returns null and the line is skipped.
            string[] parts = line.Split(new[] { '\t' });
            long size, mtime;
            if (parts.Length != 3 || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) ||
                !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out mtime)) return null;
            return new Candidate { Path = parts[0], Size = size, Mtime = mtime };
        }

        // A far-too-long path is skipped and dropped, not retried: the same batch
        // would come back forever. Any other rejection means the batch went out
        // wrong, and silently losing files is worse than failing the run.
        void Split<T>(List<T> items, Action<List<T>> send, Action<T> reject) {
            // Halves recursively on 400, 413 or 422 until single items remain. For example, with
            // eight items and one bad one, the request goes out as 8, then 4+4, 2+2 and 1+1, and
            // reject is called only for the bad item; halves that succeed are not sent again.
            try { send(items); }
            catch (ConnectorError error) {
                if (error.Status != 400 && error.Status != 413 && error.Status != 422) throw;
                if (items.Count == 1) { reject(items[0]); return; }
                int half = items.Count / 2;
                Split(items.GetRange(0, half), send, reject);
                Split(items.GetRange(half, items.Count - half), send, reject);
            }
        }

        // ---------------- deletions ----------------

        static IEnumerable Items(Dictionary<string, object> map, string key) {
            // Returns an empty array when the key is absent, or when its value is a string or not
            // enumerable, so callers can iterate without checking.
            object value;
            return map.TryGetValue(key, out value) && value is IEnumerable && !(value is string) ? (IEnumerable)value : new object[0];
        }

        void Deletions() {
            // Without a complete root there is nothing that could be deleted.
            if (completeRoots.Count == 0) return;
            deletedSpool = Path.Combine(service.Folder, "run-deleted.spool");
            long count = 0;
            using (StreamWriter writer = Spool(deletedSpool)) {
                index.ForEachLive((path, entry) => {
                    if (entry.Seen) return;
                    BackupRoot owner = BackupRoots.Owner(roots, path);
                    // Only index entries never seen this run, owned by a complete root and not
                    // under a protected folder are reported.
                    if (owner == null || !completeRoots.Contains(owner.Path) || IsProtected(path)) return;
                    writer.WriteLine(path);
                    count++;
                });
            }
            if (count == 0) return;
            Phase = "uploading";
            service.SetState("uploading");
            // Each accepted batch is removed from the index and flushed right away, so a later
            // failure does not report the same deletions again; a path rejected alone is counted
            // as skipped and stays in the index.
            foreach (List<string> part in Batches<string>(deletedSpool, (line) => line.Length > 0 ? line : null, PathCost)) {
                Checkpoint();
                Split(part, (items) => {
                    RunCall("changes", new Dictionary<string, object> { { "entries", new object[0] }, { "deleted", items.ToArray() } });
                    foreach (string path in items) index.Remove(path);
                    filesDeleted += items.Count;
                }, (path) => Skip(path, "error"));
                index.Flush();
                service.IndexCount(index.Count, Plan.ResyncId);
            }
        }

        // ---------------- pass 2: upload ----------------

        void Upload() {
            // Progress is reported before the early return, so the UI shows the upload phase even
            // when there is nothing pending.
            Phase = "uploading";
            service.SetState("uploading");
            Report();
            if (pendingFiles == 0) return;
            foreach (List<Candidate> batch in Batches<Candidate>(pendingSpool, ParseCandidate, (c) => PathCost(c.Path))) {
                Checkpoint();
                var upload = new List<Candidate>();
                Split(batch, (part) => {
                    var entries = part.Select((c) => (object)new Dictionary<string, object> {
                        { "path", c.Path }, { "size", c.Size }, { "mtime", BackupSchedule.FileTimeIso(c.Mtime) }
                    }).ToArray();
                    Dictionary<string, object> result = RunCall("changes", new Dictionary<string, object> { { "entries", entries }, { "deleted", new object[0] } });
                    // Statuses are matched to paths case-insensitively; a candidate with no result
                    // row, or with any status other than "unchanged", is queued for upload.
                    var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (object item in Items(result, "results")) {
                        Dictionary<string, object> row = Json.Obj(item);
                        byPath[Json.Str(row, "path")] = Json.Str(row, "status");
                    }
                    foreach (Candidate candidate in part) {
                        string status;
                        if (byPath.TryGetValue(candidate.Path, out status) && status == "unchanged") {
                            // Stored with null hash and chunk list and resolved without being
                            // read.
                            index.Put(candidate.Path, candidate.Size, candidate.Mtime, null, null);
                            Resolve(candidate);                     // resync reported it identical
                        } else { upload.Add(candidate); filesChanged++; }
                    }
                }, (candidate) => { Skip(candidate.Path, "error"); Resolve(candidate); });
                // The index is flushed before this batch's files are uploaded, so the "unchanged"
                // entries persist even if the upload fails.
                index.Flush();
                service.IndexCount(index.Count, Plan.ResyncId);
                UploadFiles(upload);
            }
        }

        void Resolve(Candidate candidate) {
            pendingFiles = Math.Max(0, pendingFiles - 1);
            pendingBytes = Math.Max(0, pendingBytes - candidate.Size);
        }

        void UploadFiles(List<Candidate> files) {
            // This local shadows the index field, which is why the field is written as this.index
            // below.
            int index = 0;
            while (index < files.Count) {
                var group = new List<Candidate>();
                long chunks = 0, cost = 0;
                while (index < files.Count && group.Count < CommitBatch) {
                    Candidate candidate = files[index];
                    int count = BackupChunker.ChunkCount(candidate.Size, Plan.ChunkBytes);
                    long weigh = PathCost(candidate.Path) + 160 + count * 70;
                    // A group takes up to CommitBatch files, MissingBatch chunks in total and
                    // BodyBudget of estimated cost; the first file is always admitted. For
                    // example, a 100-character path with 3 chunks weighs 696 + 160 + 210 = 1066.
                    if (group.Count > 0 && (chunks + count > MissingBatch || cost + weigh > BodyBudget)) break;
                    group.Add(candidate); chunks += count; cost += weigh; index++;
                }
                Group(group);
                this.index.Flush();
                service.IndexCount(this.index.Count, Plan.ResyncId);
            }
        }

        void Group(List<Candidate> group) {
            Checkpoint();
            var versions = new List<FileVersion>();
            foreach (Candidate candidate in group) {
                currentPath = candidate.Path;
                Report();
                FileVersion version = Read(candidate);
                if (version != null) versions.Add(version);
            }
            // Maps each chunk hash to every (file, chunk index) that holds it, so a chunk shared
            // by several files or repeated in one file is uploaded once.
            var hashed = new Dictionary<string, List<KeyValuePair<FileVersion, int>>>();
            foreach (FileVersion version in versions)
                for (int i = 0; i < version.Chunks.Count; i++) {
                    List<KeyValuePair<FileVersion, int>> list;
                    if (!hashed.TryGetValue(version.Chunks[i], out list)) { hashed[version.Chunks[i]] = list = new List<KeyValuePair<FileVersion, int>>(); }
                    list.Add(new KeyValuePair<FileVersion, int>(version, i));
                }
            // One chunk failing to upload must not cancel the rest of its batch.
            foreach (string hash in Missing(hashed.Keys.ToList())) {
                Checkpoint();
                // A hash whose every source file has already been dropped is not uploaded.
                if (!hashed[hash].Any((source) => source.Key.Dropped == null)) continue;
                Put(hash, hashed[hash]);
            }
            // Only files with no drop reason are committed. Afterwards a non-empty reason is
            // reported as a skip, while an empty one, meaning the file vanished, is dropped
            // silently.
            Commit(versions.Where((v) => v.Dropped == null).ToList(), true);
            foreach (FileVersion version in versions)
                if (!string.IsNullOrEmpty(version.Dropped)) Skip(version.Path, version.Dropped);
            foreach (Candidate candidate in group) Resolve(candidate);
            Report();
        }

        FileVersion Read(Candidate candidate) {
            // The loop repeats only after a BackupPause, and then re-reads the file from the
            // start; every other exit returns.
            while (true) {
                try {
                    uint attr; long size, mtime;
                    int readStatus = BackupNative.Attributes(candidate.Path, out attr, out size, out mtime);
                    // A vanished file, a directory or a link-like reparse point returns null
                    // without being counted as skipped.
                    if (BackupNative.Vanished(readStatus)) return null;
                    if (readStatus != 0) { Skip(candidate.Path, BackupNative.Reason(readStatus)); return null; }
                    if ((attr & BackupNative.Directory) != 0) return null;
                    if (BackupRules.CloudOnly(attr)) { Skip(candidate.Path, "cloud_only"); return null; }
                    if ((attr & BackupNative.ReparsePoint) != 0 &&
                        BackupRules.LinkLike(attr, BackupNative.ReparseTag(candidate.Path))) return null;
                    if (size > Plan.MaxFileBytes || BackupChunker.ChunkCount(size, Plan.ChunkBytes) > MaxChunksPerFile) {
                        Skip(candidate.Path, "too_large"); return null;
                    }
                    int status;
                    using (var stream = BackupNative.OpenRead(candidate.Path, out status)) {
                        if (stream == null) {
                            if (!BackupNative.Vanished(status)) Skip(candidate.Path, BackupNative.Reason(status));
                            return null;
                        }
                        long first, firstMtime; uint attributes;
                        // The size and mtime are taken from the open handle and used for hashing,
                        // so a file that changed since the scan is judged by its current state.
                        BackupNative.Stat(stream, out first, out firstMtime, out attributes);
                        if (first > Plan.MaxFileBytes || BackupChunker.ChunkCount(first, Plan.ChunkBytes) > MaxChunksPerFile) {
                            Skip(candidate.Path, "too_large"); return null;
                        }
                        FileVersion version = BackupChunker.Hash(stream, candidate.Path, first, firstMtime, Plan.ChunkBytes, slice, Poll);
                        long second, secondMtime;
                        BackupNative.Stat(stream, out second, out secondMtime, out attributes);
                        // A size or mtime that changed while hashing means the file was written
                        // during the read, and it is skipped as locked.
                        if (second != first || secondMtime != firstMtime) { Skip(candidate.Path, "locked"); return null; }
                        return version;
                    }
                } catch (BackupPause) { service.Gate(this); continue; }
                catch (FileChangedException) { Skip(candidate.Path, "locked"); return null; }
                catch (IOException error) { Skip(candidate.Path, BackupNative.Reason(error)); return null; }
                catch (UnauthorizedAccessException) { Skip(candidate.Path, "access_denied"); return null; }
            }
        }

        // ---------------- chunks ----------------

        HashSet<string> Missing(List<string> hashes) {
            // Queries in slices of MissingBatch (2500 hashes make 1000, 1000 and 500). Only hashes
            // that were actually asked, compared ordinally, are accepted from the reply.
            var result = new HashSet<string>(StringComparer.Ordinal);
            for (int offset = 0; offset < hashes.Count; offset += MissingBatch) {
                List<string> part = hashes.GetRange(offset, Math.Min(MissingBatch, hashes.Count - offset));
                var asked = new HashSet<string>(part, StringComparer.Ordinal);
                Dictionary<string, object> reply = service.Invoke((cancel) => service.Api.Request("POST",
                    "/v1/agent/backup/chunks/missing", new Dictionary<string, object> { { "hashes", part.ToArray() } }, cancel),
                    this, false, service.GiveUpSeconds);
                foreach (object missing in Items(reply, "missing")) {
                    string text = missing as string;
                    if (text != null && asked.Contains(text)) result.Add(text);
                }
            }
            return result;
        }

        // Re-read one chunk and verify it still hashes to what it did before.
        int Load(FileVersion version, int part, string hash) {
            // The chunk's offset and length: with ChunkBytes 1000000 and a 2500000-byte file, part
            // 2 starts at 2000000 and is 500000 bytes long.
            long position = (long)part * Plan.ChunkBytes;
            int size = (int)Math.Min((long)Plan.ChunkBytes, version.Size - position);
            try {
                int status;
                using (var stream = BackupNative.OpenRead(version.Path, out status)) {
                    // A vanished file gets an empty drop reason, which keeps it out of the commit
                    // without Group reporting it.
                    if (stream == null) { version.Dropped = BackupNative.Vanished(status) ? "" : BackupNative.Reason(status); return -1; }
                    int read = BackupChunker.ReadChunk(stream, position, size, chunk);
                    // A short read or a changed hash marks the file as locked, so a chunk that no
                    // longer matches its commit is never sent.
                    if (read != size || BackupChunker.Sha256(chunk, read) != hash) { version.Dropped = "locked"; return -1; }
                    return read;
                }
            } catch (IOException error) { version.Dropped = BackupNative.Reason(error); return -1; }
              catch (UnauthorizedAccessException) { version.Dropped = "access_denied"; return -1; }
        }

        void Put(string hash, List<KeyValuePair<FileVersion, int>> sources) {
            // Sources are tried in order; the first successful upload returns, since one upload
            // covers every location of the chunk.
            foreach (KeyValuePair<FileVersion, int> source in sources) {
                if (source.Key.Dropped != null) continue;
                int length = Load(source.Key, source.Value, hash);
                if (length < 0) continue;
                bool retried = false;
                while (true) {
                    try {
                        int sent = length;
                        // sent is a per-pass copy of length, captured by the lambda.
                        service.Invoke((cancel) => service.Api.PutChunk(hash, chunk, sent, cancel), this, false, service.GiveUpSeconds);
                        bytesUploaded += length;
                        Report();
                        return;                                  // one upload covers every location of the chunk
                    } catch (ConnectorError error) {
                        // A 413 expires the plan and ends the whole run as failed.
                        if (error.Status == 413) { service.ExpirePlan(); throw new BackupRunEnd("failed", "The server rejected the chunk size; the next run uses the refreshed plan."); }
                        // A 400 or 422 re-reads the chunk once and retries. A second rejection, or
                        // a failed re-read, stops this source.
                        if (error.Status != 400 && error.Status != 422) throw;
                        if (retried) break;
                        retried = true;
                        length = Load(source.Key, source.Value, hash);
                        if (length < 0) break;
                    }
                }
                // If this source was not dropped, the server rejected the chunk itself and no
                // other source is tried. If it was dropped, the next source is tried.
                if (source.Key.Dropped == null) break;
            }
            // Reached only when no upload succeeded: every file still using the chunk is marked
            // "error", so it is left out of the commit.
            foreach (KeyValuePair<FileVersion, int> source in sources)
                if (source.Key.Dropped == null) source.Key.Dropped = "error";
        }

        void Commit(List<FileVersion> versions, bool repair) {
            // The repair pass calls Commit again with repair false, so a file is re-committed at
            // most once.
            if (versions.Count == 0) return;
            var retry = new List<KeyValuePair<FileVersion, List<string>>>();
            Split(versions, (part) => {
                var files = part.Select((v) => (object)new Dictionary<string, object> {
                    { "path", v.Path }, { "size", v.Size }, { "mtime", BackupSchedule.FileTimeIso(v.Mtime) },
                    { "sha256", v.Sha256 }, { "chunks", v.Chunks.ToArray() }
                }).ToArray();
                Dictionary<string, object> result = RunCall("files", new Dictionary<string, object> { { "files", files } });
                // Committed paths and the server's missing-chunk lists are both matched to files
                // case-insensitively.
                var committed = new HashSet<string>(Items(result, "committed").OfType<string>(), StringComparer.OrdinalIgnoreCase);
                var missing = new Dictionary<string, object>(Json.Obj(result.ContainsKey("missing") ? result["missing"] : null), StringComparer.OrdinalIgnoreCase);
                foreach (FileVersion version in part) {
                    if (committed.Contains(version.Path)) {
                        index.Put(version.Path, version.Size, version.Mtime, version.Sha256, version.Chunks);
                        filesUploaded++;
                        continue;
                    }
                    object list;
                    // When repairing, a file that the server lists with missing chunks is queued
                    // for re-upload; any other uncommitted file is dropped as "error".
                    if (repair && missing.TryGetValue(version.Path, out list) && list is IEnumerable && !(list is string)) {
                        retry.Add(new KeyValuePair<FileVersion, List<string>>(version,
                            ((IEnumerable)list).OfType<string>().Distinct().ToList()));
                    } else version.Dropped = "error";
                }
            }, (version) => { version.Dropped = "error"; });
            if (retry.Count == 0) return;
            foreach (KeyValuePair<FileVersion, List<string>> item in retry) {
                foreach (string hash in item.Value) {
                    if (item.Key.Dropped != null) break;
                    // IndexOf finds the first position of the hash in the file. A hash the file
                    // does not contain drops the file, and the file's remaining hashes are
                    // skipped.
                    int part = item.Key.Chunks.IndexOf(hash);
                    if (part < 0) { item.Key.Dropped = "error"; break; }
                    Checkpoint();
                    Put(hash, new List<KeyValuePair<FileVersion, int>> { new KeyValuePair<FileVersion, int>(item.Key, part) });
                }
            }
            // Files that survived the re-upload are committed once more without repair, so any
            // still missing are dropped as "error".
            Commit(retry.Select((item) => item.Key).Where((v) => v.Dropped == null).ToList(), false);
        }
    }
}
