/*
 * Prepares the process for host WebSocket connections. Initialize registers an assembly resolver
 * that loads three bundled transport libraries from embedded resources, and ConfigureDpi sets DPI
 * awareness. HostSocket wraps either the system ClientWebSocket or the bundled managed one. At
 * construction it captures connect, header and proxy delegates, so later calls work the same way
 * on either implementation. The constructor calls Initialize first, so the resolver is registered
 * before the managed type is first needed.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static class HostDependencies
{
    private static bool initialized;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    public static void Initialize()
    {
        // The flag makes repeated calls register only one resolver handler.
        if (initialized) return;
        initialized = true;
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            // Returning null for any other name leaves that load to the runtime's normal handling.
            if (name != "System.Net.WebSockets.Client.Managed" && name != "System.Buffers" && name != "System.Numerics.Vectors") return null;
            // The resource is looked up by the simple assembly name plus ".dll". A missing
            // resource throws instead of returning null, so a broken bundle fails loudly.
            using (Stream input = typeof(HostDependencies).Assembly.GetManifestResourceStream(name + ".dll"))
            {
                if (input == null) throw new FileNotFoundException("Bundled transport dependency is missing", name);
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return Assembly.Load(output.ToArray());
                }
            }
        };
    }

    public static void ConfigureDpi()
    {
        // If the newer entry point is missing, this falls back to the older process-wide
        // SetProcessDPIAware call.
        try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); }
        catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
    }
}

internal sealed class HostSocket : IDisposable
{
    private readonly WebSocket socket;
    private readonly Func<Uri, CancellationToken, Task> connect;
    private readonly Action<string, string> header;
    private readonly Action<System.Net.IWebProxy> proxy;
    public bool Managed { get; private set; }

    /// <summary>
    /// Windows versions below 6.2 use the bundled managed implementation, and newer ones use the
    /// built-in ClientWebSocket.
    /// </summary>
    public HostSocket() : this((Environment.OSVersion.Version < new Version(6, 2))) { }

    internal HostSocket(bool managed)
    {
        HostDependencies.Initialize();
        Managed = managed;
        // The managed path returns early and skips the native setup below. Both paths use the same
        // 10-second keep-alive.
        if (managed) { socket = CreateManaged(out connect, out header, out proxy); return; }
        var native = new ClientWebSocket();
        native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        socket = native;
        connect = native.ConnectAsync;
        header = native.Options.SetRequestHeader;
        proxy = delegate(System.Net.IWebProxy value) { native.Options.Proxy = value; };
    }

    /// <summary>
    /// Keeping this method out of the constructor stops the managed type from being resolved until
    /// the method runs, which is after Initialize has registered the resolver.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WebSocket CreateManaged(out Func<Uri, CancellationToken, Task> connect, out Action<string, string> header, out Action<System.Net.IWebProxy> proxy)
    {
        var value = new System.Net.WebSockets.Managed.ClientWebSocket();
        value.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        connect = value.ConnectAsync;
        header = value.Options.SetRequestHeader;
        proxy = delegate(System.Net.IWebProxy entry) { value.Options.Proxy = entry; };
        return value;
    }

    public WebSocketState State { get { return socket.State; } }
    public void SetRequestHeader(string name, string value) { header(name, value); }
    public void SetProxy(System.Net.IWebProxy value) { proxy(value); }

    public async Task ConnectAsync(Uri uri, CancellationToken cancel)
    {
        // Aborting on cancellation unblocks a connect that is still waiting.
        using (cancel.Register(socket.Abort))
        {
            // When cancellation was requested, any failure, including the one caused by the abort,
            // surfaces as OperationCanceledException. Otherwise the original exception is
            // rethrown.
            try { await connect(uri, cancel); }
            catch (Exception) { cancel.ThrowIfCancellationRequested(); throw; }
        }
    }

    /// <summary>
    /// Send, receive, abort and dispose pass straight through to the wrapped socket.
    /// </summary>
    public Task SendAsync(ArraySegment<byte> data, WebSocketMessageType type, bool end, CancellationToken cancel) { return socket.SendAsync(data, type, end, cancel); }
    public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> data, CancellationToken cancel) { return socket.ReceiveAsync(data, cancel); }
    public void Abort() { socket.Abort(); }
    public void Dispose() { socket.Dispose(); }
}
