using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Keeps the Bridge running as the host's managed worker: every 5 seconds it reads the Bridge's status
/// file (its heartbeat fields with the CAD lane's, so it serves BridgeHealthPolicy as both reports) and
/// starts "SolidWorksBridge.exe --managed" hidden when the one it started has exited, or restarts it when
/// the policy finds a stalled poller that may recover; BridgeStartThrottle spaces the starts.
/// </summary>
internal sealed class BridgeSupervisor : IDisposable {
    readonly BridgeStartThrottle throttle = new BridgeStartThrottle();
    readonly string executable, statusFile;
    readonly object gate = new object();
    readonly Timer timer;
    Process process;
    bool disposed;
    internal volatile string State = "starting";

    internal BridgeSupervisor(string executable, string statusFile) {
        this.executable = executable; this.statusFile = statusFile;
        timer = new Timer(delegate { Check(); }, null, 0, 5000);
    }

    void Check() {
        lock (gate) {
            if (disposed) return;
            Dictionary<string, object> status = null;
            try { status = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(statusFile)) as Dictionary<string, object>; }
            catch (Exception) {
                // No status yet, or one being written: the Bridge counts as offline.
            }
            Dictionary<string, object> health = BridgeHealthPolicy.Inspect(status, status, DateTime.UtcNow);
            bool running = process != null && !process.HasExited;
            bool recover = running && ((bool)health["can_recover"] || BridgeHealthPolicy.CanReconnect(status, status));
            if (!File.Exists(executable)) { State = "not installed"; return; }
            State = running ? (string)health["state"] : "stopped";
            if ((running && !recover) || !throttle.TryAcquire(DateTime.UtcNow)) return;
            try {
                if (running) { process.Kill(); process.WaitForExit(5000); }
                if (process != null) process.Dispose();
                process = Process.Start(new ProcessStartInfo(executable, "--managed") {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(executable)
                });
                State = "started";
                Console.WriteLine("Bridge started: " + process.Id + (running ? " (restart of a stalled Bridge)" : ""));
            } catch (Exception error) {
                process = null;
                State = "could not start: " + error.Message;
            }
        }
    }

    /// <summary>
    /// The host's managed Bridge ends with the host.
    /// </summary>
    public void Dispose() {
        lock (gate) {
            disposed = true;
            timer.Dispose();
            try { if (process != null && !process.HasExited) process.Kill(); } catch (Exception) { }
        }
    }
}
