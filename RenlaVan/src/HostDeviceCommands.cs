using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The network and camera commands of the host's connection. One camera session serves them: its
/// lease expiry is checked every second, and capture stops when a connection ends.
/// </summary>
internal sealed class HostDeviceCommands : IDisposable {
    private readonly CameraSession camera;
    private readonly Timer expiry;

    /// <summary>
    /// The camera worker is this program started again: under Mono the process's main module is
    /// the mono binary, so the host passes its own exe.
    /// </summary>
    public HostDeviceCommands(string executablePath) : this(new CameraSession(executablePath)) {}
    internal HostDeviceCommands(CameraSession camera) {
        this.camera = camera;
        expiry = new Timer(delegate { camera.TickExpiry(); }, null, 1000, 1000);
    }

    internal void AddTo(HostCommands commands) {
        commands.Add("network_status", (args, cancel, progress) => { Allow(args); return NetworkSupport.Status(); });
        commands.Add("network_devices", (args, cancel, progress) => Wait(NetworkSupport.Devices(args)));
        commands.Add("network_probe", (args, cancel, progress) => Wait(NetworkSupport.Probe(args)));
        commands.Add("camera_list", (args, cancel, progress) => { Allow(args); return Wait(camera.List(cancel)); });
        commands.Add("camera_start", (args, cancel, progress) => { Allow(args, "device_id", "lease_id"); return Wait(camera.Start(Text(args, "device_id"), Text(args, "lease_id"), cancel)); });
        commands.Add("camera_frame", (args, cancel, progress) => { Allow(args, "lease_id"); return camera.Frame(Text(args, "lease_id")); });
        commands.Add("camera_stop", (args, cancel, progress) => { Allow(args, "lease_id"); return camera.Stop(Text(args, "lease_id")); });
        commands.Add("camera_status", (args, cancel, progress) => { Allow(args); return camera.Status(); });
        commands.Disconnected += camera.StopAll;
    }

    public void Dispose() { expiry.Dispose(); camera.Dispose(); }

    private static T Wait<T>(Task<T> task) { return task.GetAwaiter().GetResult(); }
    private static void Allow(Dictionary<string, object> args, params string[] keys) {
        if (args == null) return;
        foreach (string key in args.Keys) if (Array.IndexOf(keys, key) < 0) throw new ArgumentException("Unsupported argument: " + key);
    }
    /// <summary>
    /// A missing or non-text value is null, which the session's id checks refuse.
    /// </summary>
    private static string Text(Dictionary<string, object> args, string key) {
        object value; return args != null && args.TryGetValue(key, out value) ? value as string : null;
    }
}
