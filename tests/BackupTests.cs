using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SybeTo;
using Xunit;

// The server side of the file backup, kept in memory: plan, runs, chunk store, committed files.
// Bodies and replies pass through Json as they would over HTTP.
sealed class BackupServer : IBackupTransport
{
    public Dictionary<string, object> Plan;
    public readonly Dictionary<string, string> Chunks = new Dictionary<string, string>();
    public readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Calls = new List<string>(), Deleted = new List<string>(), Puts = new List<string>();
    public Dictionary<string, object> Finished;
    public Func<string, Exception> Fail = path => null;
    public Action<string> Seen = path => { };
    public bool ForgetOnce;
    int runs;

    public Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel)
    {
        Calls.Add(method + " " + path);
        Seen(path);
        Exception error = Fail(path);
        if (error != null) return Task.FromException<Dictionary<string, object>>(error);
        var map = Json.Obj(Json.Read<Dictionary<string, object>>(Json.Write(body)));
        object reply = new Dictionary<string, object>();
        if (path == "/v1/agent/backup/plan") reply = Plan;
        else if (path == "/v1/agent/backup/runs") reply = new { run_id = "run-" + ++runs };
        else if (path == "/v1/agent/backup/chunks/missing")
            reply = new { missing = ((IEnumerable)map["hashes"]).Cast<string>().Where(h => !Chunks.ContainsKey(h)).ToArray() };
        else if (path.EndsWith("/changes"))
        {
            foreach (string gone in (IEnumerable)map["deleted"]) { Deleted.Add(gone); Files.Remove(gone); }
            reply = new { results = ((IEnumerable)map["entries"]).Cast<Dictionary<string, object>>().Select(e => new { path = e["path"], status = "changed" }).ToArray() };
        }
        else if (path.EndsWith("/files"))
        {
            var committed = new List<string>();
            var missing = new Dictionary<string, object>();
            foreach (Dictionary<string, object> file in (IEnumerable)map["files"])
            {
                var chunks = ((IEnumerable)file["chunks"]).Cast<string>().ToList();
                if (ForgetOnce && chunks.Count > 0) { ForgetOnce = false; Chunks.Remove(chunks[0]); }
                var lacking = chunks.Where(h => !Chunks.ContainsKey(h)).ToArray();
                if (lacking.Length > 0) { missing[(string)file["path"]] = lacking; continue; }
                Files[(string)file["path"]] = file;
                committed.Add((string)file["path"]);
            }
            reply = new { committed, missing };
        }
        else if (path.EndsWith("/finish")) Finished = map;
        return Task.FromResult(Json.Read<Dictionary<string, object>>(Json.Write(reply)));
    }

    public Task<Dictionary<string, object>> PutChunk(string sha256, byte[] data, int count, CancellationToken cancel)
    {
        Puts.Add(sha256);
        Exception error = Fail("chunk");
        if (error != null) return Task.FromException<Dictionary<string, object>>(error);
        using (var sha = SHA256.Create())
            Assert.Equal(sha256, BackupChunker.Hex(sha.ComputeHash(data, 0, count)));
        Chunks[sha256] = sha256;
        return Task.FromResult(new Dictionary<string, object>());
    }

    public void Dispose() { }
}

[Collection("bridge data folder")]
public class BackupTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));
    readonly string drive, state;

    public BackupTests()
    {
        drive = Path.Combine(root, "drive");
        state = Path.Combine(root, "state");
        Directory.CreateDirectory(drive);
        // The mapped drive X: of the Windows-API stand-in.
        Environment.SetEnvironmentVariable("WIN32_DRIVE_X", drive);
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    string Write(string relative, int size, int seed = 1)
    {
        string path = Path.Combine(drive, relative.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static string Digest(string path) { return FilePolicy.Digest(path); }

    BackupService Service(BackupServer server, BackupSignals signals, List<string> audit)
    {
        return new BackupService(() => server, signals, state, (kind, detail) => audit.Add(kind + " " + Json.Write(detail)),
            plan => new List<BackupRoot> { new BackupRoot { Path = @"X:\" } })
        { DataFolder = @"X:\bridge-data", ProfileFolder = @"X:\nobody", RetryBaseMilliseconds = 1, PausePollMilliseconds = 5, CheckIntervalMilliseconds = 0 };
    }

    [Fact]
    public void BackupServiceBacksUpAMappedDriveManuallyThenNightly()
    {
        string a = Write(@"docs\a.dwg", 200000), b = Write(@"docs\b.txt", 10, 2);
        Write(@"empty.txt", 0); Write(@"docs\~$a.dwg", 5); Write(@"docs\big.bin", 300001); Write(@"bridge-data\ledger.json", 5);
        var server = new BackupServer { ForgetOnce = true, Plan = Json.Read<Dictionary<string, object>>(
            "{\"protocol\":1,\"enabled\":true,\"run_now_id\":\"now-1\",\"chunk_bytes\":65536,\"max_file_bytes\":300000," +
            "\"idle_minutes\":5,\"window\":{\"start\":\"11:00\",\"end\":\"13:00\"}}") };
        bool busy = false; int busyChecks = 0;
        DateTime now = new DateTime(2026, 3, 2, 12, 0, 0);
        var signals = new BackupSignals { Now = () => now, IdleMilliseconds = () => 3600000,
            JobActive = () => busy && ++busyChecks <= 2 };
        var audit = new List<string>();
        var service = Service(server, signals, audit);

        service.Step();

        Assert.Equal("complete", server.Finished["state"]);
        Assert.Equal(new[] { @"X:\docs\a.dwg", @"X:\docs\b.txt", @"X:\empty.txt" }, server.Files.Keys.OrderBy(k => k).ToArray());
        Assert.Equal(Digest(a), server.Files[@"X:\docs\a.dwg"]["sha256"]);
        Assert.Equal(4, ((IEnumerable)server.Files[@"X:\docs\a.dwg"]["chunks"]).Cast<object>().Count());
        Assert.Equal(BackupChunker.EmptySha256, server.Files[@"X:\empty.txt"]["sha256"]);
        // The repair pass re-sent the chunk the server lost, and committed the file again.
        Assert.Equal(6, server.Puts.Count);
        Assert.Equal(2, server.Calls.Count(c => c.EndsWith("/files")));
        Assert.Equal(1L, Convert.ToInt64(server.Finished["skipped_count"]));
        var skipped = ((IEnumerable)server.Finished["skipped"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(@"X:\docs\big.bin", skipped["path"]);
        Assert.Equal("too_large", skipped["reason"]);
        Assert.Equal("idle", service.State);
        Assert.Equal("up to date", service.Describe());
        Assert.Equal(3, Convert.ToInt32(service.Status()["index_files"]));
        var saved = Json.Read<BackupState>(File.ReadAllText(Path.Combine(state, "state.json")));
        Assert.Equal("now-1", saved.LastRunNowId);
        Assert.True(File.Exists(Path.Combine(state, "index.tsv")) && File.Exists(Path.Combine(state, "journal.tsv")));

        // Nightly: a deletion, a changed file and a pause for a bridge job in between.
        File.Delete(b);
        Write(@"docs\a.dwg", 200000, 3);
        File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(1));
        server.Seen = path => { if (path.EndsWith("/changes")) busy = true; };
        server.Finished = null;
        service.Step();

        Assert.Equal("complete", server.Finished["state"]);
        Assert.Equal(new[] { @"X:\docs\b.txt" }, server.Deleted.ToArray());
        Assert.Equal(Digest(a), server.Files[@"X:\docs\a.dwg"]["sha256"]);
        Assert.Equal(1L, Convert.ToInt64(server.Finished["files_uploaded"]));
        Assert.Contains(audit, e => e.StartsWith("backup-paused") && e.Contains("\"job\""));
        Assert.Contains(audit, e => e.StartsWith("backup-resumed"));
        saved = Json.Read<BackupState>(File.ReadAllText(Path.Combine(state, "state.json")));
        Assert.Equal("2026-03-02T11:00", saved.LastNightlyWindow);

        // The window is served: the next pass opens no run.
        int opened = server.Calls.Count(c => c == "POST /v1/agent/backup/runs");
        service.Step();
        Assert.Equal(opened, server.Calls.Count(c => c == "POST /v1/agent/backup/runs"));
        Assert.Equal("idle", service.State);

        // A resync the next night starts the index afresh: every file is reported again, and no chunk
        // the server holds is sent twice.
        server.Plan["resync_id"] = "r2";
        now = now.AddDays(1);
        int puts = server.Puts.Count;
        service.Step();
        Assert.Contains(audit, e => e.StartsWith("backup-index-reset"));
        Assert.Equal(2L, Convert.ToInt64(server.Finished["files_uploaded"]));
        Assert.Equal(puts, server.Puts.Count);
        Assert.Equal(2, Convert.ToInt32(service.Status()["index_files"]));
    }

    [Fact]
    public void AResultRowWithoutPathDoesNotFailTheRun()
    {
        Write(@"a.txt", 10);
        var server = new BackupServer { Plan = new Dictionary<string, object> { { "enabled", true }, { "run_now_id", "r" } } };
        var wrapped = new RowlessServer(server);
        var service = new BackupService(() => wrapped, new BackupSignals(), state, null, plan => new List<BackupRoot> { new BackupRoot { Path = @"X:\" } })
        { DataFolder = null, CheckIntervalMilliseconds = 0 };
        service.Step();
        Assert.Equal("complete", server.Finished["state"]);
        Assert.True(server.Files.ContainsKey(@"X:\a.txt"));
    }

    // Adds a result row without "path" to every change reply.
    sealed class RowlessServer : IBackupTransport
    {
        readonly BackupServer inner;
        public RowlessServer(BackupServer server) { inner = server; }
        public async Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel)
        {
            var reply = await inner.Request(method, path, body, cancel);
            if (path.EndsWith("/changes")) ((ArrayList)reply["results"]).Add(new Dictionary<string, object> { { "status", "unchanged" } });
            return reply;
        }
        public Task<Dictionary<string, object>> PutChunk(string sha256, byte[] data, int count, CancellationToken cancel) { return inner.PutChunk(sha256, data, count, cancel); }
        public void Dispose() { }
    }

    [Theory]
    [InlineData(401, "auth")]
    [InlineData(403, "auth")]
    [InlineData(507, "full")]
    [InlineData(404, "raw")]
    [InlineData(409, "raw")]
    [InlineData(422, "raw")]
    [InlineData(503, "retried")]
    [InlineData(429, "retried")]
    [InlineData(408, "retried")]
    [InlineData(0, "retried")]
    [InlineData(-1, "thrown")]
    public void InvokeClassifiesFailures(int status, string expected)
    {
        var service = new BackupService(() => new BackupServer(), new BackupSignals(), state, null) { RetryBaseMilliseconds = 1 };
        int calls = 0;
        Func<CancellationToken, Task<int>> operation = cancel =>
        {
            if (calls++ > 0) return Task.FromResult(7);
            Exception error = status > 0 ? new ConnectorError(status, "status " + status) : status == 0 ? (Exception)new HttpRequestException("down") : new ArgumentException("bug");
            return Task.FromException<int>(error);
        };
        string outcome;
        try { outcome = service.Invoke(operation, null, false, 60) == 7 ? "retried" : "?"; }
        catch (BackupAuthFailure) { outcome = "auth"; }
        catch (BackupStorageFull) { outcome = "full"; }
        catch (ConnectorError error) { outcome = error.Status == status ? "raw" : "?"; }
        catch (ArgumentException) { outcome = "thrown"; }
        Assert.Equal(expected, outcome);
        // A single-shot call (the plan) gives up on the first retryable failure.
        if (expected == "retried")
        {
            calls = 0;
            Assert.Throws<BackupGiveUp>(() => service.Invoke(operation, null, true, 60));
        }
    }

    [Theory]
    [InlineData("{\"enabled\":true}", true, "01:00-06:00", 4194304, 4294967296L, 300)]
    [InlineData("{\"enabled\":\"true\",\"chunk_bytes\":1000,\"poll_seconds\":1}", false, "01:00-06:00", 65536, 4294967296L, 30)]
    [InlineData("{\"enabled\":true,\"window\":{\"start\":\"22:00\",\"end\":\"24:00\"},\"chunk_bytes\":1e9,\"max_file_bytes\":0,\"poll_seconds\":\"60\"}", true, "22:00-00:00", 67108864, 4294967296L, 300)]
    [InlineData("{\"enabled\":true,\"window\":{\"start\":\"7:05\",\"end\":\"7:5\"},\"max_file_bytes\":1e18}", true, "01:00-06:00", 4194304, 1125899906842624L, 300)]
    public void PlanParsesStrictly(string json, bool enabled, string window, int chunk, long maxFile, int poll)
    {
        BackupPlan plan = BackupPlan.Parse(Json.Read<Dictionary<string, object>>(json));
        Assert.Equal(enabled, plan.Enabled);
        Assert.Equal(window, plan.WindowStart.ToString("hh\\:mm") + "-" + plan.WindowEnd.ToString("hh\\:mm"));
        Assert.Equal(chunk, plan.ChunkBytes);
        Assert.Equal(maxFile, plan.MaxFileBytes);
        Assert.Equal(poll, plan.PollSeconds);
    }

    [Fact]
    public void PlanRejectsOtherProtocolsAndKeepsCleanLists()
    {
        Assert.Throws<InvalidDataException>(() => BackupPlan.Parse(Json.Read<Dictionary<string, object>>("{\"protocol\":2}")));
        Assert.Throws<InvalidDataException>(() => BackupPlan.Parse(null));
        var plan = BackupPlan.Parse(Json.Read<Dictionary<string, object>>("{\"run_now_id\":\"\",\"resync_id\":5,\"include\":[\" C:\\\\a \",3,\"\"],\"exclude\":\"x\"}"));
        Assert.Null(plan.RunNowId);
        Assert.Equal("5", plan.ResyncId);
        Assert.Equal(new[] { @"C:\a" }, plan.Include.ToArray());
        Assert.Empty(plan.Exclude);
    }

    [Theory]
    [InlineData("7:05", true, 7, 5)]
    [InlineData("24:00", true, 0, 0)]
    [InlineData("7:5", false, 0, 0)]
    [InlineData("07:60", false, 0, 0)]
    [InlineData("24:01", false, 0, 0)]
    [InlineData("+1:00", false, 0, 0)]
    public void ClockTimes(string text, bool ok, int hours, int minutes)
    {
        TimeSpan value;
        Assert.Equal(ok, BackupPlan.TryClock(text, out value));
        Assert.Equal(new TimeSpan(hours, minutes, 0), value);
    }

    [Theory]
    [InlineData("22:00", "06:00", "2024-03-02 05:00", "2024-03-01T22:00")]
    [InlineData("22:00", "06:00", "2024-03-01 23:30", "2024-03-01T22:00")]
    [InlineData("22:00", "06:00", "2024-03-02 12:00", null)]
    [InlineData("22:00", "06:00", "2024-03-02 06:00", null)]
    [InlineData("01:00", "06:00", "2024-03-02 01:00", "2024-03-02T01:00")]
    [InlineData("03:00", "03:00", "2024-03-02 02:00", "2024-03-01T03:00")]
    public void WindowsCrossMidnight(string start, string end, string now, string key)
    {
        TimeSpan s, e;
        BackupPlan.TryClock(start, out s); BackupPlan.TryClock(end, out e);
        DateTime local = DateTime.Parse(now, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(key, BackupSchedule.WindowKey(s, e, local));
        Assert.Equal(key != null, BackupSchedule.InWindow(s, e, local));
        Assert.True(BackupSchedule.NextWindowStart(s, local) > local);
    }

    [Theory]
    [InlineData("allowed=0 auth=1 manual=1", false, "disabled")]
    [InlineData("auth=1 manual=1", false, "error")]
    [InlineData("enabled=0 manual=1", false, "disabled")]
    [InlineData("manual=1 backoff=1", false, "error")]
    [InlineData("manual=1 cad=1", false, "waiting_idle")]
    [InlineData("manual=1 battery=1 window=0 idle=0", true, "manual")]
    [InlineData("window=0 full=1", false, "storage_full")]
    [InlineData("window=0", false, "waiting_window")]
    [InlineData("done=1", false, "idle")]
    [InlineData("done=1 full=1", false, "storage_full")]
    [InlineData("backoff=1", false, "error")]
    [InlineData("battery=1", false, "waiting_idle")]
    [InlineData("idle=0", false, "waiting_idle")]
    [InlineData("", true, "nightly")]
    public void DecisionPrecedence(string flags, bool run, string result)
    {
        var set = flags.Split(' ').Where(f => f.Length > 0).ToDictionary(f => f.Split('=')[0], f => f.Split('=')[1] == "1");
        Func<string, bool, bool> flag = (name, fallback) => set.ContainsKey(name) ? set[name] : fallback;
        var c = new BackupConditions
        {
            Allowed = flag("allowed", true), AuthBlocked = flag("auth", false), PlanKnown = true, Enabled = flag("enabled", true),
            ManualPending = flag("manual", false), BackoffActive = flag("backoff", false), CadBusy = flag("cad", false),
            OnBattery = flag("battery", false), InWindow = flag("window", true), WindowDone = flag("done", false),
            StorageFull = flag("full", false), IdleMinutes = 10, IdleMilliseconds = flag("idle", true) ? 600000 : 599999,
        };
        BackupDecision decision = BackupPolicy.Decide(c);
        Assert.Equal(run, decision.Run);
        Assert.Equal(result, run ? decision.Reason : decision.State);
    }

    [Theory]
    [InlineData("nightly", false, true, 0, false, false, false, "disconnected", true)]
    [InlineData("nightly", true, false, 0, true, false, false, "window", true)]
    [InlineData("manual", true, false, 0, true, true, true, "job", false)]
    [InlineData("manual", true, false, 0, false, true, false, "solidworks", false)]
    [InlineData("manual", true, false, 0, false, false, true, null, false)]
    [InlineData("nightly", true, true, 600000, false, false, true, "battery", false)]
    [InlineData("nightly", true, true, 1000, false, false, false, "input", false)]
    [InlineData("nightly", true, true, 600000, false, false, false, null, false)]
    public void PauseReasons(string reason, bool allowed, bool inWindow, long idle, bool job, bool cad, bool battery, string pause, bool ends)
    {
        string result = BackupPolicy.PauseReason(reason, allowed, inWindow, idle, 10, job, cad, battery);
        Assert.Equal(pause, result);
        Assert.Equal(ends, BackupPolicy.EndsRun(result));
    }

    [Theory]
    [InlineData("c:/Users/x/", @"C:\Users\x")]
    [InlineData("c:", @"C:\")]
    [InlineData(@"C:\a:b", null)]
    [InlineData(@"\\server\share", null)]
    [InlineData(@"C:\a\..\b", null)]
    [InlineData(@"C:\a*", null)]
    [InlineData("relative", null)]
    public void RootsNormalize(string path, string expected)
    {
        Assert.Equal(expected, BackupRoots.Normalize(path));
    }

    [Fact]
    public void RootsKeepTheSystemDriveFoldersOnlyAndTheLongestOwner()
    {
        var roots = BackupRoots.Build(@"c:\users\me", @"C:\Windows", new[] { @"C:\", @"D:\", @"\\net\x" }, new[] { @"d:\", @"E:\Work" });
        Assert.Equal(new[] { @"C:\users\me", @"C:\", @"D:\", @"E:\Work" }, roots.Select(r => r.Path).ToArray());
        Assert.True(roots[1].FoldersOnlyAtTop);
        Assert.False(roots[2].FoldersOnlyAtTop);
        Assert.Equal(@"C:\users\me", BackupRoots.Owner(roots, @"C:\Users\Me\a.txt").Path);
        Assert.False(BackupRoots.Within(@"C:\ab", @"C:\a"));
    }

    [Theory]
    [InlineData("folder", @"C:\", "Windows", 0x10u, 0u, "")]
    [InlineData("folder", @"C:\data", "Windows", 0x10u, 0u, null)]
    [InlineData("folder", @"C:\data", ".ssh", 0x10u, 0u, "")]
    [InlineData("folder", @"C:\Users\me", "AppData", 0x10u, 0u, "")]
    [InlineData("folder", @"C:\data", "node_modules", 0x10u, 0u, "")]
    [InlineData("folder", @"C:\data", "Out", 0x10u, 0u, "")]
    [InlineData("folder", @"C:\data", "cloud", 0x410u, 0xA000000Cu, "")]
    [InlineData("folder", @"C:\data", "cloud", 0x1410u, 0x9000701Au, "cloud_only")]
    [InlineData("folder", @"C:\data", "kept", 0x12u, 0u, null)]
    [InlineData("folder", @"C:\data", "kept", 0x16u, 0u, "")]
    [InlineData("file", @"C:\data", "pagefile.sys", 0x20u, 0u, "")]
    [InlineData("file", @"C:\data", "NTUSER.DAT", 0x20u, 0u, "")]
    [InlineData("file", @"C:\data", "~$draft.dwg", 0x20u, 0u, "")]
    [InlineData("file", @"C:\data", ".env.local", 0x20u, 0u, "")]
    [InlineData("file", @"C:\data", "a.dwg", 0x1020u, 0u, "cloud_only")]
    [InlineData("file", @"C:\data", "big.dwg", 0x20u, 0u, "too_large")]
    [InlineData("file", @"C:\data", "max.dwg", 0x20u, 0u, null)]
    public void ScopeAndRulesSkip(string kind, string parent, string name, uint attributes, uint tag, string expected)
    {
        var plan = new BackupPlan { MaxFileBytes = 100, Exclude = { "node_modules", @"C:\data\Out", "a/b" } };
        var scope = BackupScope.Create(@"C:\Users\me", @"C:\ProgramData\Bridge", plan);
        string full = BackupRoots.Join(parent, name);
        string result = kind == "folder" ? BackupRules.Folder(scope, parent, name, full, attributes, tag)
            : BackupRules.File(scope, name, attributes, tag, name == "big.dwg" ? 101 : 100);
        Assert.Equal(expected, result);
        Assert.True(scope.Excluded(@"C:\ProgramData\Bridge\state.json"));
        Assert.DoesNotContain("a/b", scope.ExcludedNames);
    }

    [Fact]
    public void IndexReplaysTheJournalCompactsAndResetsOnResync()
    {
        Directory.CreateDirectory(state);
        using (var index = new BackupIndex(state))
        {
            index.Load("r1");
            // A path of two characters, as a file at a Unix root has.
            index.Put("/d", 5, 50, null, null);
            index.Put(@"C:\a.txt", 1, 10, null, null);
            index.Put(@"C:\b.txt", 2, 20, BackupChunker.EmptySha256, new[] { BackupChunker.EmptySha256 });
            index.Remove(@"C:\a.txt");
            index.Put(@"C:\B.TXT", 3, 30, null, null);
            var written = new List<string>();
            index.ForEachLive((path, e) => written.Add(path));
            Assert.Equal(new[] { "/d", @"C:\B.TXT" }, written.ToArray());
            index.Flush();
        }
        // A torn last line from a crash is skipped.
        File.AppendAllText(Path.Combine(state, "journal.tsv"), "+\tC:\\c.txt\t4");
        using (var index = new BackupIndex(state))
        {
            index.Load("r1");
            Assert.False(index.Dropped);
            Assert.Equal(2, index.Count);
            BackupIndex.Entry entry;
            Assert.True(index.TryGet(index.Key(@"c:\b.txt"), out entry));
            Assert.Equal(3, entry.Size);
            index.Compact();
            var live = new List<string>();
            index.ForEachLive((path, e) => live.Add(path + "=" + e.Size));
            Assert.Equal(new[] { "/d=5", @"C:\B.TXT=3" }, live.ToArray());
        }
        Assert.Equal(3, File.ReadAllLines(Path.Combine(state, "index.tsv")).Length);
        Assert.Single(File.ReadAllLines(Path.Combine(state, "journal.tsv")));
        using (var index = new BackupIndex(state))
        {
            index.Load("r2");
            Assert.True(index.Dropped);
            Assert.Equal(0, index.Count);
        }
    }

    [Theory]
    [InlineData(0, 4, 0)]
    [InlineData(4, 4, 1)]
    [InlineData(5, 4, 2)]
    [InlineData(8, 4, 2)]
    [InlineData(9, 3, 3)]
    public void ChunksFallOnFixedBoundaries(int size, int chunkBytes, int count)
    {
        var data = Enumerable.Range(0, size).Select(i => (byte)i).ToArray();
        FileVersion version = BackupChunker.Hash(new MemoryStream(data), "p", size, 1, chunkBytes, new byte[2], null);
        Assert.Equal(count, BackupChunker.ChunkCount(size, chunkBytes));
        Assert.Equal(count, version.Chunks.Count);
        for (int i = 0; i < count; i++)
        {
            int length = Math.Min(chunkBytes, size - i * chunkBytes);
            Assert.Equal(BackupChunker.Sha256(data.Skip(i * chunkBytes).Take(length).ToArray(), length), version.Chunks[i]);
        }
        using (var sha = SHA256.Create()) Assert.Equal(BackupChunker.Hex(sha.ComputeHash(data)), version.Sha256);
    }

    [Theory]
    [InlineData(10, 9)]
    [InlineData(10, 11)]
    public void AFileThatChangesWhileReadIsRefused(int actual, int recorded)
    {
        Assert.Throws<FileChangedException>(() => BackupChunker.Hash(new MemoryStream(new byte[actual]), "p", recorded, 1, 4, new byte[4], null));
    }
}
