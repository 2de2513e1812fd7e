using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The network and camera commands of the host's connection. One camera session serves them: its
/// lease expiry is checked every second, and Disconnected stops capture when the connection ends.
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

    public Task<object> NetworkStatus(Dictionary<string, object> args) { Allow(args); return Task.FromResult(NetworkSupport.Status()); }
    public Task<object> NetworkDevices(Dictionary<string, object> args) { return NetworkSupport.Devices(args); }
    public Task<object> NetworkProbe(Dictionary<string, object> args) { return NetworkSupport.Probe(args); }
    public async Task<object> CameraList(Dictionary<string, object> args) { Allow(args); return await camera.List().ConfigureAwait(false); }
    public async Task<object> CameraStart(Dictionary<string, object> args) {
        Allow(args, "device_id", "lease_id");
        return await camera.Start(Text(args, "device_id"), Text(args, "lease_id")).ConfigureAwait(false);
    }
    public Task<object> CameraFrame(Dictionary<string, object> args) { Allow(args, "lease_id"); return Task.FromResult<object>(camera.Frame(Text(args, "lease_id"))); }
    public Task<object> CameraStop(Dictionary<string, object> args) { Allow(args, "lease_id"); return Task.FromResult<object>(camera.Stop(Text(args, "lease_id"))); }
    public Task<object> CameraStatus(Dictionary<string, object> args) { Allow(args); return Task.FromResult<object>(camera.Status()); }

    public void Disconnected() { camera.StopAll(); }
    public void Dispose() { expiry.Dispose(); camera.Dispose(); }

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
