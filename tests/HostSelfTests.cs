extern alias host;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The desktop host's self-test command, run as a program, and the rules of its classes that the
/// built-in checks do not reach on this machine.
/// </summary>
public class HostSelfTests
{
    /// <summary>
    /// CodeBase is a file URI, so LocalPath turns it into the folder the test assembly runs from,
    /// where the host executable is expected to sit.
    /// </summary>
    static string Folder { get { return Path.GetDirectoryName(new Uri(typeof(HostSelfTests).Assembly.CodeBase).LocalPath); } }

    static int Run(string arguments, out string output)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "RenlaVan.exe " + arguments)
        {
            WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process process = Process.Start(start))
        {
            // Standard error is drained asynchronously while standard output is read, so a child
            // that fills the error pipe cannot block both sides.
            var error = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            // Three minutes at most, so a hung host fails the test instead of stalling the run.
            Assert.True(process.WaitForExit(180000), "RenlaVan.exe did not finish");
            // Error text is appended after the output, so the assertions match lines from either
            // stream.
            output += error.Result;
            return process.ExitCode;
        }
    }

    static string Temporary()
    {
        // A fresh GUID-named folder per test, so repeated or parallel runs never share files.
        string path = Path.Combine(Path.GetTempPath(), "HostSelfTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static string Digest(string path)
    {
        // Lowercase hex without dashes, 64 characters: the form written into the component's
        // runtime_sha256 and sha256 entries.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns 0 on success; builds the directory link that the path policy must refuse as a
    /// junction.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int symlink(string target, string link);

    [Fact]
    public void SelfTestRunsTheSuitesThatWorkHere()
    {
        string output;
        // Only the named suites run; exit code 0 means every one of them passed.
        Assert.Equal(0, Run("--self-test CommandLifetime HostSocket BuilderNews", out output));
        Assert.Contains("Command lifetime tests passed: 7", output);
        Assert.Contains("Managed socket checks passed", output);
        Assert.Contains("Native announcement checks passed: 11", output);
        Assert.Contains("Self-test passed", output);
    }

    [Fact]
    public void FullSelfTestPassesTheHostChecksUpToTheRelaunchedChild()
    {
        // The quiet-failure check relaunches Process.MainModule, which under Mono is the mono binary,
        // so the full run stops there (exit 1); every host check before it must pass.
        HashSet<string> before = new HashSet<string>(Directory.GetDirectories(Path.GetTempPath(), "VelvonoHostTest-*"));
        string output;
        int code = Run("--self-test", out output);
        // Its folder is deleted through "\\?\", which names no folder here.
        foreach (string left in Directory.GetDirectories(Path.GetTempPath(), "VelvonoHostTest-*").Where(d => !before.Contains(d))) Directory.Delete(left, true);
        // The exit code is checked only after the cleanup above, so a failing assertion leaves no
        // new folders behind.
        Assert.Equal(1, code);
        // Each line proves that check ran and passed before the relaunched child stopped the run;
        // the final line is the expected overall verdict.
        foreach (string line in new[] { "Installer readiness policy passed", "Tray status passed", "Initial window lifecycle passed",
            "Bridge retry throttle passed", "Builder account link passed: 38", "Status window ownership passed", "Independent connection workers passed",
            "Process telemetry cadence passed", "Connection presentation passed", "Binary transfer tests passed", "Bridge health tests passed",
            "Host update metadata tests passed", "Attached update schedule passed", "FAILED: Host self-test" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void QuietFatalChildExitsOneAndLogs()
    {
        string root = Temporary();
        try
        {
            string output;
            // The folder is quoted so a temporary path with spaces stays one argument; the child
            // must exit 1 and still write the fixture's error to background-error.txt there.
            Assert.Equal(1, Run("--test-quiet-fatal \"" + root + "\"", out output));
            Assert.Contains("Quiet runtime fixture", File.ReadAllText(Path.Combine(root, "background-error.txt")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BuilderWorkerStopEndsTheWorkerAndItsDescendants(bool ignoreStop)
    {
        string root = Temporary();
        try
        {
            // The runtime is copied under the component root next to the script, and both files
            // are pinned by digest below.
            string data = Path.Combine(root, "data"), runtime = Path.Combine(root, "node.exe"), script = Path.Combine(root, "worker.js");
            Directory.CreateDirectory(data);
            // With this marker the script ignores the stop message, so Stop has to end the worker
            // by force.
            if (ignoreStop) File.WriteAllText(Path.Combine(data, "ignore-stop"), "");
            File.Copy("/usr/bin/node", runtime);
            // On start the script spawns a long-lived grandchild, writes its pid to child.pid and
            // reports builder_health ready every 200 ms; on stop it exits unless ignore-stop
            // exists.
            File.WriteAllText(script, "const fs=require('fs'),p=require('path'),cp=require('child_process');const data=process.argv[process.argv.indexOf('--data')+1];require('readline').createInterface({input:process.stdin}).on('line',l=>{const m=JSON.parse(l);if(m.op==='start'){const c=cp.spawn(process.execPath,['-e','setInterval(()=>{},1000)'],{stdio:'ignore'});fs.writeFileSync(p.join(data,'child.pid'),String(c.pid));setInterval(()=>console.log(JSON.stringify({type:'builder_health',ready:true})),200);}if(m.op==='stop'&&!fs.existsSync(p.join(data,'ignore-stop')))process.exit(0);});");
            Dictionary<string, object> component = new Dictionary<string, object>
            {
                { "runtime", runtime }, { "path", script }, { "root", root }, { "data", data },
                { "runtime_sha256", Digest(runtime) }, { "sha256", Digest(script) }
            };
            using (BuilderWorker worker = new BuilderWorker(component))
            {
                worker.Ensure();
                // Up to 300 × 50 ms = 15 s for the first ready report.
                for (int i = 0; i < 300 && !worker.Ready; i++) Thread.Sleep(50);
                Assert.True(worker.Ready);
                // The grandchild's pid is known only from the file the script wrote, so its stat
                // path is taken before Stop.
                string stat = "/proc/" + File.ReadAllText(Path.Combine(data, "child.pid")) + "/stat";
                worker.Stop();
                Assert.False(worker.Ready);
                // Gone, or a zombie waiting for a parent that does not reap it.
                for (int i = 0; i < 100 && File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z "); i++) Thread.Sleep(50);
                Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "The worker's descendant survived Stop");
            }
            // A digest that does not match the copied runtime must keep the second worker from
            // running it.
            component["runtime_sha256"] = new string('0', 64);
            using (BuilderWorker worker = new BuilderWorker(component))
            {
                worker.Ensure();
                // child.pid is still left from the first worker, so this fails only if the second
                // worker also reports ready.
                Assert.False(File.Exists(Path.Combine(data, "child.pid")) && worker.Ready);
                Assert.Contains("running = False", worker.Status().ToString());
            }
        }
        finally { Directory.Delete(root, true); }
    }

    [Theory]
    [InlineData("Linked/file.txt", false, "junction")]
    [InlineData("missing/new.txt", true, "parent directory")]
    [InlineData("missing.txt", false, "does not exist")]
    public void PathLeasesRefuseLinksAndMissingPaths(string relative, bool mutate, string message)
    {
        string root = Temporary();
        try
        {
            string documents = Path.Combine(root, "Documents"), bridge = Path.Combine(root, "Bridge", "SolidWorksBridge.exe");
            Directory.CreateDirectory(documents);
            Directory.CreateDirectory(Path.Combine(root, "Outside"));
            // Documents/Linked now points at Outside, beyond Documents; 0 means the link was
            // created.
            Assert.Equal(0, symlink(Path.Combine(root, "Outside"), Path.Combine(documents, "Linked")));
            // Dispose releases a lease that was wrongly granted; Wrap then returns its sentinel,
            // which fails the message check.
            Exception error = Wrap(() => PathPolicy.Acquire(Path.Combine(documents, relative), Path.Combine(root, "Host"), bridge, mutate).Dispose());
            Assert.Contains(message, error.Message, StringComparison.OrdinalIgnoreCase);
            // A new file directly in Documents must still be granted for writing, so the refusals
            // above come from the link or the missing path, not from Documents itself.
            using (var lease = PathPolicy.Acquire(Path.Combine(documents, "new.txt"), Path.Combine(root, "Host"), bridge, true))
                Assert.Equal(Path.Combine(documents, "new.txt"), lease.CanonicalPath);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>The refusal an action throws (policy refusals are UnauthorizedAccessException, missing paths IOException).</summary>
    static Exception Wrap(Action action)
    {
        try { action(); }
        catch (IOException error) { return error; }
        catch (UnauthorizedAccessException error) { return error; }
        // Carries none of the expected words, so the caller's Contains assertion fails when
        // nothing was refused.
        return new Exception("no refusal");
    }

    static Dictionary<string, object> Chunk(string id, string path, int offset, byte[] data, long total, bool final)
    {
        return new Dictionary<string, object>
        {
            { "transfer_id", id }, { "path", path }, { "offset", offset }, { "total_size", total },
            { "sha256", new string('a', 64) }, { "data", Convert.ToBase64String(data) }, { "final", final }
        };
    }

    /// <summary>
    /// Four bytes at offset 2 end at 6, past a total of 4; four bytes at offset 0 marked final end
    /// at 4, short of a total of 8; an id with "../" is refused by its form.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef", 2, 4, false, "outside the file")]
    [InlineData("0123456789abcdef0123456789abcdef", 0, 8, true, "does not complete")]
    [InlineData("../../0123456789abcdef0123456789", 0, 4, false, "transfer_id")]
    public void TransfersRefuseChunksThatDoNotFitTheFile(string id, int offset, long total, bool final, string message)
    {
        string root = Temporary();
        try
        {
            string target = Path.Combine(root, "files", "out.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (CommandLifetime lifetime = new CommandLifetime())
            {
                HostFileTransfers transfers = new HostFileTransfers(Path.Combine(root, "host"), Path.Combine(root, "bridge", "SolidWorksBridge.exe"), lifetime);
                IOException error = Assert.Throws<IOException>(() => transfers.FileWrite(Chunk(id, target, offset, new byte[] { 1, 2, 3, 4 }, total, final), lifetime.Begin(CancellationToken.None)));
                Assert.Contains(message, error.Message);
                // No refused chunk may leave even a partial target file.
                Assert.False(File.Exists(target));
            }
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// The last poll is always five minutes old; only the heartbeat age and the agent's busy flag
    /// vary.
    /// </summary>
    static Dictionary<string, object> Bridge(bool agentBusy, int heartbeatAge)
    {
        return new Dictionary<string, object>
        {
            { "last_poll_utc", DateTime.UtcNow.AddMinutes(-5).ToString("o") }, { "last_heartbeat_utc", DateTime.UtcNow.AddSeconds(-heartbeatAge).ToString("o") },
            { "current_job_id", null }, { "state", "Connected waiting for jobs" },
            { "local_agent", new Dictionary<string, object> { { "busy", agentBusy } } }
        };
    }

    /// <summary>
    /// A 5 s heartbeat gives "degraded", with recovery offered only while the local agent is idle;
    /// a 300 s heartbeat gives "offline" with no recovery.
    /// </summary>
    [Theory]
    [InlineData(false, 5, "degraded", true)]
    [InlineData(true, 5, "degraded", false)]
    [InlineData(false, 300, "offline", false)]
    public void BridgeHealthNamesOfflineAndKeepsABusyAgentRunning(bool agentBusy, int heartbeatAge, string state, bool recover)
    {
        Dictionary<string, object> result = host::BridgeHealthPolicy.Inspect(Bridge(agentBusy, heartbeatAge),
            new Dictionary<string, object> { { "command_in_progress", false }, { "cad_lane_state", "healthy" } }, DateTime.UtcNow);
        Assert.Equal(state, result["state"]);
        Assert.Equal(recover, result["can_recover"]);
    }

    [Fact]
    public void TrayShowsAnUnreadyConnectionAsConnectingAndUpdatesOnlyARegisteredIcon()
    {
        Assert.Equal(host::Velvimex.TunnelState.Connecting, host::Velvimex.TunnelTrayPolicy.State(true, false, false, false));
        List<uint> calls = new List<uint>();
        host::Velvimex.TrayRegistration tray = new host::Velvimex.TrayRegistration(Guid.NewGuid(), new IntPtr(1), 0x8051u,
            delegate(uint operation, ref host::Velvimex.TrayData data) { calls.Add(operation); return true; });
        // Update with a null first argument must return false and never reach the delegate.
        Assert.False(tray.Update(null, host::Velvimex.TunnelState.Connected));
        Assert.Empty(calls);
    }

    [Fact]
    public void KeepAwakeRetriesAFailedCall()
    {
        List<uint> calls = new List<uint>();
        bool fail = true;
        // The delegate returns 0 for a failed call and 1 for success, recording the flags of every
        // call.
        using (host::KeepAwakeLease lease = new host::KeepAwakeLease(delegate(uint flags) { calls.Add(flags); return fail ? 0u : 1u; }))
        {
            Assert.False(lease.Refresh(false));
            fail = false;
            Assert.True(lease.Refresh(false));
        }
        // The failed refresh and its retry send the same flags; the third value comes from Dispose
        // at the end of the using block.
        Assert.Equal(new uint[] { 0x80000001, 0x80000001, 0x80000000 }, calls);
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("{\"updates\":[{\"id\":\"x\",\"date\":\"2026-01-01\",\"en\":{\"title\":\"t\",\"sections\":[]},\"zh\":{\"title\":\"t\",\"sections\":[{\"title\":\"a\",\"body\":\"b\"}]}}]}")]
    public void NewsRefusesFeedsWithoutUpdatesOrSections(string json)
    {
        // "{}" has no updates; the second feed has an "en" entry with no sections, refused even
        // though "zh" has one.
        Assert.Throws<ArgumentException>(() => host::BuilderNews.Parse(json));
    }

    [Fact]
    public void ProcessesShippedInTheHostRootAreProtected()
    {
        string root = Temporary();
        try
        {
            // An empty file is enough: only a file with that name under the root matters, and the
            // name is passed without ".exe".
            File.WriteAllText(Path.Combine(root, "helper.exe"), "");
            Assert.True(host::HostOperations.ProtectedProcess("helper", root));
            Assert.False(host::HostOperations.ProtectedProcess("other", root));
        }
        finally { Directory.Delete(root, true); }
    }
}
