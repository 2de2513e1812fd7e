using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Host rules for ownership, paths, processes, signatures and input.
/// </summary>
internal static class HostOperations {
    const string StatusTitle = "IXVONIA Builder";
    static readonly string[] Protected = { "SolidWorksBridge", "IXVONIA-Builder-Background", "RenlaVan", "lsass", "csrss", "smss", "wininit", "winlogon", "services", "svchost", "System" };

    /// <summary>
    /// The segments of a full path, with "." and ".." applied. Both separators count, so a Windows
    /// path is split the same way on every system.
    /// </summary>
    internal static List<string> Segments(string path) {
        List<string> result = new List<string>();
        foreach (string part in Path.GetFullPath(path).Split('\\', '/')) {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..") { if (result.Count > 0) result.RemoveAt(result.Count - 1); continue; }
            result.Add(part);
        }
        return result;
    }

    /// <summary>
    /// True when path is root or lies below it, comparing whole segments and ignoring case.
    /// </summary>
    internal static bool Inside(string root, string path) {
        List<string> outer = Segments(root), inner = Segments(path);
        if (inner.Count < outer.Count) return false;
        for (int i = 0; i < outer.Count; i++) if (!string.Equals(outer[i], inner[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    internal static bool SamePath(string first, string second) { return Inside(first, second) && Inside(second, first); }

    /// <summary>
    /// The status process is the host executable of this installation, in the caller's Windows
    /// session and account.
    /// </summary>
    internal static bool OwnsStatusProcess(int ownerSession, int processSession, string installRoot, string executable, string ownerSid, string processSid) {
        if (ownerSession != processSession || !string.Equals(ownerSid, processSid, StringComparison.OrdinalIgnoreCase)) return false;
        List<string> segments = Segments(executable);
        return Inside(installRoot, executable) && segments.Count > 0 && string.Equals(segments[segments.Count - 1], "RenlaVan.exe", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool StatusWindowMatches(uint processId, HashSet<uint> owned, string title) {
        return owned.Contains(processId) && title == StatusTitle;
    }

    /// <summary>
    /// One desktop host per Windows account across all sessions.
    /// </summary>
    internal static string MutexName(string sid) { return @"Global\VELVIMEXDesktopHost-" + sid; }

    internal static bool OwnsBridge(int session, int bridgeSession, string expectedExe, string actualExe) {
        return session == bridgeSession && SamePath(expectedExe, actualExe);
    }

    /// <summary>
    /// Closing the status window hides it, except when Windows is shutting down.
    /// </summary>
    internal static bool HideOnClose(CloseReason reason) { return reason == CloseReason.UserClosing; }

    internal static string Resolve(string root, string relative) {
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!Inside(root, full)) throw new UnauthorizedAccessException("The path leaves its folder");
        return full;
    }

    internal static string ValidateVersion(string version) {
        if (version == null || !Regex.IsMatch(version, @"\A[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\z")) throw new ArgumentException("The version is invalid");
        return version;
    }

    /// <summary>
    /// Builder processes, critical Windows processes and anything shipped in the host root may not
    /// be ended remotely. Names come without ".exe".
    /// </summary>
    internal static bool ProtectedProcess(string processName, string root) {
        if (Protected.Contains(processName, StringComparer.OrdinalIgnoreCase)) return true;
        return processName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(Path.Combine(root, processName + ".exe"));
    }

    /// <summary>
    /// RSA PKCS#1 v1.5 over SHA-256 with a public key in XML form.
    /// </summary>
    internal static bool Verify(byte[] data, byte[] signature, string publicKeyXml) {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKeyXml);
            return rsa.VerifyData(data, "SHA256", signature);
        }
    }

    /// <summary>
    /// Low-level hook flags: bit 0 marks input injected by software.
    /// </summary>
    internal static bool IsPhysical(int flags) { return (flags & 0x01) == 0; }

    /// <summary>
    /// Remote input is allowed only while the session is unlocked and awake, and only if it was
    /// enabled in the current power generation (a sleep starts a new one).
    /// </summary>
    internal static bool RemoteInputAllowed(bool locked, bool suspended, long powerGeneration, long inputGeneration) {
        return !locked && !suspended && powerGeneration <= inputGeneration;
    }

    internal static Rectangle AccumulateDamage(Rectangle previous, Rectangle area) {
        if (area.IsEmpty) return previous;
        return previous.IsEmpty ? area : Rectangle.Union(previous, area);
    }
}

/// <summary>
/// Starts the Bridge at most once per 30 seconds, whatever the number of callers.
/// </summary>
internal sealed class BridgeStartThrottle {
    readonly object gate = new object();
    DateTime? last;
    internal bool TryAcquire(DateTime utcNow) {
        lock (gate) {
            if (last.HasValue && utcNow - last.Value < TimeSpan.FromSeconds(30)) return false;
            last = utcNow;
            return true;
        }
    }
}

/// <summary>
/// Status and activity texts of the host window.
/// </summary>
internal static class HostConnectionPresentation {
    internal static string Status(bool connected, bool paused, bool unified, bool remoteReady, bool administratorCapable, bool administratorRequired) {
        if (paused) return "Paused";
        if (!connected) return "Connecting...";
        // Unified mode needs no administrator unless this connector requires one.
        if (unified && !administratorRequired) return "Connected";
        if (!administratorCapable) return "Administrator approval needed";
        if (!remoteReady) return "Connecting...";
        return unified ? "Connected" : "Success";
    }
    internal static string Activity(bool connected, bool unified, bool remoteReady, bool administratorCapable, bool controlActive, bool administratorRequired) {
        if (!connected) return "Connecting...";
        if (controlActive) return "Remote control is active.";
        if (administratorRequired && !administratorCapable) return "Administrator setup is required for this connector.";
        return "Connected and running in the background.";
    }
    internal static bool Healthy(bool connected, bool administratorRequired, bool administratorReady) {
        return connected && (!administratorRequired || administratorReady);
    }
}

internal sealed class HostProcessSample {
    public int Count { get; set; }
    public object[] Processes { get; set; }
}

/// <summary>
/// Caches the process list: 10 seconds when idle, 2 while someone views it. The sampler gets the
/// seconds since the last successful sample (1 for the first one or after the clock went back).
/// </summary>
internal sealed class HostProcessCache {
    readonly Func<double, HostProcessSample> sample;
    readonly object gate = new object();
    HostProcessSample last;
    double taken;
    bool valid;
    internal HostProcessCache(Func<double, HostProcessSample> sample) { this.sample = sample; }
    internal HostProcessSample Get(double now, bool active) {
        lock (gate) {
            if (valid && now >= taken && now - taken < (active ? 2 : 10)) return last;
            HostProcessSample result = sample(last != null && now > taken ? now - taken : 1);
            last = result; taken = now; valid = true;
            return result;
        }
    }
    internal void Invalidate() { lock (gate) valid = false; }
}

/// <summary>
/// Display, capture and telemetry run as independent tasks: one blocking or failing does not hold
/// up the others.
/// </summary>
internal sealed class HostConnectionWorkers {
    readonly Task[] workers;
    internal HostConnectionWorkers(Func<Task> display, Func<Task> capture, Func<Task> telemetry) {
        workers = new[] { Task.Run(display), Task.Run(capture), Task.Run(telemetry) };
    }
    internal Task Completion() { return Task.WhenAll(workers); }
    /// <summary>
    /// True after the delay, false when cancelled first; never faults.
    /// </summary>
    internal static Task<bool> Backoff(int milliseconds, CancellationToken cancel) {
        return Task.Delay(milliseconds, cancel).ContinueWith(t => t.Status == TaskStatus.RanToCompletion, TaskScheduler.Default);
    }
}

/// <summary>
/// Judges the Bridge from its heartbeat file and the administrator's CAD report. A Bridge whose
/// process beats but whose poller stalled is "degraded", and may be restarted only when idle.
/// </summary>
internal static class BridgeHealthPolicy {
    static readonly TimeSpan Fresh = TimeSpan.FromSeconds(90);
    static object Value(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value : null; }
    static bool Flag(Dictionary<string, object> map, string key) { object value = Value(map, key); return value is bool && (bool)value; }
    static bool Recent(Dictionary<string, object> map, string key, DateTime now) {
        DateTime time;
        return DateTime.TryParse(Convert.ToString(Value(map, key)), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out time)
            && now - time.ToUniversalTime() <= Fresh;
    }
    static bool Idle(Dictionary<string, object> bridge, Dictionary<string, object> administrator) {
        return Value(bridge, "current_job_id") == null && Convert.ToString(Value(bridge, "state")) != "Needs reconciliation"
            && !Flag(Value(bridge, "local_agent") as Dictionary<string, object>, "busy")
            && !Flag(administrator, "command_in_progress") && Convert.ToString(Value(administrator, "cad_lane_state")) != "unresponsive";
    }
    internal static Dictionary<string, object> Inspect(Dictionary<string, object> bridge, Dictionary<string, object> administrator, DateTime nowUtc) {
        bool beat = Recent(bridge, "last_heartbeat_utc", nowUtc), poll = Recent(bridge, "last_poll_utc", nowUtc);
        string state = !beat ? "offline" : poll ? "healthy" : "degraded";
        return new Dictionary<string, object> { { "state", state }, { "can_recover", state == "degraded" && Idle(bridge, administrator) } };
    }
    internal static bool CanReconnect(Dictionary<string, object> bridge, Dictionary<string, object> administrator) {
        return Convert.ToString(Value(bridge, "state")) == "Disconnected" && Idle(bridge, administrator) && Recent(bridge, "last_heartbeat_utc", DateTime.UtcNow);
    }
}

/// <summary>
/// The installer's readiness probe: runs each stage in order and reports one JSON object in the
/// background launcher's form, naming only the failing stage, never the exception text.
/// </summary>
internal static class HostInstallerCheck {
    internal static readonly string[] Stages = { "host-data-folder", "host-window-station", "host-tray", "host-websocket" };
    internal static int Evaluate(Action<string> stage, TextWriter output) {
        foreach (string name in Stages) {
            try { stage(name); }
            catch (Exception error) {
                var native = error as System.ComponentModel.Win32Exception;
                output.WriteLine("{\"schema\":1,\"role\":\"desktop_host\",\"status\":\"failed\",\"error_code\":\"" + name + "\",\"win32_code\":" + (native == null ? 0 : native.NativeErrorCode) + ",\"hresult\":\"0x" + System.Runtime.InteropServices.Marshal.GetHRForException(error).ToString("X8") + "\"}");
                return 1;
            }
        }
        output.WriteLine("{\"schema\":1,\"role\":\"desktop_host\",\"status\":\"ready\",\"error_code\":\"\",\"win32_code\":0,\"hresult\":\"\"}");
        return 0;
    }
}

/// <summary>
/// Keeps the system (and optionally the display) awake through SetThreadExecutionState, calling
/// it only when the wanted state changes; Dispose releases it.
/// </summary>
internal sealed class KeepAwakeLease : IDisposable {
    const uint Continuous = 0x80000000, SystemRequired = 0x00000001, DisplayRequired = 0x00000002;
    readonly Func<uint, uint> setThreadExecutionState;
    uint current;
    internal KeepAwakeLease(Func<uint, uint> setThreadExecutionState) { this.setThreadExecutionState = setThreadExecutionState; }
    internal bool Refresh(bool display) {
        uint wanted = Continuous | SystemRequired | (display ? DisplayRequired : 0);
        if (wanted == current) return true;
        // A zero result means the call failed and the previous state still holds.
        if (setThreadExecutionState(wanted) == 0) return false;
        current = wanted;
        return true;
    }
    public void Dispose() {
        if (current == 0) return;
        setThreadExecutionState(Continuous);
        current = 0;
    }
}

/// <summary>
/// After an update the host is restarted through its scheduled task, unless it already runs, the
/// user stopped it, or the task is running.
/// </summary>
internal static class UpdateRestartPlan {
    internal static bool ShouldStart(bool hostMissing, bool localStop, string taskState) {
        return hostMissing && !localStop && taskState != "Running" && taskState != "Queued";
    }
    /// <summary>
    /// PowerShell that waits up to 60 seconds for the host, then starts this account's host task
    /// if it is not running (task state 4).
    /// </summary>
    internal static string Script() {
        return "$deadline=(Get-Date).AddSeconds(60)\r\n" +
            "$stop=Join-Path $env:LOCALAPPDATA 'IXVONIA Builder\\local-stop.txt'\r\n" +
            "$name='VELVIMEXDesktopHost-'+[Security.Principal.WindowsIdentity]::GetCurrent().User.Value\r\n" +
            "while((Get-Date) -lt $deadline){\r\n" +
            "  if(Test-Path -LiteralPath $stop){exit 0}\r\n" +
            "  if(Get-Process -Name RenlaVan -ErrorAction SilentlyContinue){exit 0}\r\n" +
            "  Start-Sleep -Seconds 5\r\n" +
            "}\r\n" +
            "if(Test-Path -LiteralPath $stop){exit 0}\r\n" +
            "$service=New-Object -ComObject Schedule.Service;$service.Connect()\r\n" +
            "$task=$service.GetFolder('\\').GetTask($name)\r\n" +
            "if($task.State -ne 4){$task.Run($null)|Out-Null}\r\n";
    }
}
