/*
 * Runs self-checks against BackgroundLauncher and returns 0 when every check passes, or 1 after
 * printing the first failure. Run creates a unique temp folder and then checks, in order:
 * InstallerCheck with injected shell lookups and launch delegates; how Plan validates arguments
 * and the start settings it builds; how Execute maps results to exit codes; real hidden PowerShell
 * runs through BackgroundLauncher.Run; and process ownership in Ownership. Each Check either
 * throws, which skips all remaining checks, or adds one to the shared pass count printed at the
 * end. A finally block then tries to delete the temp folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class BackgroundLauncherTests {
    /// <summary>
    /// Number of passed checks; it is static, so it accumulates across the whole run and is printed
    /// only on success.
    /// </summary>
    private static int count;

    /// <summary>
    /// Throws with the message on failure so that Run's catch reports it; the count rises only for
    /// passing checks.
    /// </summary>
    private static void Check(bool value, string message) {
        if (!value) throw new Exception(message);
        count++;
        Console.WriteLine("PASS: " + message);
    }

    /// <summary>
    /// True only when Plan refuses with ArgumentException or IOException, such as for a missing
    /// request file; any other exception propagates and fails the run.
    /// </summary>
    private static bool Rejected(string[] args) {
        try {
            BackgroundLauncher.Plan(args);
            return false;
        } catch (ArgumentException) {
            return true;
        } catch (IOException) {
            return true;
        }
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal, doubling embedded quotes; a'b becomes 'a''b'.
    /// This matters because the temp folder name contains an apostrophe.
    /// </summary>
    private static string PsLiteral(string value) {
        return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which counts here as
    /// not running.
    /// </summary>
    private static bool Running(int id) {
        try {
            using (Process process = Process.GetProcessById(id)) return !process.HasExited;
        } catch (ArgumentException) {
            return false;
        }
    }

    /// <summary>
    /// Two scenarios. First, an OwnedWorker built from Plan must leave the host script suspended,
    /// and disposing it without resuming must kill it before it writes its marker. Second, a real
    /// wrapper process runs a host script that starts a sleeping child; killing the wrapper must
    /// end the host PowerShell but leave the child running.
    /// </summary>
    private static void Ownership(string root, string host) {
        string ran = Path.Combine(root, "suspended.txt");
        // The script only writes a marker file, so the marker's absence proves the script never
        // ran.
        File.WriteAllText(host, "[IO.File]::WriteAllText(" + PsLiteral(ran) + ",'ran'); exit 0");
        int pid;
        using (var worker = new BackgroundLauncher.OwnedWorker(BackgroundLauncher.Plan(new[] { "--host", root }))) {
            pid = worker.ProcessId;
            // A short pause would give a non-suspended script time to write the marker.
            Thread.Sleep(100);
            Check(Running(pid) && !File.Exists(ran), "The worker remains suspended until its ownership job is assigned");
        }
        Check(!Running(pid) && !File.Exists(ran), "Disposing an unresumed worker terminates it without executing the script");

        string evidence = Path.Combine(root, "ownership-pids.txt");
        // The script records its own PID and its child's PID, then sleeps 120 seconds, so both
        // outlive the checks unless something kills them.
        File.WriteAllText(host,
            "$info=New-Object Diagnostics.ProcessStartInfo\r\n" +
            "$info.FileName=Join-Path $PSHOME 'powershell.exe'\r\n" +
            "$info.Arguments='-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -Command \"Start-Sleep -Seconds 120\"'\r\n" +
            "$info.UseShellExecute=$false;$info.CreateNoWindow=$true\r\n" +
            "$child=[Diagnostics.Process]::Start($info)\r\n" +
            "[IO.File]::WriteAllLines(" + PsLiteral(evidence) + ",[string[]]@($PID.ToString(),$child.Id.ToString()))\r\n" +
            "Start-Sleep -Seconds 120\r\n");
        Process wrapper = null;
        Process watchdog = null;
        Process descendant = null;
        try {
            // Relaunches the current executable with --host and the quoted root, so the checks
            // below observe a separate wrapper process rather than an in-process OwnedWorker.
            wrapper = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--host " + BackgroundLauncher.Quote(root)) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            });
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            string[] ids = null;
            // Polls until both PIDs are written, the wrapper exits or 12 seconds pass; a partly
            // written file with fewer than two lines, or one still open for writing, keeps polling.
            while (DateTime.UtcNow < deadline && !wrapper.HasExited) {
                if (File.Exists(evidence)) {
                    try { ids = File.ReadAllLines(evidence); } catch (IOException) { }
                    if (ids != null && ids.Length == 2) break;
                }
                Thread.Sleep(50);
            }
            // Null or fewer than two lines means the wrapper exited, or 12 seconds passed, before
            // both PIDs were written.
            if (ids == null || ids.Length != 2) throw new Exception("The owned PowerShell fixture did not start");
            watchdog = Process.GetProcessById(int.Parse(ids[0]));
            descendant = Process.GetProcessById(int.Parse(ids[1]));
            Check(!watchdog.HasExited && !descendant.HasExited, "The owned worker can run an independent desktop command process");
            // Killing the wrapper, not the watchdog, is the event under test: the watchdog must
            // die with the wrapper while the descendant survives.
            wrapper.Kill();
            if (!wrapper.WaitForExit(5000)) throw new Exception("The wrapper fixture did not stop");
            Check(watchdog.WaitForExit(5000), "Terminating the GUI wrapper also terminates its PowerShell watchdog");
            Check(!descendant.HasExited, "Desktop command processes retain independent job ownership for Windows 7 compatibility");
        } finally {
            // Kills and disposes whichever of the three processes is still running, including the
            // descendant the last check expects to survive; InvalidOperationException from an
            // already-gone process is ignored.
            foreach (Process process in new[] { wrapper, watchdog, descendant }) {
                if (process != null) using (process) {
                    try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }

    /// <summary>
    /// Feeds InstallerCheck a shell-path provider and a launch delegate that returns an exit code,
    /// and captures its output in a StringWriter. The result is 0 with "ready" only when the path
    /// exists, exactly one launch happens and it exits 0. A missing path returns 1 without
    /// launching, and exceptions or a nonzero exit map to fixed error codes.
    /// </summary>
    private static void InstallerReadiness(string existing) {
        StringWriter output = new StringWriter();
        int launched = 0;
        Check(BackgroundLauncher.InstallerCheck(() => existing, start => {
            launched++;
            // Checks the exact command line and that the start is hidden and bypasses the shell.
            Check(start.Arguments == "-NoLogo -NoProfile -NonInteractive -Command \"exit 0\"" && !start.UseShellExecute && start.CreateNoWindow, "Installer performs one inert hidden shell operation without bypass or scripts");
            return 0;
        }, output) == 0 && launched == 1 && output.ToString().Contains("\"status\":\"ready\""), "Installer readiness requires successful real worker result");
        output = new StringWriter();
        launched = 0;
        Check(BackgroundLauncher.InstallerCheck(() => existing + ".missing", start => {
            launched++;
            return 0;
        }, output) == 1 && launched == 0 && output.ToString().Contains("background-shell-missing"), "A missing system shell fails before launch");
        output = new StringWriter();
        Check(BackgroundLauncher.InstallerCheck(() => existing, start => {
            // The message is marked private so the check can prove it never reaches the output,
            // while code 5 must appear as "win32_code":5.
            throw new Win32Exception(5, "PRIVATE PATH OR TOKEN");
        }, output) == 1 && output.ToString().Contains("background-child-start") && output.ToString().Contains("\"win32_code\":5") && !output.ToString().Contains("PRIVATE"),
            "Native process refusal reports numeric diagnostics without private text");
        output = new StringWriter();
        Check(BackgroundLauncher.InstallerCheck(() => existing, start => {
            throw new TimeoutException("PRIVATE");
        }, output) == 1 && output.ToString().Contains("background-child-timeout"), "A stalled readiness worker fails with a fixed timeout code");
        output = new StringWriter();
        Check(BackgroundLauncher.InstallerCheck(() => existing, start => 9, output) == 1 && output.ToString().Contains("background-child-exit"), "A nonzero readiness worker cannot pass installation");
    }

    internal static int Run() {
        // The folder name contains a space and an apostrophe, so every path given to Plan needs
        // quoting; the Guid keeps separate runs apart.
        string temporary = Path.Combine(Path.GetTempPath(), "IXVONIA Background D'Arcy " + Guid.NewGuid().ToString("N"));
        try {
            Directory.CreateDirectory(temporary);
            string host = Path.Combine(temporary, "Launcher.ps1");
            string updater = Path.Combine(temporary, "unified-updater.ps1");
            string request = Path.Combine(temporary, "update request.json");
            // Readiness runs first and uses this executable's own path as a file known to exist.
            InstallerReadiness(Process.GetCurrentProcess().MainModule.FileName);
            // Distinct exit codes 7 and 9 let the real-run check tell the host script from the
            // updater.
            File.WriteAllText(host, "exit 7");
            File.WriteAllText(updater, "exit 9");
            File.WriteAllText(request, "{}");
            // Well-formed task name; a rejection check below appends CRLF to it.
            string taskName = "IXVONIA Desktop Update 0123456789abcdef-0123456789abcdef0123456789abcdef";

            ProcessStartInfo startInfo = BackgroundLauncher.Plan(new[] { "--host", temporary });
            Check(!startInfo.UseShellExecute && startInfo.CreateNoWindow && startInfo.WindowStyle == ProcessWindowStyle.Hidden,
                "Host starts without allocating a console or shell window");
            Check(!startInfo.RedirectStandardInput && !startInfo.RedirectStandardOutput && !startInfo.RedirectStandardError,
                "Long-running watchdog has no output pipes that can block");
            Check(startInfo.FileName == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
                "Background launch uses the system PowerShell executable");
            // The arguments must end with the quoted Launcher.ps1 path, so for a plain --host
            // nothing may follow it.
            Check(startInfo.Arguments.EndsWith(BackgroundLauncher.Quote(host), StringComparison.Ordinal) &&
                startInfo.WorkingDirectory == temporary, "Host executes only its fixed Launcher.ps1 with quoted paths");
            Check(BackgroundLauncher.Plan(new[] { "--host", temporary, "--local-start" }).Arguments.EndsWith(" --local-start", StringComparison.Ordinal),
                "A physical local start preserves the status panel operation");

            ProcessStartInfo updateInfo = BackgroundLauncher.Plan(new[] { "--update", updater, request, taskName });
            Check(!updateInfo.UseShellExecute && updateInfo.CreateNoWindow && updateInfo.WindowStyle == ProcessWindowStyle.Hidden,
                "Scheduled updates start without a console window");
            Check(updateInfo.Arguments.EndsWith(" -RequestFile " + BackgroundLauncher.Quote(request) + " -TaskName " + BackgroundLauncher.Quote(taskName), StringComparison.Ordinal),
                "Update paths and the fixed task name are passed as separate quoted arguments");

            // Both an unknown mode and extra arguments after --host must be refused.
            Check(Rejected(new[] { "--command", "whoami" }) && Rejected(new[] { "--host", temporary, "-Command", "whoami" }),
                "General commands and extra arguments cannot be launched");
            Check(Rejected(new[] { "--host", "\\\\server\\share" }) && Rejected(new[] { "--host", "C:relative" }) && Rejected(new[] { "--host", "relative" }),
                "UNC and relative paths are rejected");
            Check(Rejected(new[] { "--host", temporary + "\r\n" }) && Rejected(new[] { "--host", temporary + "\"" }) && Rejected(new[] { "--host", temporary + ":stream" }),
                "Control characters, quotes and alternate data streams are rejected");
            // The first path resolves back to temporary through "..", yet must still be rejected;
            // a trailing "." is refused as well.
            Check(Rejected(new[] { "--host", Path.Combine(temporary, "..", Path.GetFileName(temporary)) }) && Rejected(new[] { "--host", temporary + "." }),
                "Traversal and ambiguous path components are rejected");
            // Passing Launcher.ps1 where the updater script is expected must be rejected.
            Check(Rejected(new[] { "--update", host, request, taskName }) && Rejected(new[] { "--update", updater, request, taskName + "\r\n" }),
                "Updates reject other scripts and malformed task names");
            Check(Rejected(new[] { "--update", updater, Path.Combine(temporary, "missing.json"), taskName }),
                "A missing update request cannot be launched");

            int launches = 0;
            Check(BackgroundLauncher.Execute(new[] { "--host", temporary }, info => { launches++; return 19; }) == 19 && launches == 1,
                "A successful child exit code is forwarded exactly once");
            // A start failure maps to exit code 1.
            Check(BackgroundLauncher.Execute(new[] { "--host", temporary }, info => { throw new IOException("fixture"); }) == 1,
                "A process-start failure returns an error without showing a dialog");
            // Invalid arguments map to exit code 2; the throwing delegate proves that no launch
            // was attempted.
            Check(BackgroundLauncher.Execute(new[] { "--host", "relative" }, info => { throw new Exception("must not launch"); }) == 2,
                "Invalid arguments fail before a child can start");
            // Runs real PowerShell on the scripts written above and expects their exit codes 7 and
            // 9.
            Check(BackgroundLauncher.Run(startInfo) == 7 && BackgroundLauncher.Run(updateInfo) == 9,
                "Real hidden PowerShell children execute and return their nonzero exit codes");
            // Runs last because it overwrites Launcher.ps1.
            Ownership(temporary, host);

            Console.WriteLine("ALL BACKGROUND LAUNCHER CHECKS PASSED: " + count);
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine(error);
            return 1;
        } finally {
            // Only IOException is ignored during cleanup.
            try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); } catch (IOException) { }
        }
    }
}
