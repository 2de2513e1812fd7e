using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

static class BackgroundLauncher {
    internal const string ExecutableName = "IXVONIA-Builder-Background.exe";
    /// <summary>
    /// Follows the argv quoting rules. Backslashes are doubled only before a quote or the closing
    /// quote. For example, C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b".
    /// </summary>
    internal static string Quote(string value) {
        StringBuilder quoted = new StringBuilder("\"");
        int pending = 0;
        foreach (char character in value) {
            if (character == '\\') { pending++; continue; }
            quoted.Append('\\', character == '"' ? pending * 2 + 1 : pending);
            pending = 0;
            quoted.Append(character);
        }
        return quoted.Append('\\', pending * 2).Append('"').ToString();
    }
    internal static string LocalPath(string value, bool directory) {
        // 259 characters stays under MAX_PATH of 260, which counts the terminator. The
        // drive-letter prefix rules out UNC and relative paths.
        if (String.IsNullOrWhiteSpace(value) || value.Length > 259 || !Regex.IsMatch(value, @"\A[A-Za-z]:\\")) throw new ArgumentException("An absolute local Windows path is required.");
        foreach (char character in value) if (character < ' ' || character == 127 || "\"<>|?*".IndexOf(character) >= 0) throw new ArgumentException("The path contains unsupported characters.");
        // A colon after the drive letter would name an NTFS alternate stream. Forward slashes are
        // refused so backslash is the only separator.
        if (value.IndexOf(':', 2) >= 0 || value.IndexOf('/') >= 0) throw new ArgumentException("The path must refer to a local file or directory.");
        string inner = value.Substring(3);
        // Windows trims a trailing space or dot from a name, so the name checked here could differ
        // from the one opened. Dot segments are refused so the path cannot move upward.
        foreach (string part in inner.Split('\\')) if (part == "." || part == ".." || part.EndsWith(" ", StringComparison.Ordinal) || part.EndsWith(".", StringComparison.Ordinal)) throw new ArgumentException("The path contains an unsupported component.");
        string full = Path.GetFullPath(value), root = Path.GetPathRoot(full);
        DriveInfo drive = new DriveInfo(root);
        if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.NoRootDirectory) throw new ArgumentException("Network locations are not supported.");
        if (directory ? !Directory.Exists(full) : !File.Exists(full)) throw new FileNotFoundException("The required local component is missing.");
        // Checks every level from the target up to and including the root, so no junction or
        // symlink anywhere on the path is followed.
        for (string ancestor = full; !String.IsNullOrEmpty(ancestor); ancestor = Path.GetDirectoryName(ancestor)) {
            if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Linked paths are not supported.");
            if (String.Equals(ancestor, Path.GetPathRoot(ancestor), StringComparison.OrdinalIgnoreCase)) break;
        }
        // A drive root such as C:\ keeps its backslash, and any other directory loses its trailing
        // one.
        return directory && full.Length > 3 ? full.TrimEnd('\\') : full;
    }
    internal static ProcessStartInfo Plan(string[] args) {
        if (args == null || args.Length < 2) throw new ArgumentException("A background operation is required.");
        string target, working, extra = "";
        if (args[0] == "--host" && (args.Length == 2 || (args.Length == 3 && args[2] == "--local-start"))) {
            working = LocalPath(args[1], true); target = LocalPath(Path.Combine(working, "Launcher.ps1"), false);
            if (args.Length == 3) extra = " --local-start";
        } else if (args[0] == "--update" && args.Length == 4) {
            target = LocalPath(args[1], false); if (!String.Equals(Path.GetFileName(target), "unified-updater.ps1", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The update helper is not supported.");
            string request = LocalPath(args[2], false), task = args[3] ?? "";
            // \z anchors at the true end, so a trailing newline cannot pass.
            if (!Regex.IsMatch(task, @"\AIXVONIA Desktop Update [a-f0-9]{16}-[a-f0-9]{32}\z")) throw new ArgumentException("The update task is not supported.");
            working = Path.GetDirectoryName(target);
            extra = " -RequestFile " + Quote(request) + " -TaskName " + Quote(task);
        } else throw new ArgumentException("The background operation is not supported.");
        // The shell is taken from the System folder by full path, never found through PATH.
        string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        return new ProcessStartInfo(shell, "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Quote(target) + extra) { WorkingDirectory = working, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
    }
    internal sealed class OwnedWorker : IDisposable
    {
        private const uint NoWindow = 0x08000000, Suspended = 0x4, Breakaway = 0x01000000;
        private const uint KillOnClose = 0x00002000, SilentBreakaway = 0x00001000, BreakawayAllowed = 0x00000800;
        private IntPtr job;
        private ProcessInformation child;
        internal int ProcessId { get { return (int)child.ProcessId; } }

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct Startup { public uint Size; public string Reserved, Desktop, Title; public uint X, Y, Width, Height, XChars, YChars, Fill, Flags; public ushort Show, ReservedBytes; public IntPtr ReservedData, Input, Output, Error; }
        private struct ProcessInformation { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }
        private struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority, Scheduling; }
        private struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
        private struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits limits, uint size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool QueryInformationJobObject(IntPtr job, int kind, out ExtendedLimits limits, uint size, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool assigned);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref Startup startup, out ProcessInformation process);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        private static bool ParentAllowsBreakaway() {
            bool assigned;
            ExtendedLimits limits;
            if (!IsProcessInJob(GetCurrentProcess(), IntPtr.Zero, out assigned) || !assigned) return false;
            // A null job handle queries the job of the calling process. Class 9 is the extended
            // limit information.
            if (!QueryInformationJobObject(IntPtr.Zero, 9, out limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits)), IntPtr.Zero)) return false;
            return (limits.Basic.Flags & BreakawayAllowed) != 0;
        }
        private void CreateSuspended(ProcessStartInfo start, uint extra) {
            Startup startup = new Startup();
            startup.Size = (uint)Marshal.SizeOf(typeof(Startup));
            // STARTF_USESHOWWINDOW with Show 0 (SW_HIDE) keeps any window hidden.
            startup.Flags = 1;
            startup.Show = 0;
            // The program name is quoted as the first token because CreateProcess hands the whole
            // line to the child. CreateProcessW may write into the buffer, which is why it is a
            // StringBuilder.
            StringBuilder command = new StringBuilder(Quote(start.FileName) + " " + start.Arguments);
            if (!CreateProcess(start.FileName, command, IntPtr.Zero, IntPtr.Zero, false, NoWindow | Suspended | extra, IntPtr.Zero, start.WorkingDirectory, ref startup, out child)) {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        private void ClearChild() {
            if (child.Process != IntPtr.Zero) {
                TerminateProcess(child.Process, 1);
                // Waits up to 5 seconds so the process is gone before its handle is released.
                WaitForSingleObject(child.Process, 5000);
                CloseHandle(child.Process);
            }
            if (child.Thread != IntPtr.Zero) CloseHandle(child.Thread);
            child = new ProcessInformation();
        }

        internal OwnedWorker(ProcessStartInfo start) {
            try {
                job = CreateJobObject(IntPtr.Zero, null);
                if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                var limits = new ExtendedLimits();
                // KILL_ON_JOB_CLOSE ends the child when the last job handle closes, including when
                // this process dies. SILENT_BREAKAWAY_OK leaves processes the child starts outside
                // the job.
                limits.Basic.Flags = KillOnClose | SilentBreakaway;
                if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits)))) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                CreateSuspended(start, 0);
                // The child was created suspended, so it runs no code until it is in the job and
                // cannot start anything outside it first.
                if (!AssignProcessToJobObject(job, child.Process)) {
                    int error = Marshal.GetLastWin32Error();
                    // The first suspended child is killed and its handles are closed before the
                    // retry, so at most one child exists.
                    ClearChild();
                    // Error 5 is access denied, which is returned when this process already sits
                    // in a job that refuses the nesting. Asking for breakaway while that job lacks
                    // BREAKAWAY_OK would make CreateProcess fail, so the flag is only used when
                    // the parent job allows it.
                    if (error != 5 || !ParentAllowsBreakaway()) throw new System.ComponentModel.Win32Exception(error);
                    CreateSuspended(start, Breakaway);
                    if (!AssignProcessToJobObject(job, child.Process)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            } catch {
                Dispose();
                throw;
            }
        }
        internal void Resume() {
            // ResumeThread returns 0xFFFFFFFF on failure. The thread handle is closed afterwards,
            // so a second call throws.
            if (child.Thread == IntPtr.Zero || ResumeThread(child.Thread) == uint.MaxValue) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(child.Thread);
            child.Thread = IntPtr.Zero;
        }
        internal int Wait() {
            return Wait(uint.MaxValue);
        }
        internal int Wait(uint milliseconds) {
            uint wait = WaitForSingleObject(child.Process, milliseconds);
            // 258 is WAIT_TIMEOUT, and uint.MaxValue waits without limit.
            if (wait == 258) throw new TimeoutException();
            if (wait != 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            uint code;
            if (!GetExitCodeProcess(child.Process, out code)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // Large exit codes become negative. For example, 0xC000013A reads as -1073741510.
            return (int)code;
        }
        /// <summary>
        /// The job is closed first, which kills an assigned child. ClearChild then terminates a
        /// child that never got assigned.
        /// </summary>
        public void Dispose() {
            if (job != IntPtr.Zero) {
                CloseHandle(job);
                job = IntPtr.Zero;
            }
            ClearChild();
        }
    }

    internal static int Run(ProcessStartInfo start) {
        using (var worker = new OwnedWorker(start)) {
            worker.Resume();
            return worker.Wait();
        }
    }
    /// <summary>
    /// Argument problems return 2 with one fixed message. Anything else returns 1 and shows only
    /// the exception type. A missing file raises FileNotFoundException, which is not an
    /// ArgumentException, so it returns 1.
    /// </summary>
    internal static int Execute(string[] args, Func<ProcessStartInfo, int> run) {
        try { return run(Plan(args)); }
        catch (ArgumentException) { Console.Error.WriteLine("The background operation is not supported."); return 2; }
        catch (Exception error) { Console.Error.WriteLine("The background component could not start: " + error.GetType().Name + "."); return 1; }
    }
    internal static int InstallerCheck(Func<string> shell, Func<ProcessStartInfo, int> run, TextWriter report) {
        // The phase is advanced before each step, so a failure reports the step that was running.
        string phase = "background-shell-missing";
        try {
            string path = shell();
            if (!File.Exists(path)) throw new FileNotFoundException();
            phase = "background-child-start";
            var start = new ProcessStartInfo(path, "-NoLogo -NoProfile -NonInteractive -Command \"exit 0\"") { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false, CreateNoWindow = true };
            int code = run(start);
            phase = "background-child-exit";
            if (code != 0) throw new InvalidOperationException();
            report.WriteLine("{\"schema\":1,\"role\":\"host_launcher\",\"status\":\"ready\",\"error_code\":\"\",\"win32_code\":0,\"hresult\":\"\"}");
            return 0;
        }
        catch (Exception error) {
            if (error is TimeoutException) phase = "background-child-timeout";
            var native = error as System.ComponentModel.Win32Exception;
            // The HRESULT is printed as eight hex digits. For example, -2147467259 prints as
            // 0x80004005.
            report.WriteLine("{\"schema\":1,\"role\":\"host_launcher\",\"status\":\"failed\",\"error_code\":\"" + phase + "\",\"win32_code\":" + (native == null ? 0 : native.NativeErrorCode) + ",\"hresult\":\"0x" + Marshal.GetHRForException(error).ToString("X8") + "\"}");
            return 1;
        }
    }
    internal static int InstallerCheck() {
        // Gives the child 15 seconds. On timeout, disposal kills it.
        return InstallerCheck(delegate { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"); }, delegate(ProcessStartInfo start) { using (var worker = new OwnedWorker(start)) { worker.Resume(); return worker.Wait(15000); } }, Console.Out);
    }
    [STAThread]
    static int Main(string[] args) {
        // The installer check runs before QuietRuntime.Install and writes its JSON straight to
        // standard output.
        if (args.Length == 1 && args[0] == "--installer-check") return InstallerCheck();
        Velvimex.QuietRuntime.Install(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVONIA Builder", "Logs"), null);
        if (args.Length == 1 && args[0] == "--self-test") return BackgroundLauncherTests.Run();
        return Execute(args, Run);
    }
}
