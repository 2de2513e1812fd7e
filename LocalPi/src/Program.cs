/*
 * Runs a Windows service that checks a local package, starts its packaged node.exe worker inside a
 * kill-on-close job object, and starts it again after a pause whenever it exits or a check fails.
 * OnStart takes a per-service global mutex and hands the loop in Run to the thread pool. Run and
 * OnStop share the child process and job handle under a lock on the service, and Terminate
 * releases both. Main can also start a helper mode that puts an existing worker process into its
 * own job and holds it until told to release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Instance state is used only in service mode; TaskJob and Main's argument check use only static
/// members.
/// </summary>
internal sealed class LocalPiService : ServiceBase
{
    private readonly string file;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// child and job are written by Run and cleared by Terminate, always under lock(this), so a
    /// stop request cannot race a launch half way through.
    /// </summary>
    private Task running; private Process child; private Mutex mutex; private IntPtr job = IntPtr.Zero;
    /// <summary>
    /// These three structs follow the Win32 IO_COUNTERS, JOBOBJECT_BASIC_LIMIT_INFORMATION and
    /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION layouts; UIntPtr fields track pointer width, so
    /// Marshal.SizeOf gives the size the API expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct IO { public ulong Read, Write, Other, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)] private struct Basic { public long PerProcess, PerJob; public uint Flags; public UIntPtr Min, Max; public uint Count; public UIntPtr Affinity; public uint Priority, Scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct Limits { public Basic Basic; public IO IO; public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr handle, int kind, ref Limits limits, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr handle, IntPtr process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Throws KeyNotFoundException when the key is absent; a null value becomes an empty string.
    /// </summary>
    private static string Text(Dictionary<string, object> value, string key) { return Convert.ToString(value[key]); }
    /// <summary>
    /// Embedded double quotes are deleted, not escaped, so a"b becomes "ab".
    /// </summary>
    private static string Quote(string value) { return "\"" + value.Replace("\"", "") + "\""; }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file contents, 64 characters, matching the format
    /// stored in the config and manifest.
    /// </summary>
    private static string Digest(string file)
    {
        using (FileStream input = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root, and throws if any level is a reparse point; a missing path also throws, from
    /// GetAttributes.
    /// </summary>
    private static void NoLinks(string file) { for (string path = Path.GetFullPath(file); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Service packages cannot use links"); }
    public LocalPiService(string file, string computer)
    {
        // The path is made absolute here because Run later compares it exactly with the expected
        // location.
        this.file = Path.GetFullPath(file); ServiceName = "QualeTo-" + computer; CanStop = true; AutoLog = false;
    }
    protected override void OnStart(string[] args)
    {
        // Only the LocalSystem account passes; the mutex is also created under that account.
        if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException("Local Pi requires the installed administrator service identity");
        // A second instance of the same service name finds the mutex already created and refuses
        // to start.
        bool created; mutex = new Mutex(true, @"Global\" + ServiceName, out created);
        if (!created) throw new IOException("Local Pi is already running");
        running = Task.Run(() => Run());
    }
    /// <summary>
    /// Cancels first so the loop stops relaunching, kills the worker, then gives the loop up to 15
    /// seconds to finish before the mutex goes.
    /// </summary>
    protected override void OnStop() { stop.Cancel(); Terminate(); if (running != null) { try { running.Wait(15000); } catch (AggregateException) { } } if (mutex != null) mutex.Dispose(); }
    private void Terminate()
    {
        // Closing the job handle ends the job's processes because of the kill-on-close flag set in
        // Run; Kill then covers a child that is still running.
        lock (this) { if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; } if (child != null) { try { if (!child.HasExited) child.Kill(); } catch { } child.Dispose(); child = null; } }
    }
    private async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Every pass re-reads and re-verifies everything, so edits made between restarts
                // are caught before the next launch.
                NoLinks(file); JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 }; var config = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); string computer = Text(config, "computer_id"), folder = Path.GetDirectoryName(file), package = Path.Combine(folder, "package");
                if (!Regex.IsMatch(computer, @"\A[A-Za-z0-9_-]{1,64}\z")) throw new IOException("Invalid computer identity");
                string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVONIA Builder", "local-pi", computer, "service.json");
                // The config must sit at the standard ProgramData location for its own
                // computer_id, so a copy elsewhere is rejected.
                if (!string.Equals(file, Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected service configuration path");
                string manifest = Path.Combine(package, "payload-manifest.json"); NoLinks(manifest);
                // The manifest is trusted only if its hash equals the one recorded in the config;
                // each entry maps a slash-separated relative path to its expected digest.
                if (Digest(manifest) != Text(config, "manifest_sha256")) throw new IOException("Local Pi manifest changed");
                foreach (KeyValuePair<string, object> entry in serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest)))
                {
                    string value = entry.Key.Replace('/', Path.DirectorySeparatorChar), path = Path.GetFullPath(Path.Combine(package, value));
                    // The trailing separator keeps a sibling folder such as "package2" from
                    // passing the prefix test.
                    if (!path.StartsWith(Path.GetFullPath(package) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe package path");
                    NoLinks(path); if (Digest(path) != Convert.ToString(entry.Value)) throw new IOException("Local Pi package integrity check failed");
                }
                // DPAPI machine scope with the computer id as extra entropy, so the blob opens
                // only on this machine and for this id.
                string key = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Text(config, "credential")), Encoding.UTF8.GetBytes("QualeTo:" + computer), DataProtectionScope.LocalMachine));
                if (!Regex.IsMatch(key, @"\A[A-Za-z0-9_-]{64}\z")) throw new IOException("Invalid connector credential");
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(package, "node.exe"), Quote(Path.Combine(package, "worker.mjs"))) { WorkingDirectory = package, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Names ending in _KEY or _TOKEN, or starting with CONNECTOR_, are dropped from
                // the inherited environment; the credential goes in by stdin instead.
                foreach (string env in start.EnvironmentVariables.Keys.Cast<string>().Where(k => k.EndsWith("_KEY", StringComparison.OrdinalIgnoreCase) || k.EndsWith("_TOKEN", StringComparison.OrdinalIgnoreCase) || k.StartsWith("CONNECTOR_", StringComparison.OrdinalIgnoreCase)).ToArray()) start.EnvironmentVariables.Remove(env);
                // Flag 0x2000 with information class 9 sets kill-on-job-close through the extended
                // limit structure. Empty output handlers drain the redirected pipes so the worker
                // cannot block on a full buffer. One JSON line is written, then stdin is closed to
                // mark its end.
                lock (this) { job = CreateJobObject(IntPtr.Zero, null); if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(); Limits limits = new Limits(); limits.Basic.Flags = 0x2000; if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Limits)))) throw new System.ComponentModel.Win32Exception(); child = Process.Start(start); if (!AssignProcessToJobObject(job, child.Handle)) throw new System.ComponentModel.Win32Exception(); child.OutputDataReceived += (s, e) => { }; child.ErrorDataReceived += (s, e) => { }; child.BeginOutputReadLine(); child.BeginErrorReadLine(); child.StandardInput.WriteLine(serializer.Serialize(new { computer_id = computer, credential = key, tasks = Path.Combine(folder, "tasks"), secure_file = typeof(LocalPiService).Assembly.Location })); child.StandardInput.Close(); key = null; }
                // Polls once a second; cancelling the delay throws OperationCanceledException,
                // which the next catch ignores.
                while (!stop.IsCancellationRequested) { lock (this) if (child == null || child.HasExited) break; await Task.Delay(1000, stop.Token); }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "service-status.txt"), DateTime.UtcNow.ToString("o") + " reconnecting"); } catch { } }
            finally { Terminate(); }
            // A ten-second back-off between restarts, cut short by a stop request.
            try { await Task.Delay(10000, stop.Token); } catch (OperationCanceledException) { }
        }
    }
    /// <summary>
    /// Returns 2 for a bad process id, 1 on any failure, and 0 after release.
    /// </summary>
    private static int TaskJob(string value)
    {
        IntPtr job = IntPtr.Zero;
        try
        {
            int pid; if (!int.TryParse(value, out pid) || pid < 1) return 2;
            if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
            using (Process owned = Process.GetProcessById(pid))
            {
                string node = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package", "node.exe");
                // Only a process whose main module is the package's node.exe beside this
                // executable is accepted.
                if (!string.Equals(Path.GetFullPath(owned.MainModule.FileName), Path.GetFullPath(node), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
                job = CreateJobObject(IntPtr.Zero, null); if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
                // The same kill-on-close job as in Run; when finally closes the handle, the worker
                // is ended if it is still alive.
                Limits limits = new Limits(); limits.Basic.Flags = 0x2000; if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Limits))) || !AssignProcessToJobObject(job, owned.Handle)) throw new System.ComponentModel.Win32Exception();
                // Control message: READY.
                Console.WriteLine("ready"); Console.Out.Flush();
                // Stop as soon as either the supervisor requests release or the
                // launched worker exits.
                Task.WaitAny(Task.Run(() => owned.WaitForExit()), Task.Run(() => Console.In.ReadToEnd()));
            }
            return 0;
        }
        catch { return 1; }
        finally { if (job != IntPtr.Zero) CloseHandle(job); }
    }
    /// <summary>
    /// Takes either "--task-job pid" or "--config path --computer id"; any other argument shape
    /// returns 2.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--task-job") return TaskJob(args[1]);
        if (args.Length != 4 || args[0] != "--config" || args[2] != "--computer") return 2;
        try
        {
            // ServiceBase.Run blocks until the service stops, and fails when the process is not
            // started by the service control manager.
            Run(new LocalPiService(args[1], args[3])); return 0;
        }
        catch { return 1; }
    }
}
