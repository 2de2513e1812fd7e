using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The host's command table with the network and camera commands, run as the connection runs
/// them (a live ticket of one connection).
/// </summary>
sealed class DeviceHost : IDisposable
{
    readonly HostCommands commands = new HostCommands();
    readonly CommandLifetime lifetime = new CommandLifetime();
    readonly CommandLifetime.Ticket ticket;
    internal readonly HostDeviceCommands Devices;
    internal DeviceHost(HostDeviceCommands devices) { Devices = devices; devices.AddTo(commands); ticket = lifetime.Begin(CancellationToken.None); }
    internal DeviceHost(string exe) : this(new HostDeviceCommands(exe)) {}
    internal Dictionary<string, object> Run(string command, Dictionary<string, object> args)
    {
        return Json(commands.Run(lifetime, ticket, new Dictionary<string, object> { { "command", command }, { "args", args } }, step => { }));
    }
    internal static Dictionary<string, object> Json(object value)
    {
        var json = new JavaScriptSerializer();
        return (Dictionary<string, object>)json.DeserializeObject(json.Serialize(value));
    }
    internal void Disconnect() { lifetime.Invalidate(ticket); commands.Disconnect(); }
    public void Dispose() { Devices.Dispose(); }
}

/// <summary>
/// The host's network commands on this machine (probes only to 127.0.0.1 / localhost), and the
/// rules they rest on, with a test provider wherever traffic would leave the machine.
/// </summary>
public class HostNetworkTests
{
    static Dictionary<string, object> Args(params object[] pairs)
    {
        var args = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
        return args;
    }

    [Fact]
    public void StatusListsThisMachinesAdapters()
    {
        using (var host = new DeviceHost("RenlaVan.exe"))
        {
            var adapters = ((object[])host.Run("network_status", null)["adapters"]).Cast<Dictionary<string, object>>().ToArray();
            var expected = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToArray();
            Assert.Equal(expected.Select(n => n.Id), adapters.Select(a => (string)a["id"]));
            foreach (var adapter in adapters)
            {
                var item = expected.Single(n => n.Id == (string)adapter["id"]);
                Assert.Equal(item.GetIPProperties().UnicastAddresses.Select(u => u.Address.ToString()), ((object[])adapter["addresses"]).Cast<string>());
                Assert.Equal(string.Join(":", item.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), adapter["mac"]);
                // No adapter here is Wi-Fi; a Wi-Fi one would read through the WLAN stand-in.
                Assert.Equal("not_wifi", ((Dictionary<string, object>)adapter["wireless"])["unavailable_reason"]);
            }
            Assert.Equal("Unsupported argument: verbose", Assert.Throws<ArgumentException>(() => host.Run("network_status", Args("verbose", true))).Message);
        }
    }

    [Fact]
    public void StatusGivesThePrefixLengthOfTheDiscoveryMask()
    {
        var provider = new Provider();
        provider.Adapters.Add(new NetworkAdapterRecord { Id = "lan", Status = "up", DiscoveryAddress = IPAddress.Parse("192.168.1.20"), DiscoveryMask = IPAddress.Parse("255.255.252.0") });
        var adapter = (Dictionary<string, object>)((object[])DeviceHost.Json(NetworkSupport.Status(provider, DateTime.UtcNow))["adapters"])[0];
        Assert.Equal(22, adapter["prefix_length"]);
        Assert.Equal("255.255.252.0", adapter["netmask"]);
    }

    [Fact]
    public void DevicesReadTheKernelNeighbourTable()
    {
        var provider = new WindowsNetworkSupportProvider();
        var arp = File.ReadAllLines("/proc/net/arp").Skip(1).Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => Convert.ToInt32(f[2], 16) != 0 && f[3] != "00:00:00:00:00:00").ToArray();
        using (var host = new DeviceHost("RenlaVan.exe"))
            foreach (var adapter in provider.GetAdapters())
            {
                var rows = arp.Where(f => f[5] == adapter.Name).Select(f => f[0] + " " + f[3].ToUpperInvariant()).OrderBy(t => t);
                var neighbors = provider.GetNeighbors(adapter);
                Assert.Equal(rows, neighbors.Select(n => n.Ip + " " + n.Mac).OrderBy(t => t));
                if (adapter.Status != "up" || adapter.DiscoveryAddress == null)
                {
                    var error = Assert.Throws<ArgumentException>(() => host.Run("network_devices", Args("adapter_id", adapter.Id)));
                    Assert.Contains(adapter.Status != "up" ? "not connected" : "no connected private IPv4 subnet", error.Message);
                }
                else
                {
                    var devices = ((object[])host.Run("network_devices", Args("adapter_id", adapter.Id.ToUpperInvariant()))["devices"]).Cast<Dictionary<string, object>>();
                    Assert.All(devices, d => Assert.Contains((string)d["ip"] + " " + d["mac"], rows));
                }
            }
    }

    [Fact]
    public async Task ActiveDiscoveryMergesNeighboursAndPingReplies()
    {
        var provider = new Provider { Replies = { "10.1.2.1", "10.1.2.7" } };
        provider.Adapters.Add(new NetworkAdapterRecord { Id = "lan-" + Guid.NewGuid(), Status = "up", DiscoveryAddress = IPAddress.Parse("10.1.2.5"), DiscoveryMask = IPAddress.Parse("255.255.0.0") });
        provider.Neighbors.AddRange(new[] { new NetworkDeviceRecord { Ip = "10.1.2.9", Mac = "AA:00:00:00:00:09" }, new NetworkDeviceRecord { Ip = "10.1.2.7", Mac = "AA:00:00:00:00:07" },
            new NetworkDeviceRecord { Ip = "10.1.3.1", Mac = "AA:00:00:00:00:31" }, new NetworkDeviceRecord { Ip = "10.1.2.255", Mac = "FF:FF:FF:FF:FF:FF" } });
        var result = DeviceHost.Json(await NetworkSupport.Devices(Args("adapter_id", provider.Adapters[0].Id, "active", true), provider, DateTime.UtcNow));
        Assert.Equal("10.1.2.0/24", result["scope"]);
        Assert.Equal(true, result["truncated"]);
        Assert.Equal(new[] { "10.1.2.1 ping reachable", "10.1.2.7 arp+ping reachable", "10.1.2.9 arp unknown" },
            ((object[])result["devices"]).Cast<Dictionary<string, object>>().Select(d => d["ip"] + " " + d["source"] + " " + d["state"]));
        Assert.Equal(253, provider.Pinged.Count);
        Assert.DoesNotContain("10.1.2.5", provider.Pinged);
    }

    [Fact]
    public void ActiveScanCooldownIsThirtySecondsPerAdapter()
    {
        string adapter = "cooldown-" + Guid.NewGuid(); var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        NetworkSupport.EnforceActiveScanCooldown(adapter, start);
        NetworkSupport.EnforceActiveScanCooldown("other-" + adapter, start);
        Assert.Equal("Active discovery for this adapter is available once every 30 seconds",
            Assert.Throws<InvalidOperationException>(() => NetworkSupport.EnforceActiveScanCooldown(adapter.ToUpperInvariant(), start.AddSeconds(29.9))).Message);
        NetworkSupport.EnforceActiveScanCooldown(adapter, start.AddSeconds(30));
        Assert.Throws<InvalidOperationException>(() => NetworkSupport.EnforceActiveScanCooldown(adapter, start.AddSeconds(31)));
    }

    [Fact]
    public async Task ProbesOfThisMachine()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        full.Bind(new IPEndPoint(IPAddress.Loopback, 0)); full.Listen(0);
        int open = ((IPEndPoint)listener.LocalEndpoint).Port, backlogged = ((IPEndPoint)full.LocalEndPoint).Port, refused;
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) { probe.Bind(new IPEndPoint(IPAddress.Loopback, 0)); refused = ((IPEndPoint)probe.LocalEndPoint).Port; }
        // The listener of backlog 0 takes one connection; later connects wait unanswered.
        var first = new TcpClient(); await first.ConnectAsync(IPAddress.Loopback, backlogged);
        int unobserved = 0; EventHandler<UnobservedTaskExceptionEventArgs> count = (s, e) => Interlocked.Increment(ref unobserved);
        TaskScheduler.UnobservedTaskException += count;
        try
        {
            using (var host = new DeviceHost("RenlaVan.exe"))
            {
                Func<Dictionary<string, object>, Dictionary<string, object>> run = a => host.Run("network_probe", a);
                var ping = run(Args("kind", "ping", "target", "127.0.0.1", "timeout_ms", 1000));
                Assert.Equal(true, ping["success"]); Assert.Null(ping["error_code"]);
                var dns = run(Args("kind", "dns", "target", "localhost"));
                Assert.Equal(true, dns["success"]); Assert.Contains("127.0.0.1", ((object[])dns["addresses"]).Cast<string>());
                var tcp = run(Args("kind", "tcp", "target", "127.0.0.1", "port", open));
                Assert.Equal(true, tcp["success"]); Assert.Equal(open, tcp["port"]);
                var closed = run(Args("kind", "tcp", "target", "127.0.0.1", "port", refused));
                Assert.Equal(false, closed["success"]); Assert.Equal("network_error", closed["error_code"]);
                var late = run(Args("kind", "tcp", "target", "127.0.0.1", "port", backlogged, "timeout_ms", 200));
                Assert.Equal(false, late["success"]); Assert.Equal("timeout", late["error_code"]);
                var bad = Assert.Throws<ArgumentException>(() => run(Args("kind", "tcp", "target", "127.0.0.1")));
                Assert.Equal("TCP probe requires port", bad.Message);
            }
            // The connect abandoned on timeout faults once its client is closed; that failure is
            // observed, not left to the finalizer.
            for (int i = 0; i < 5; i++) { await Task.Delay(100); GC.Collect(); GC.WaitForPendingFinalizers(); }
            Assert.Equal(0, unobserved);
        }
        finally { TaskScheduler.UnobservedTaskException -= count; first.Close(); full.Close(); listener.Stop(); }
    }

    [Theory]
    [InlineData("ping|127.0.0.1", "ping 127.0.0.1 0 3000")]
    [InlineData("TCP|host.example|80|250", "tcp host.example 80 250")]
    [InlineData("tcp|127.0.0.1|80.0", "tcp 127.0.0.1 80 3000")]
    [InlineData("tcp|127.0.0.1", "TCP probe requires port")]
    [InlineData("tcp|127.0.0.1|80.5", "port must be an integer")]
    [InlineData("tcp|127.0.0.1|65536", "port must be between 1 and 65535")]
    [InlineData("ping|127.0.0.1|80", "port is valid only for TCP probes")]
    [InlineData("dns|bad_name!", "Invalid probe target")]
    [InlineData("dns| localhost", "Invalid target")]
    [InlineData("arp|127.0.0.1", "kind must be ping, dns or tcp")]
    [InlineData("ping|127.0.0.1||49", "timeout_ms must be between 50 and 3000")]
    [InlineData("ping|127.0.0.1|||x", "Unsupported argument: extra")]
    public void ValidateProbe(string fields, string expected)
    {
        // kind|target|port|timeout_ms|extra; JSON numbers arrive as int or, with a fraction, double.
        string[] f = (fields + "||||").Split('|');
        var args = Args("kind", f[0], "target", f[1]);
        if (f[2] != "") args["port"] = f[2].Contains(".") ? (object)double.Parse(f[2]) : int.Parse(f[2]);
        if (f[3] != "") args["timeout_ms"] = long.Parse(f[3]);
        if (f[4] != "") args["extra"] = f[4];
        string actual;
        try { var r = NetworkSupport.ValidateProbe(args); actual = r.Kind + " " + r.Target + " " + r.Port + " " + r.Timeout; }
        catch (ArgumentException error) { actual = error.Message; }
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("192.168.1.20", "255.255.255.0", "192.168.1.0/24", false, 253, "192.168.1.1", "192.168.1.254")]
    [InlineData("10.20.30.40", "255.0.0.0", "10.20.30.0/24", true, 253, "10.20.30.1", "10.20.30.254")]
    [InlineData("172.16.5.6", "255.255.255.252", "172.16.5.4/30", false, 1, "172.16.5.5", "172.16.5.5")]
    [InlineData("192.168.9.9", "255.255.255.255", "192.168.9.9/32", false, 0, null, null)]
    public void DiscoveryPlanFor(string address, string mask, string scope, bool truncated, int count, string firstTarget, string lastTarget)
    {
        var plan = NetworkSupport.DiscoveryPlanFor(IPAddress.Parse(address), IPAddress.Parse(mask));
        Assert.Equal(scope, plan.Scope); Assert.Equal(truncated, plan.Truncated); Assert.Equal(count, plan.Targets.Count);
        Assert.DoesNotContain(IPAddress.Parse(address), plan.Targets);
        Assert.Equal(firstTarget, plan.Targets.Select(t => t.ToString()).FirstOrDefault());
        Assert.Equal(lastTarget, plan.Targets.Select(t => t.ToString()).LastOrDefault());
    }

    [Theory]
    [InlineData("8.8.8.8", "255.255.255.0", "Discovery requires a private IPv4 adapter")]
    [InlineData("192.168.1.2", "255.0.255.0", "IPv4 subnet mask is not contiguous")]
    public void DiscoveryPlanForRefuses(string address, string mask, string message)
    {
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => NetworkSupport.DiscoveryPlanFor(IPAddress.Parse(address), IPAddress.Parse(mask))).Message);
    }

    [Theory]
    [InlineData("486F6D65", 4, "Home")]
    [InlineData("E5AEB6", 3, "家")]
    [InlineData("410A", 2, "0x410A")]
    [InlineData("C328", 2, "0xC328")]
    [InlineData("4142", 3, null)]
    [InlineData("41414141414141414141414141414141414141414141414141414141414141414141", 33, null)]
    public void DecodeSsid(string hex, int length, string expected)
    {
        byte[] bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        Assert.Equal(expected, NetworkSupport.DecodeSsid(bytes, length));
    }

    [Fact]
    public void WifiNeverThrows()
    {
        // Linux has no WLAN service: the stand-in answers as Windows does when it is stopped.
        Assert.Equal("wlan_service_not_running", NativeNetwork.Wifi(Guid.NewGuid().ToString("B")).UnavailableReason);
        Assert.Equal("wlan_interface_not_found", NativeNetwork.Wifi("wlan0").UnavailableReason);
    }

    sealed class Provider : INetworkSupportProvider
    {
        public List<NetworkAdapterRecord> Adapters = new List<NetworkAdapterRecord>();
        public List<NetworkDeviceRecord> Neighbors = new List<NetworkDeviceRecord>();
        public HashSet<string> Replies = new HashSet<string>();
        public List<string> Pinged = new List<string>();
        public IList<NetworkAdapterRecord> GetAdapters() { return Adapters; }
        public IList<NetworkDeviceRecord> GetNeighbors(NetworkAdapterRecord adapter) { return Neighbors; }
        public Task<bool> Ping(string target, int timeout) { lock (Pinged) Pinged.Add(target); return Task.FromResult(Replies.Contains(target)); }
        public Task<string[]> Dns(string target, int timeout) { throw new NotSupportedException(); }
        public Task<bool> Tcp(string target, int port, int timeout) { throw new NotSupportedException(); }
    }
}
