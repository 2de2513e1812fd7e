/*
 * Keeps a chosen desktop window in front while bridge work runs, and holds the pure rules for a
 * nightly file backup: the plan, the schedule window, the run-or-wait decision and the path
 * policy. For foreground control, Target turns a request into a target description, Resolve maps
 * it to a window handle, and Focus raises that window. Protect wraps Resolve and Focus in a lease
 * whose background thread refocuses until it is disposed. On the backup side, BackupPlan.Parse
 * produces the settings that BackupSchedule, BackupPolicy, BackupRoots and BackupScope read. Those
 * backup types take their inputs as arguments and hold no shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;

namespace SybeTo
{
/// <summary>
/// Static foreground helpers. The only state is held per Lease, so concurrent leases act
/// independently.
/// </summary>
public static class ForegroundWindow
{
    [DllImport("user32.dll", EntryPoint="GetForegroundWindow")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint="SetForegroundWindow")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", EntryPoint="IsWindow")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll", EntryPoint="IsWindowVisible")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", EntryPoint="IsIconic")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll", EntryPoint="ShowWindowAsync")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll", EntryPoint="GetLastActivePopup")] private static extern IntPtr GetLastActivePopup(IntPtr window);
    [DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll", EntryPoint="GetAsyncKeyState")] private static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// SetLastError lets a failed SendInput be read through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)] private static extern uint SendInput(uint count, Input[] input, int size);

    /// <summary>
    /// InputKeyboard selects the keyboard member of the union, and KeyUp marks a key release.
    /// </summary>
    private const uint InputKeyboard = 1;
    private const uint KeyUp = 0x0002;
    /// <summary>
    /// Win32 virtual-key codes, checked before any input is synthesized.
    /// </summary>
    private const int Alt = 18, Control = 17, Shift = 16, LeftWindows = 91, RightWindows = 92;
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputData Data; }
    /// <summary>
    /// The keyboard and mouse members overlap at offset zero. The larger mouse member sizes the
    /// union, so Marshal.SizeOf(Input) gives the size that SendInput checks against its size
    /// argument.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputData { [FieldOffset(0)] public KeyboardInput Keyboard; [FieldOffset(0)] public MouseInput Mouse; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public UIntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public UIntPtr Extra; }

    /// <summary>
    /// Only these request kinds and desktop actions may have a foreground target. Any other kind
    /// returns false, and Target then returns null for it.
    /// </summary>
    public static bool CanProtect(string kind, Dictionary<string,object> payload)
    {
        if (kind == "solidworks_action" || kind == "prompt" || kind == "screenshot") return true;
        if (kind != "desktop_action") return false;
        string action = Json.Str(payload, "action", "");
        return action == "activate_window" || action == "start_solidworks" || action == "powershell" || action == "shell" || action == "run_process";
    }

    /// <summary>
    /// Returns the window target for a request, or null when none applies. An explicit "foreground"
    /// value wins over the defaults below.
    /// </summary>
    public static Dictionary<string,object> Target(string kind, Dictionary<string,object> payload)
    {
        if (!CanProtect(kind, payload)) return null;
        object explicitTarget;
        if (payload.TryGetValue("foreground", out explicitTarget))
        {
            // An explicit false opts the request out of foreground protection.
            if (explicitTarget is bool && !(bool)explicitTarget) return null;
            var target = explicitTarget as Dictionary<string,object>;
            // A non-object value, or an object with neither app nor window_id, is rejected rather
            // than ignored.
            if (target == null || String.IsNullOrWhiteSpace(Json.Str(target, "app", "")) && String.IsNullOrWhiteSpace(Json.Str(target, "window_id", "")))
                throw new ArgumentException("foreground must be false or an object containing app or window_id.");
            return target;
        }
        // A document-bound CAD action must have its document/a graphical CAD
        // view in front, even if something else stole focus during a request
        // round-trip. Other explicit desktop actions keep their user context.
        var arguments = Json.Obj(payload.ContainsKey("arguments") ? payload["arguments"] : null);
        // By this code, a solidworks_action with no document_path argument, or a screenshot whose
        // target is absent or "solidworks", gets the CAD app as its target. Every other case gets
        // null.
        return (kind == "solidworks_action" && !arguments.ContainsKey("document_path")) ||
            (kind == "screenshot" && Json.Str(payload, "target", "solidworks") == "solidworks")
            ? new Dictionary<string,object>{{"app","solidworks"}} : null;
    }

    /// <summary>
    /// Maps a target to a window handle, or to IntPtr.Zero when nothing suitable exists. A
    /// malformed window_id or app name throws ArgumentException.
    /// </summary>
    public static IntPtr Resolve(Dictionary<string,object> target)
    {
        string windowId = Json.Str(target, "window_id", "");
        if (windowId != "")
        {
            long value;
            // Zero is rejected as an id because a zero handle names no window.
            if (!Int64.TryParse(windowId, out value) || value == 0) throw new ArgumentException("Invalid foreground window_id.");
            IntPtr window = new IntPtr(value);
            // The out value is the owning process id, and it stays 0 when the handle is stale.
            uint process; GetWindowThreadProcessId(window, out process);
            if (!IsWindow(window) || process == 0) return IntPtr.Zero;
            // Avoid resurrecting/editing a recycled handle that now belongs to a
            // different process or to another of this bridge's sessions.
            try
            {
                // GetProcessById throws ArgumentException if the process has already exited, and
                // that case is caught below as no window.
                using (Process p = Process.GetProcessById((int)process))
                    return p.SessionId == Process.GetCurrentProcess().SessionId ? window : IntPtr.Zero;
            }
            catch (ArgumentException) { return IntPtr.Zero; }
        }
        string app = Json.Str(target,"app","").Trim();
        // "SLDWORKS.exe", "sldworks" and "solidworks" all become the process name "SLDWORKS".
        if (app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) app = app.Substring(0, app.Length - 4);
        if (app.Equals("solidworks",StringComparison.OrdinalIgnoreCase)) app = "SLDWORKS";
        // Separators and colons are rejected, so app can only be a bare process name and never a
        // path.
        if (app.Length == 0 || app.IndexOfAny(new char[]{'/','\\',':'}) >= 0) throw new ArgumentException("foreground.app must name an application process.");
        IntPtr result = IntPtr.Zero; int session = Process.GetCurrentProcess().SessionId;
        // Processes in other sessions, and processes with no main window, are skipped. A process
        // that exits during the loop throws InvalidOperationException and is skipped too.
        foreach (Process p in Process.GetProcessesByName(app))
        using (p)
        {
            try
            {
                if (p.SessionId != session || p.MainWindowHandle == IntPtr.Zero) continue;
                // Two matching main windows give Zero rather than an arbitrary pick.
                if (result != IntPtr.Zero) return IntPtr.Zero; // ambiguous app target
                result = p.MainWindowHandle;
            }
            catch (InvalidOperationException) { }
        }
        return result;
    }

    /// <summary>
    /// Compares owning process ids, not handles. A dialog of the same process in front therefore
    /// counts as success.
    /// </summary>
    private static bool OwnsForeground(IntPtr window)
    {
        uint owner, foreground;
        GetWindowThreadProcessId(window, out owner);
        GetWindowThreadProcessId(GetForegroundWindow(), out foreground);
        return owner != 0 && owner == foreground;
    }

    public static bool Focus(IntPtr window) { return Focus(window, () => true); }
    /// <summary>
    /// The running callback is checked before each side effect, so a cancellation between steps
    /// stops any further window or keyboard changes.
    /// </summary>
    private static bool Focus(IntPtr window, Func<bool> running)
    {
        if (!running()) return false;
        if (window == IntPtr.Zero || !IsWindow(window)) return false;
        // Restores a minimized window, then polls up to 10 times at 20 ms each (about 200 ms) for
        // the restore to take effect.
        if (IsIconic(window)) { ShowWindowAsync(window, 9 /*SW_RESTORE*/); for(int i=0;i<10 && running() && IsIconic(window);i++) Thread.Sleep(20); }
        if (!running()) return false;
        if (!IsWindowVisible(window)) ShowWindowAsync(window, 5 /*SW_SHOW*/);
        // The window is already in front, so nothing else is done.
        if (!IsIconic(window) && OwnsForeground(window)) return true;
        // Target the app's visible modal rather than its hidden owner. A
        // normal foreground request is otherwise correctly ignored by Windows.
        IntPtr popup = GetLastActivePopup(window);
        // A visible popup, such as a modal dialog, is activated instead of its owner.
        IntPtr requested = popup != IntPtr.Zero && IsWindowVisible(popup) ? popup : window;
        if (!running()) return false;
        // Success is judged by process ownership of the foreground and not by the request's return
        // value.
        if (SetForegroundWindow(requested) && OwnsForeground(window)) return true;

        // Never synthesize input while the physical user is actively driving
        // another application.
        foreach (int key in new[]{Shift,Control,Alt,LeftWindows,RightWindows}) if ((GetAsyncKeyState(key) & 0x8000) != 0) return false;
        // A single Alt press and release. After this synthesized key event, the following
        // SetForegroundWindow call can be honoured.
        var keys = new[]{new Input{Type=InputKeyboard,Data=new InputData{Keyboard=new KeyboardInput{Key=(ushort)Alt}}},
            new Input{Type=InputKeyboard,Data=new InputData{Keyboard=new KeyboardInput{Key=(ushort)Alt,Flags=KeyUp}}}};
        // Do not touch keyboard state after Stop.
        if (!running() || SendInput(2, keys, Marshal.SizeOf(typeof(Input))) != 2) return false;
        if (!running()) return false;
        SetForegroundWindow(requested);
        // Polls up to 5 times at 20 ms each for the foreground change before the final check.
        for(int i=0;i<5 && running() && !OwnsForeground(window);i++) Thread.Sleep(20);
        return OwnsForeground(window);
    }

    /// <summary>
    /// A lease holds a window in front. The constructor focuses once and synchronously, and then
    /// starts a thread that re-resolves the target and refocuses it.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly Thread worker;
        public Lease(Dictionary<string,object> target, CancellationToken cancel, Func<bool> allowed)
        {
            // A request that is already cancelled throws before any window is touched, and a bad
            // target throws from Resolve here.
            cancel.ThrowIfCancellationRequested(); IntPtr window = Resolve(target);
            // Avoid a focus thrash after a user Stop.
            Focus(window, () => !cancel.IsCancellationRequested && allowed());
            // Each pass stops if cancelled or no longer allowed, re-resolves the handle so a
            // recreated window is followed, and refocuses. stop.WaitOne(400) both spaces the
            // passes about 400 ms apart and ends the loop once Dispose sets the event.
            worker = new Thread(delegate(){ do { if (cancel.IsCancellationRequested || !allowed()) return; try { window = Resolve(target); Focus(window, delegate() { return !cancel.IsCancellationRequested && !stop.WaitOne(0) && allowed(); }); } catch(InvalidOperationException) { } catch(Win32Exception) { } } while(!stop.WaitOne(400)); }) { IsBackground=true, Name="Target application foreground" };
            worker.Start();
        }
        /// <summary>
        /// Waits at most one second for the worker. The event is disposed only once the thread has
        /// exited.
        /// </summary>
        public void Dispose() { stop.Set(); if (worker.Join(1000)) stop.Dispose(); }
    }
    /// <summary>
    /// Same as ProtectWhile with a condition that is always true.
    /// </summary>
    public static IDisposable Protect(Dictionary<string,object> target, CancellationToken cancel)
    {
        return ProtectWhile(target, cancel, delegate(){ return true; });
    }
    /// <summary>
    /// A null result means no lease. A using statement on null is allowed in C#, so callers can
    /// wrap the work either way.
    /// </summary>
    public static IDisposable ProtectWhile(Dictionary<string,object> target, CancellationToken cancel, Func<bool> allowed)
    {
        // A pre-dispatch Stop must fail before a modal action can show UI.
        return target == null || !allowed() ? null : new Lease(target, cancel, allowed);
    }
}

/// <summary>
/// Backup settings. The field initializers are the defaults that Parse starts from.
/// </summary>
public sealed class BackupPlan
{
    public bool Enabled;
    /// <summary>
    /// The defaults give a 01:00–06:00 window, 10 idle minutes, 4 MiB chunks, a 4 GiB file cap and
    /// a 300 s poll.
    /// </summary>
    public TimeSpan WindowStart = TimeSpan.FromHours(1), WindowEnd = TimeSpan.FromHours(6);
    public int IdleMinutes = 10;
    public string RunNowId;
    public string ResyncId = "";
    public int ChunkBytes = 4 * 1024 * 1024;
    public long MaxFileBytes = 4L * 1024 * 1024 * 1024;
    public List<string> Include = new List<string>();
    public List<string> Exclude = new List<string>();
    public int PollSeconds = 300;

    /// <summary>
    /// Chunk size limits from 64 KiB to 64 MiB, applied in Parse.
    /// </summary>
    public const int MinChunkBytes = 64 * 1024, MaxChunkBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Builds a plan from parsed JSON. Out-of-range numbers are clamped instead of rejected; only a
    /// null map or a protocol other than 1 throws.
    /// </summary>
    public static BackupPlan Parse(Dictionary<string,object> value)
    {
        if (value == null) throw new InvalidDataException("The backup plan is empty.");
        double protocol = Number(value, "protocol", 1);
        if (protocol != 1) throw new InvalidDataException("The server uses backup protocol " + protocol.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; this Bridge supports protocol 1.");
        var plan = new BackupPlan();
        object raw;
        // Enabled is true only for a real boolean true. A string "true" leaves it false.
        plan.Enabled = value.TryGetValue("enabled", out raw) && raw is bool && (bool) raw;
        var window = Json.Obj(value.ContainsKey("window") ? value["window"] : null);
        TimeSpan start, end;
        // Both times must parse, or the default window is kept. For example, a good start with a
        // bad end changes neither.
        if (TryClock(Json.Str(window, "start", ""), out start) && TryClock(Json.Str(window, "end", ""), out end)) { plan.WindowStart = start; plan.WindowEnd = end; }
        plan.IdleMinutes = (int) Clamp(Number(value, "idle_minutes", 10), 0, 1440);
        // An empty run_now_id is stored as null, so an empty string never counts as a manual
        // request.
        string runNowId = Json.Str(value, "run_now_id", null); plan.RunNowId = String.IsNullOrEmpty(runNowId) ? null : runNowId;
        plan.ResyncId = Json.Str(value, "resync_id", "");
        // For example, a chunk_bytes of 1000 becomes 65536, and 10^9 becomes 67108864.
        plan.ChunkBytes = (int) Clamp(Number(value, "chunk_bytes", 4 * 1024 * 1024), BackupPlan.MinChunkBytes, BackupPlan.MaxChunkBytes);
        double maximum = Number(value, "max_file_bytes", 4294967296);
        // Zero or a negative value restores the 4 GiB default, and larger values are capped at
        // 2^50 bytes before the cast to long.
        plan.MaxFileBytes = maximum <= 0 ? 4294967296 : (long) Math.Min(maximum, 1125899906842624.0);
        plan.Include = Strings(value, "include"); plan.Exclude = Strings(value, "exclude");
        // The poll interval is clamped to 30–3600 seconds.
        plan.PollSeconds = (int) Clamp(Number(value, "poll_seconds", 300), 30, 3600);
        return plan;
    }

    /// <summary>
    /// Accepts "H:MM" or "HH:MM". NumberStyles.None rejects signs and spaces inside the parts, and
    /// 24:00 is allowed and maps to midnight.
    /// </summary>
    public static bool TryClock(string text, out TimeSpan value)
    {
        value = TimeSpan.Zero;
        if (String.IsNullOrWhiteSpace(text)) return false;
        string[] p = text.Trim().Split(':');
        int h, m;
        // For example, "7:05" passes, while "07:5", "24:30", "12:60" and "1:2:3" all fail.
        if (p.Length != 2 || p[1].Length != 2 || p[0].Length < 1 || p[0].Length > 2 ||
            !Int32.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out h) ||
            !Int32.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out m) ||
            m > 59 || h > 24 || h == 24 && m != 0) return false;
        // The modulo turns 24:00 into 00:00.
        value = new TimeSpan(h % 24, m, 0);
        return true;
    }

    private static double Clamp(double value, double low, double high) { return Math.Max(low, Math.Min(high, value)); }
    private static double Number(Dictionary<string,object> map, string key, double fallback)
    {
        // Strings and booleans are not coerced, so "10" falls back just like a missing key.
        object raw; if (!map.TryGetValue(key, out raw) || raw == null || raw is bool || raw is string) return fallback;
        // Numeric types convert, while NaN, infinities and conversion failures fall back.
        try { double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture); return Double.IsNaN(d) || Double.IsInfinity(d) ? fallback : d; }
        catch { return fallback; }
    }
    private static List<string> Strings(Dictionary<string,object> map, string key)
    {
        object raw; if (!map.TryGetValue(key, out raw) || raw == null || raw is string || !(raw is System.Collections.IEnumerable)) return new List<string>();
        // Non-string items are dropped, and items are trimmed and kept only at 1 to 1024
        // characters. At most the first 256 items that survive are returned.
        return ((System.Collections.IEnumerable) raw).Cast<object>().OfType<string>().Select(delegate(string item){ return item.Trim(); }).Where(delegate(string item){ return item.Length > 0 && item.Length <= 1024; }).Take(256).ToList();
    }
}

public static class BackupSchedule
{
    // The daily window may cross midnight. Its identity starts at the
    // configured trigger time, so 22:00–06:00 is nightly, not every morning.
    public static DateTime? CurrentWindowStart(TimeSpan start, TimeSpan end, DateTime local)
    {
        // Returns the local start of the window that contains local, or null outside it. For
        // 22:00–06:00 at 03:00, the result is the previous day at 22:00.
        DateTime day = local.Date;
        TimeSpan at = local.TimeOfDay;
        // Equal start and end make a window covering the whole day, so this branch never returns
        // null.
        if (start == end) return at >= start ? day + start : day.AddDays(-1) + start;
        // A window within one day: the start is inclusive and the end exclusive.
        if (start < end) return at >= start && at < end ? day + start : (DateTime?) null;
        // The window crosses midnight. The evening part belongs to today's start and the
        // early-morning part to yesterday's.
        if (at >= start) return day + start;
        if (at < end) return day.AddDays(-1) + start;
        return null;
    }

    public static bool InWindow(TimeSpan start, TimeSpan end, DateTime local)
    {
        return CurrentWindowStart(start, end, local).HasValue;
    }

    /// <summary>
    /// Returns a start strictly after local. At exactly the start time, the next day's start is
    /// returned.
    /// </summary>
    public static DateTime NextWindowStart(TimeSpan start, DateTime local)
    {
        DateTime today = local.Date + start;
        return today > local ? today : today.AddDays(1);
    }

    /// <summary>
    /// A stable id for a window occurrence, built from its start minute. Both halves of a window
    /// that crosses midnight share one key.
    /// </summary>
    public static string WindowKey(TimeSpan start, TimeSpan end, DateTime local)
    {
        DateTime? day = CurrentWindowStart(start, end, local);
        return day == null ? null : day.Value.ToString("yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static DateTime ToUtc(DateTime local)
    {
        // Utc input is passed through unchanged. Local and Unspecified are both read as local
        // wall-clock time.
        if (local.Kind == DateTimeKind.Utc) return local;
        DateTime unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A wall-clock time skipped by DST cannot be converted directly.
        try { return TimeZoneInfo.ConvertTimeToUtc(unspecified, TimeZoneInfo.Local); }
        catch (ArgumentException) { return TimeZoneInfo.ConvertTimeToUtc(unspecified.AddHours(1), TimeZoneInfo.Local); }
    }

    public static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Out-of-range values become 0, which formats as the FILETIME epoch.
    /// </summary>
    public static string FileTimeIso(long fileTime)
    {
        // DateTime's maximum is below FILETIME's maximum; treat the rare
        // wraparound/corrupt directory FILETIME as unknown rather than crash.
        if (fileTime < 0 || fileTime > 2650467743999999999L) fileTime = 0;
        return Iso(DateTime.FromFileTimeUtc(fileTime));
    }
}

/// <summary>
/// Snapshot of every input that Decide weighs. Allowed defaults to true, and the other flags
/// default to false.
/// </summary>
public sealed class BackupConditions
{
    public bool PlanKnown, Enabled, AuthBlocked, StorageFull, ManualPending;
    public bool InWindow, WindowDone, BackoffActive, JobActive, CadBusy, OnBattery;
    public long IdleMilliseconds;
    public int IdleMinutes;
    public bool Allowed = true;
}
/// <summary>
/// Run is false for every Wait result. State is the status to report, and Reason is set only when
/// Run is true.
/// </summary>
public sealed class BackupDecision { public bool Run; public string Reason, State; }

public static class BackupPolicy
{
    // A manual run has a specific user intent and may execute outside the
    // nightly window. Automatic resync/all-server work remains nightly.
    public static BackupDecision Decide(BackupConditions c)
    {
        // Checks run in precedence order: permission, then auth, then plan state. A manual request
        // is checked before the window.
        if (!c.Allowed) return Wait("disabled");
        if (c.AuthBlocked) return Wait("error");
        if (!c.PlanKnown || !c.Enabled) return Wait("disabled");

        // A manual run skips the window, battery and input-idle checks, but still waits for a
        // backoff, a job or CAD activity.
        if (c.ManualPending)
        {
            if (c.BackoffActive) return Wait("error");
            if (c.JobActive || c.CadBusy) return Wait("waiting_idle");
            return new BackupDecision { Run = true, Reason = "manual", State = "scanning" };
        }

        // The storage_full state replaces the normal waiting state only outside the window or
        // after the window is done.
        if (!c.InWindow) return Wait(c.StorageFull ? "storage_full" : "waiting_window");
        if (c.WindowDone) return Wait(c.StorageFull ? "storage_full" : "idle");
        if (c.BackoffActive) return Wait("error");
        // For example, with IdleMinutes 10 and 5 minutes since input, the result is waiting_idle.
        if (c.JobActive || c.CadBusy || c.OnBattery || !Idle(c.IdleMilliseconds, c.IdleMinutes))
            return Wait("waiting_idle");
        return new BackupDecision { Run = true, Reason = "nightly", State = "scanning" };
    }

    /// <summary>
    /// With 10 minutes the threshold is 600000 ms. Zero minutes always counts as idle, and the long
    /// multiply avoids int overflow.
    /// </summary>
    public static bool Idle(long idleMilliseconds, int idleMinutes)
    {
        return idleMilliseconds >= idleMinutes * 60000L;
    }

    // One precedence order for pausing a live scan or transfer. A manual run
    // ignores the window/battery/input-idle policy and stops only for a higher
    // priority bridge task, missing server permission, or local CAD activity.
    public static string PauseReason(string reason, bool allowed, bool inWindow,
        long idleMilliseconds, int idleMinutes, bool jobActive, bool cadBusy, bool onBattery)
    {
        // Returns null to continue, or the reason to pause or stop. Lost permission comes first
        // for both manual and nightly runs.
        if (!allowed) return "disconnected";
        bool manual = reason == "manual";
        if (!manual && !inWindow) return "window";
        if (jobActive) return "job";
        if (cadBusy) return "solidworks";
        // A manual run only pauses for the checks above.
        if (manual) return null;
        if (onBattery) return "battery";
        if (!Idle(idleMilliseconds, idleMinutes)) return "input";
        return null;
    }

    /// <summary>
    /// Leaving the window or losing permission ends the run; every other pause can resume.
    /// </summary>
    public static bool EndsRun(string pause) { return pause == "window" || pause == "disconnected"; }

    /// <summary>
    /// Builds a non-running decision with only State set.
    /// </summary>
    private static BackupDecision Wait(string state) { return new BackupDecision { State = state }; }
}

/// <summary>
/// FoldersOnlyAtTop is true only for the system volume root added by Build.
/// </summary>
public sealed class BackupRoot { public string Path; public bool FoldersOnlyAtTop; }

// These helpers are independent of the scanner, so the volume classification
// and path policy can be exercised directly.
public static class BackupRoots
{
    /// <summary>
    /// Characters invalid in Windows paths. ':' is checked separately in Normalize.
    /// </summary>
    private static readonly char[] Forbidden = new[] {'<','>','\"','|','?','*'};

    /// <summary>
    /// Returns "X:\part\part" form with an upper-case drive letter, no trailing separator except on
    /// a bare drive root, and forward slashes turned into backslashes. Anything that is not an
    /// absolute local drive path gives null.
    /// </summary>
    public static string Normalize(string path)
    {
        if (String.IsNullOrWhiteSpace(path)) return null;
        string p = path.Trim().Replace('/', '\\');
        // Only an ASCII drive letter followed by ':' is accepted. UNC paths and relative paths
        // give null.
        if (p.Length < 2 || p[0] > 127 || !Char.IsLetter(p[0]) || p[1] != ':') return null;
        // A bare "d:" becomes "d:\", which Normalize returns as "D:\".
        if (p.Length == 2) p += "\\";
        if (p[2] != '\\' || p.IndexOf(':', 2) >= 0 || p.IndexOfAny(Forbidden) >= 0 || p.Any(delegate(char c){return c < ' ';})) return null;
        string rest = p.Substring(3).TrimEnd('\\');
        string[] parts = rest.Length == 0 ? new string[0] : rest.Split('\\');
        // Empty segments, such as "C:\a\\b", and dot segments give null rather than being
        // resolved.
        foreach (string part in parts) if (part.Length == 0 || part == "." || part == "..") return null;
        return Char.ToUpperInvariant(p[0]) + ":\\" + String.Join("\\", parts);
    }

    public static bool Same(string a, string b)
    {
        return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strict containment with a segment boundary. "C:\Data\x" is within "C:\Data", but
    /// "C:\Database" is not; any longer path on the drive is within "C:\".
    /// </summary>
    public static bool Within(string path, string root)
    {
        if (path == null || root == null || path.Length <= root.Length || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        return root.EndsWith("\\", StringComparison.Ordinal) || path[root.Length] == '\\';
    }

    /// <summary>
    /// Avoids a doubled separator when folder is a drive root such as "C:\".
    /// </summary>
    public static string Join(string folder, string name)
    {
        return folder.EndsWith("\\", StringComparison.Ordinal) ? folder + name : folder + "\\" + name;
    }

    public static bool IsDriveRoot(string folder)
    {
        return folder != null && folder.Length == 3 && folder[1] == ':' && folder[2] == '\\';
    }

    // Profile and its containing volume are always available. The OS system
    // volume is included but scanned folders-only at the top level; all other
    // fixed volumes are included by default, excluding optical/network maps.
    public static List<BackupRoot> Build(string profile, string systemDrive,
        IEnumerable<string> fixedDrives, IEnumerable<string> include)
    {
        // The order matters because Add keeps the first root for a path. The profile comes first,
        // then the system drive root as folders-only, so the same drive found later among fixed
        // drives stays folders-only.
        var roots = new List<BackupRoot>();
        Add(roots, profile, false);
        string system = Normalize(systemDrive);
        // Substring(0, 3) keeps only the drive root, for example "C:\" from "C:\Windows".
        if (system != null) Add(roots, system.Substring(0, 3), true);
        foreach (string drive in fixedDrives ?? new string[0])
        {
            string normalized = Normalize(drive);
            if (normalized != null) Add(roots, normalized.Substring(0, 3), false);
        }
        // Include entries are added last and are normalized and de-duplicated like the others.
        foreach (string root in include ?? new string[0]) Add(roots, root, false);
        return roots;
    }

    private static void Add(List<BackupRoot> roots, string path, bool foldersOnly)
    {
        string normalized = Normalize(path);
        // Duplicates are compared case-insensitively, and invalid paths are skipped without error.
        if (normalized == null || roots.Any(delegate(BackupRoot r){return Same(r.Path, normalized);})) return;
        roots.Add(new BackupRoot { Path = normalized, FoldersOnlyAtTop = foldersOnly });
    }

    /// <summary>
    /// Uses the live profile folder and drives, passing only ready fixed drives that are not
    /// substitutes. Falls back to "C:\" when the Windows folder is unknown.
    /// </summary>
    public static List<BackupRoot> Defaults(BackupPlan plan)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string system = String.IsNullOrEmpty(windows) ? "C:\\" : Path.GetPathRoot(windows);
        var drives = new List<string>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // A drive that fails to report its type or readiness is skipped.
            try { if (drive.DriveType == DriveType.Fixed && drive.IsReady && !BackupNative.IsSubstitute(drive.Name)) drives.Add(drive.Name); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return Build(profile, system, drives, plan == null ? null : plan.Include);
    }

    /// <summary>
    /// Picks the most specific root. A path under the profile on C: maps to the profile root and
    /// not to the folders-only "C:\" root. Returns null when no root matches.
    /// </summary>
    public static BackupRoot Owner(IEnumerable<BackupRoot> roots, string path)
    {
        BackupRoot best = null;
        foreach (BackupRoot root in roots)
            if (Same(path, root.Path) || Within(path, root.Path))
                if (best == null || root.Path.Length > best.Path.Length) best = root;
        return best;
    }
}

/// <summary>
/// Exclusion rules derived from a plan for use during a scan.
/// </summary>
public sealed class BackupScope
{
    public string Profile, DataFolder;
    public readonly HashSet<string> ExcludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> ExcludedPaths = new List<string>();
    public long MaxFileBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Splits plan.Exclude entries: those that normalize as absolute paths become path exclusions,
    /// and bare names without separators or colons become name exclusions. Other entries, such as
    /// relative paths, are dropped.
    /// </summary>
    public static BackupScope Create(string profile, string dataFolder, BackupPlan plan)
    {
        var s = new BackupScope { Profile = BackupRoots.Normalize(profile), DataFolder = BackupRoots.Normalize(dataFolder), MaxFileBytes = plan.MaxFileBytes };
        foreach (string item in plan.Exclude)
        {
            string normalized = BackupRoots.Normalize(item);
            if (normalized != null) s.ExcludedPaths.Add(normalized);
            else if (item.IndexOfAny(new[]{'\\','/',':'}) < 0 && item != "." && item != "..") s.ExcludedNames.Add(item);
        }
        return s;
    }

    /// <summary>
    /// A path is excluded if it equals, or lies under, the data folder or any excluded path. Names
    /// in ExcludedNames are not checked by this method.
    /// </summary>
    public bool Excluded(string full)
    {
        if (DataFolder != null && (BackupRoots.Same(full, DataFolder) || BackupRoots.Within(full, DataFolder))) return true;
        foreach (string path in ExcludedPaths) if (BackupRoots.Same(full, path) || BackupRoots.Within(full, path)) return true;
        return false;
    }
}
}
