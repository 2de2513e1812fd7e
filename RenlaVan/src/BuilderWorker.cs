using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Supervises the Builder's Node worker: the runtime and script are started only when both match
/// their pinned SHA-256, inside a kill-on-close job so that no descendant outlives Stop. The worker
/// waits for {"op":"start"} on stdin and reports {"type":"builder_health","ready":true} on stdout.
/// </summary>
internal sealed class BuilderWorker : IDisposable {
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority, Scheduling; }
    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
    [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits limits, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
    const uint KillOnJobClose = 0x2000, SetQuota = 0x0100, Terminate = 0x0001;

    readonly Dictionary<string, object> component;
    readonly object gate = new object();
    Process process;
    IntPtr job;
    volatile bool ready;

    internal BuilderWorker(Dictionary<string, object> component) { this.component = component; }
    internal bool Ready { get { return ready; } }

    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    string Text(string key) { object value; return component.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    static string Quote(string value) { return "\"" + value + "\""; }

    /// <summary>
    /// The full path of a file inside root whose content has the given SHA-256 now; IOException
    /// otherwise.
    /// </summary>
    internal static string VerifyFile(string root, string path, string sha256) {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path) || !Regex.IsMatch(sha256 ?? "", @"\A[0-9a-f]{64}\z"))
            throw new IOException("The component is not pinned");
        string full = Path.GetFullPath(path);
        if (!Directory.Exists(root) || HostOperations.SamePath(root, full) || !HostOperations.Inside(root, full))
            throw new IOException("The component lies outside its folder");
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("The component is a link");
        using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create())
            if (Hex(sha.ComputeHash(stream)) != sha256) throw new IOException("The component failed its integrity check");
        return full;
    }

    /// <summary>
    /// Starts the worker unless it runs; a component that fails verification is not started.
    /// </summary>
    internal void Ensure() {
        lock (gate) {
            if (process != null && !process.HasExited) return;
            Release();
            string runtime, script, root = Text("root");
            try {
                runtime = VerifyFile(root, Text("runtime"), Text("runtime_sha256"));
                script = VerifyFile(root, Text("path"), Text("sha256"));
            } catch (IOException) { return; }
            ProcessStartInfo start = new ProcessStartInfo(runtime, Quote(script) + " --data " + Quote(Text("data"))) {
                WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            ExtendedLimits limits = new ExtendedLimits();
            limits.Basic.Flags = KillOnJobClose;
            if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits)))) throw new Win32Exception(Marshal.GetLastWin32Error());
            Process child = Process.Start(start);
            process = child;
            IntPtr handle = OpenProcess(SetQuota | Terminate, false, child.Id);
            bool assigned = handle != IntPtr.Zero && AssignProcessToJobObject(job, handle);
            int error = Marshal.GetLastWin32Error();
            if (handle != IntPtr.Zero) CloseHandle(handle);
            if (!assigned) { Release(); throw new Win32Exception(error); }
            child.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line) {
                if (line.Data == null || sender != process) return;
                try {
                    Dictionary<string, object> message = new JavaScriptSerializer().DeserializeObject(line.Data) as Dictionary<string, object>;
                    object type, value;
                    if (message != null && message.TryGetValue("type", out type) && (type as string) == "builder_health" && message.TryGetValue("ready", out value) && value is bool)
                        ready = (bool)value;
                } catch (ArgumentException) { }
            };
            child.ErrorDataReceived += delegate { };
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
            // The start gate opens only once the worker sits in the job.
            child.StandardInput.WriteLine("{\"op\":\"start\"}");
            child.StandardInput.Flush();
        }
    }

    /// <summary>
    /// Asks the worker to stop, ends it if it does not, then closes the job, which ends every
    /// descendant.
    /// </summary>
    internal void Stop() {
        lock (gate) {
            if (process == null) return;
            try {
                process.StandardInput.WriteLine("{\"op\":\"stop\"}");
                process.StandardInput.Flush();
            } catch (IOException) { } catch (InvalidOperationException) { }
            if (!process.WaitForExit(3000)) {
                try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                process.WaitForExit(5000);
            }
            Release();
        }
    }

    void Release() {
        ready = false;
        if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
        if (process != null) { process.Dispose(); process = null; }
    }

    internal object Status() {
        lock (gate) return new { running = process != null && !process.HasExited, ready };
    }

    public void Dispose() { Stop(); }
}
