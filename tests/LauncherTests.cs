using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The launcher and installer executables are looked up in this test output folder.
    /// </summary>
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Launcher = Path.Combine(Bin, "IXVONIA-Builder-Background.exe");

    internal static string[] Mono(string arguments, string directory)
    {
        var start = new ProcessStartInfo("mono", arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            string error = process.StandardError.ReadToEndAsync().Result, output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new[] { process.ExitCode.ToString(), output, error };
        }
    }

    internal static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The state letter of /proc/pid/stat (R, S, T, Z, ...), or null once the process is gone.</summary>
    internal static string State(int pid)
    {
        // The process name in parentheses may itself hold ")" or spaces, so the state is read
        // after the last ")": "123 (sh) S ..." gives "S".
        try { string stat = File.ReadAllText("/proc/" + pid + "/stat"); return stat.Substring(stat.LastIndexOf(')') + 2, 1); }
        catch (IOException) { return null; }
    }

    /// <summary>Ended: gone, or a zombie that nobody reaps (PID 1 here does not reap orphans).</summary>
    internal static bool Gone(int pid) { return State(pid) == null || State(pid) == "Z"; }

    [Fact]
    public void InstallerCheckIsReadyWithTheRealShell()
    {
        string[] result = Mono("\"" + Launcher + "\" --installer-check", Bin);
        Assert.Equal("0", result[0]);
        // The exact report line, trailing newline included; success carries empty error fields and
        // zero codes.
        Assert.Equal("{\"schema\":1,\"role\":\"host_launcher\",\"status\":\"ready\",\"error_code\":\"\",\"win32_code\":0,\"hresult\":\"\"}\n", result[1]);
    }

    [Theory]
    [InlineData("--bogus", "2", "The background operation is not supported.")]
    [InlineData("--host", "2", "The background operation is not supported.")]
    [InlineData("--host 'C:\\missing'", "1", "The background component could not start: FileNotFoundException.")]
    public void UnsupportedFormsAndMissingComponentsAreRefused(string arguments, string code, string message)
    {
        string[] result = Mono("\"" + Launcher + "\" " + arguments, Bin);
        Assert.Equal(code, result[0]);
        // Refusals go to standard error as a single line.
        Assert.Equal(message + "\n", result[2]);
    }

    [Fact]
    public void SelfTestPassesTheReadinessChecksAndStopsAtTheFirstLinuxPath()
    {
        string[] result = Mono("\"" + Launcher + "\" --self-test", Bin);
        Assert.Equal("1", result[0]);
        // Six checks print PASS before the first one that needs a Windows path throws and ends the
        // run with exit 1.
        Assert.Equal(6, result[1].Split('\n').Count(line => line.StartsWith("PASS: ")));
        Assert.StartsWith("System.ArgumentException: An absolute local Windows path is required.", result[2]);
    }

    /// <summary>--host and --update take drive-letter paths only: a Linux path fails the path rule (2), and a
    /// drive-letter path resolves under the current directory, where it does not exist (1).</summary>
    [Theory]
    [InlineData("--host|/tmp", 2)]
    [InlineData("--host|C:\\Program Files\\IXVONIA Builder|--local-start", 1)]
    [InlineData("--update|C:\\u\\unified-updater.ps1|C:\\u\\request.json|IXVONIA Desktop Update 0123456789abcdef-0123456789abcdef0123456789abcdef", 1)]
    public void HostAndUpdateJobsRefuseNonDrivePaths(string arguments, int code)
    {
        // The start delegate throws, so any form that reaches a process start fails the test
        // instead of launching anything.
        Assert.Equal(code, BackgroundLauncher.Execute(arguments.Split('|'), start => { throw new InvalidOperationException("must not start"); }));
    }

    /// <summary>
    /// A trailing backslash is doubled before the closing quote, a backslash before a quote becomes
    /// three plus the escaped quote, a lone backslash stays single, and an empty value becomes "".
    /// </summary>
    [Theory]
    [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("a\\b c", "\"a\\b c\"")]
    [InlineData("", "\"\"")]
    public void QuoteFollowsTheArgvRules(string value, string quoted)
    {
        Assert.Equal(quoted, BackgroundLauncher.Quote(value));
    }

    /// <summary>
    /// Relative, UNC, drive-relative, control characters, quotes, stream colons, forward slashes,
    /// ".." segments, trailing dot or space, and 260 characters in all are refused as malformed;
    /// only a well-formed missing path gives FileNotFoundException.
    /// </summary>
    [Theory]
    [InlineData("relative", false)]
    [InlineData("\\\\server\\share", false)]
    [InlineData("C:relative", false)]
    [InlineData("C:\\a\r\n", false)]
    [InlineData("C:\\a\"b", false)]
    [InlineData("C:\\a:stream", false)]
    [InlineData("C:\\a/b", false)]
    [InlineData("C:\\a\\..\\b", false)]
    [InlineData("C:\\a.", false)]
    [InlineData("C:\\a ", false)]
    [InlineData("long", false)]
    [InlineData("C:\\missing", true)]
    public void LocalPathRefusals(string path, bool missing)
    {
        Exception error = Record.Exception(() => BackgroundLauncher.LocalPath(path == "long" ? "C:\\" + new string('a', 257) : path, true));
        Assert.IsType(missing ? typeof(FileNotFoundException) : typeof(ArgumentException), error);
    }

    /// <summary>
    /// No arguments, --host without a path, an unknown flag, anything after --local-start, --update
    /// without its third argument, and any other verb.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("--host")]
    [InlineData("--host|C:\\a|--other")]
    [InlineData("--host|C:\\a|--local-start|x")]
    [InlineData("--update|C:\\a\\unified-updater.ps1|C:\\a\\r.json")]
    [InlineData("--command|whoami")]
    public void PlanRefusesOtherForms(string arguments)
    {
        Assert.Throws<ArgumentException>(() => BackgroundLauncher.Plan(arguments == null ? new string[0] : arguments.Split('|')));
    }

    /// <summary>
    /// Each mode fails at a different phase with its own error_code; the whole report is compared,
    /// so the "PRIVATE" exception messages must never appear in it.
    /// </summary>
    [Theory]
    [InlineData("ready", 0, "\"status\":\"ready\",\"error_code\":\"\",\"win32_code\":0,\"hresult\":\"\"")]
    [InlineData("missing", 1, "\"status\":\"failed\",\"error_code\":\"background-shell-missing\",\"win32_code\":0,\"hresult\":\"0x80070002\"")]
    [InlineData("refused", 1, "\"status\":\"failed\",\"error_code\":\"background-child-start\",\"win32_code\":5,\"hresult\":\"0x80004005\"")]
    [InlineData("exit", 1, "\"status\":\"failed\",\"error_code\":\"background-child-exit\",\"win32_code\":0,\"hresult\":\"0x80131509\"")]
    [InlineData("timeout", 1, "\"status\":\"failed\",\"error_code\":\"background-child-timeout\",\"win32_code\":0,\"hresult\":\"0x80131505\"")]
    public void InstallerCheckReportsEachPhase(string mode, int code, string fields)
    {
        var report = new StringWriter();
        int result = BackgroundLauncher.InstallerCheck(() => mode == "missing" ? Launcher + ".missing" : Launcher, start => {
            Assert.Equal("-NoLogo -NoProfile -NonInteractive -Command \"exit 0\"", start.Arguments);
            if (mode == "refused") throw new Win32Exception(5, "PRIVATE");
            if (mode == "timeout") throw new TimeoutException("PRIVATE");
            return mode == "exit" ? 9 : 0;
        }, report);
        Assert.Equal(code, result);
        Assert.Equal("{\"schema\":1,\"role\":\"host_launcher\"," + fields + "}\n", report.ToString());
    }

    [Fact]
    public void SuspendedWorkerRunsNothingAndDisposalEndsIt()
    {
        string folder = Temp(), marker = Path.Combine(folder, "ran");
        int pid;
        // The worker is created stopped: state "T" after 300 ms and no marker file show the
        // command never ran.
        using (var worker = new BackgroundLauncher.OwnedWorker(new ProcessStartInfo("/bin/sh", "-c \"echo ran > ran\"") { WorkingDirectory = folder }))
        {
            pid = worker.ProcessId;
            Thread.Sleep(300);
            Assert.Equal("T", State(pid));
            Assert.False(File.Exists(marker));
        }
        // Disposal ends a worker that was never resumed completely: not even a zombie remains.
        Assert.Null(State(pid));
        Assert.False(File.Exists(marker));
        using (var worker = new BackgroundLauncher.OwnedWorker(new ProcessStartInfo("/bin/sh", "-c \"exec sleep 30\"") { WorkingDirectory = folder }))
        {
            worker.Resume();
            // A 200 ms wait on a 30 s sleep must time out; disposal then ends the sleeper.
            Assert.Throws<TimeoutException>(() => { worker.Wait(200); });
        }
        // Run resumes and waits, returning the shell's own exit code.
        Assert.Equal(7, BackgroundLauncher.Run(new ProcessStartInfo("/bin/sh", "-c \"echo ran > ran; exit 7\"") { WorkingDirectory = folder }));
        Assert.True(File.Exists(marker));
        Directory.Delete(folder, true);
    }

    /// <summary>The launcher owns its shell through a kill-on-close job: killing the launcher kills the shell,
    /// while the shell's own child (silent breakaway) lives on.</summary>
    [Fact]
    public void KillingTheLauncherKillsItsShellButNotTheShellsChild()
    {
        // The layout under the working directory where the test expects the launcher to find
        // powershell.exe.
        string folder = Temp(), shell = Path.Combine(folder, "WindowsPowerShell", "v1.0"), pids = Path.Combine(folder, "pids");
        Directory.CreateDirectory(shell);
        // The script backgrounds a 120 s sleep, writes its own pid and the sleep's pid two levels
        // up into pids, then waits so it stays alive.
        File.WriteAllText(Path.Combine(shell, "powershell.exe"), "#!/bin/sh\nsleep 120 &\necho $$ $! > ../../pids\nwait\n");
        Process.Start("chmod", "+x \"" + Path.Combine(shell, "powershell.exe") + "\"").WaitForExit();
        string[] ids = null;
        using (Process launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Launcher + "\" --installer-check") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Polls for up to 30 s until both pids are written.
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && (ids == null || ids.Length != 2);) { Thread.Sleep(50); if (File.Exists(pids)) ids = File.ReadAllText(pids).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries); }
            Assert.Equal(2, ids.Length);
            // The shell is asleep in wait before the launcher is killed.
            Assert.Equal("S", State(int.Parse(ids[0])));
            launcher.Kill();
            launcher.WaitForExit();
        }
        int watched = int.Parse(ids[0]), child = int.Parse(ids[1]);
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !Gone(watched);) Thread.Sleep(50);
        try
        {
            Assert.True(Gone(watched));
            // The shell's child keeps running after the shell ends; the finally block kills it.
            Assert.Equal("S", State(child));
        }
        finally { Process.Start("kill", child.ToString()).WaitForExit(); Directory.Delete(folder, true); }
    }
}
