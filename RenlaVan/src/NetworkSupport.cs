/*
 * Builds network diagnostic results as anonymous objects: adapter status snapshots, device
 * discovery on an adapter's private IPv4 subnet, and single ping, DNS or TCP probes. Each public
 * entry point creates a WindowsNetworkSupportProvider and passes it to an internal overload, which
 * takes its data from that INetworkSupportProvider. Arguments are checked by RequireKeys, Text and
 * Integer before any network call. Discovery merges the provider's neighbor list with optional
 * pings across a plan of at most 254 hosts. Active scans are rate-limited per adapter through a
 * lock-guarded dictionary shared by all callers, and every ping, DNS or TCP call is bounded by
 * Within.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class NetworkSupport {
    /// <summary>
    /// MaxAdapters caps Status output and MaxNeighbors caps the device list. DiscoveryParallelism
    /// limits concurrent pings. DiscoveryPingTimeout is in milliseconds and serves as both the
    /// provider's ping timeout and the Within limit.
    /// </summary>
    private const int MaxAdapters = 64, MaxNeighbors = 512, DiscoveryParallelism = 16,
        DiscoveryPingTimeout = 700;
    /// <summary>
    /// Accepts a name of 1 to 253 characters plus an optional trailing dot, made of labels of 1 to
    /// 63 letters, digits or inner hyphens; a label cannot start or end with a hyphen.
    /// </summary>
    private static readonly Regex HostName = new Regex(
        "^(?=.{1,253}\\.?$)(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\\.)*" +
        "[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\\.?$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Guards every read and write of ActiveScanTimes, because concurrent Devices calls share it.
    /// </summary>
    private static readonly object CooldownLock = new object();
    /// <summary>
    /// Adapter id to the time of its last allowed active scan, compared case-insensitively like the
    /// adapter lookup in Devices.
    /// </summary>
    private static readonly Dictionary<string, DateTime> ActiveScanTimes =
        new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    public static object Status() {
        return Status(new WindowsNetworkSupportProvider(), DateTime.UtcNow);
    }

    internal static object Status(INetworkSupportProvider provider, DateTime sampled) {
        var adapters = provider.GetAdapters().Take(MaxAdapters).Select(a => new {
            id = a.Id, name = a.Name, type = a.Type, status = a.Status, mac = a.Mac,
            addresses = a.Addresses ?? new string[0],
            prefix_length = a.DiscoveryMask == null ? (int?)null : Prefix(IpNumber(a.DiscoveryMask)),
            netmask = a.DiscoveryMask == null ? null : a.DiscoveryMask.ToString(),
            gateway = a.Gateway ?? new string[0], dns = a.Dns ?? new string[0],
            dhcp_enabled = a.DhcpEnabled, link_mbps = a.LinkMbps,
            wireless = new {
                ssid = a.Wifi == null ? null : a.Wifi.Ssid,
                bssid = a.Wifi == null ? null : a.Wifi.Bssid,
                signal_percent = a.Wifi == null ? null : a.Wifi.SignalPercent,
                rx_mbps = a.Wifi == null ? null : a.Wifi.RxMbps,
                tx_mbps = a.Wifi == null ? null : a.Wifi.TxMbps,
                unavailable_reason = a.Wifi == null ? "unavailable" : a.Wifi.UnavailableReason
            }
        }).ToArray();
        // The sample time is converted to UTC and written in round-trip "o" format.
        return new { adapters = adapters, sampled_at = sampled.ToUniversalTime().ToString("o") };
    }

    public static Task<object> Devices(Dictionary<string, object> args) {
        return Devices(args, new WindowsNetworkSupportProvider(), DateTime.UtcNow);
    }

    internal static async Task<object> Devices(Dictionary<string, object> args,
            INetworkSupportProvider provider, DateTime sampled) {
        // Only adapter_id and active are accepted; adapter_id is required, at most 128 characters
        // long, with no surrounding whitespace.
        RequireKeys(args, new[] { "adapter_id", "active" });
        string adapterId = Text(args, "adapter_id", 128);
        bool active = false;
        if (args.ContainsKey("active")) {
            // A boxed bool is required, so the string "true" is rejected.
            if (!(args["active"] is bool)) throw new ArgumentException("active must be true or false");
            active = (bool)args["active"];
        }
        var adapter = provider.GetAdapters().FirstOrDefault(a => string.Equals(
            a.Id, adapterId, StringComparison.OrdinalIgnoreCase));
        if (adapter == null) throw new ArgumentException("Network adapter was not found");
        // The adapter must report status "up" (any case); discovery fields alone are not enough.
        if (!string.Equals(adapter.Status, "up", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Network adapter is not connected");
        if (adapter.DiscoveryAddress == null || adapter.DiscoveryMask == null)
            throw new ArgumentException("Adapter has no connected private IPv4 subnet");
        // Throws unless the address is private IPv4, so public adapters never reach neighbor
        // lookup or pings.
        DiscoveryPlan plan = DiscoveryPlanFor(adapter.DiscoveryAddress, adapter.DiscoveryMask);
        var byIp = new Dictionary<string, NetworkDeviceRecord>(StringComparer.OrdinalIgnoreCase);
        // Starts true when the mask was wider than /24 and the plan was narrowed.
        bool truncated = plan.Truncated;
        IList<NetworkDeviceRecord> neighbors = provider.GetNeighbors(adapter) ?? new List<NetworkDeviceRecord>();
        foreach (NetworkDeviceRecord n in neighbors) {
            IPAddress address;
            // Skips null entries, unparsable or non-IPv4 addresses, and addresses outside the
            // plan, including its network and broadcast addresses.
            if (n == null || !IPAddress.TryParse(n.Ip, out address) ||
                    address.AddressFamily != AddressFamily.InterNetwork || !InPlan(plan, address))
                continue;
            if (byIp.Count >= MaxNeighbors) { truncated = true; break; }
            // The record is copied with state "unknown" and source "arp", so any state the
            // provider supplied is dropped.
            byIp[n.Ip] = new NetworkDeviceRecord {
                Ip = n.Ip, Mac = n.Mac, Hostname = n.Hostname, State = "unknown", Source = "arp"
            };
        }
        if (active) {
            // Runs before any ping, so a scan within 30 seconds of the previous one throws and
            // sends nothing.
            EnforceActiveScanCooldown(adapter.Id, sampled.ToUniversalTime());
            var gate = new SemaphoreSlim(DiscoveryParallelism, DiscoveryParallelism);
            try {
                // Every target task starts at once, but each waits in DiscoverOne for one of the
                // 16 semaphore slots.
                NetworkDeviceRecord[] replies = await Task.WhenAll(plan.Targets.Select(
                    target => DiscoverOne(provider, target, gate))).ConfigureAwait(false);
                foreach (NetworkDeviceRecord d in replies.Where(value => value != null)) {
                    NetworkDeviceRecord existing;
                    // An address seen in both sources keeps its neighbor data, becomes "reachable"
                    // and gets source "arp+ping".
                    if (byIp.TryGetValue(d.Ip, out existing)) {
                        existing.State = "reachable"; existing.Source = existing.Source + "+ping";
                    } else if (byIp.Count < MaxNeighbors) {
                        byIp[d.Ip] = d;
                    } else truncated = true;
                }
            } finally { gate.Dispose(); }
        }
        var devices = byIp.Values.OrderBy(value => IpNumber(IPAddress.Parse(value.Ip))).Select(value => new {
            ip = value.Ip, mac = value.Mac, hostname = value.Hostname,
            state = value.State, source = value.Source
        }).ToArray();
        return new {
            devices = devices,
            sampled_at = sampled.ToUniversalTime().ToString("o"),
            scope = plan.Scope,
            truncated = truncated
        };
    }

    /// <summary>
    /// Waits for a semaphore slot, then pings with the 700 ms limit. Any failure or timeout yields
    /// null, so one bad host cannot fail the scan, and the slot is released in finally.
    /// </summary>
    private static async Task<NetworkDeviceRecord> DiscoverOne(
            INetworkSupportProvider provider, IPAddress target, SemaphoreSlim gate) {
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            bool reachable = await Within(provider.Ping(target.ToString(),
                DiscoveryPingTimeout), DiscoveryPingTimeout).ConfigureAwait(false);
            return reachable
                ? new NetworkDeviceRecord {
                    Ip = target.ToString(), State = "reachable", Source = "ping"
                }
                : null;
        } catch { return null; }
        finally { gate.Release(); }
    }

    public static Task<object> Probe(Dictionary<string, object> args) {
        return Probe(args, new WindowsNetworkSupportProvider());
    }

    /// <summary>
    /// Validation errors escape as ArgumentException, while probe failures become error codes in
    /// the result.
    /// </summary>
    internal static async Task<object> Probe(Dictionary<string, object> args,
            INetworkSupportProvider provider) {
        ProbeRequest request = ValidateProbe(args);
        // Latency covers only the probe, including time spent until a timeout.
        Stopwatch timer = Stopwatch.StartNew();
        bool success = false; string[] addresses = null; string error = null;
        try {
            if (request.Kind == "ping") success = await Within(provider.Ping(
                request.Target, request.Timeout), request.Timeout).ConfigureAwait(false);
            else if (request.Kind == "dns") {
                addresses = await Within(provider.Dns(request.Target, request.Timeout), request.Timeout).ConfigureAwait(false);
                // A DNS lookup succeeds only if it returns at least one address.
                success = addresses != null && addresses.Length > 0;
            } else success = await Within(provider.Tcp(request.Target, request.Port,
                request.Timeout), request.Timeout).ConfigureAwait(false);
            // A probe that completed but failed gets a kind-specific code; exceptions are mapped
            // by type below.
            if (!success)
                error = request.Kind == "ping" ? "no_reply" : request.Kind == "dns"
                    ? "no_addresses" : "connection_failed";
        } catch (TimeoutException) { error = "timeout";
        } catch (SocketException) { error = "network_error";
        } catch (PingException) { error = "ping_error";
        } catch { error = "probe_failed"; }
        timer.Stop();
        // port is reported only for TCP probes, and addresses stays null unless a DNS lookup
        // returned them.
        return new {
            kind = request.Kind, target = request.Target,
            port = request.Kind == "tcp" ? (int?)request.Port : null,
            success = success, latency_ms = timer.ElapsedMilliseconds,
            addresses = addresses, error_code = error
        };
    }

    /// <summary>
    /// Races the operation against Task.Delay. If the delay wins, the operation keeps running, and
    /// the continuation reads any later fault so it is observed before TimeoutException is thrown.
    /// Otherwise awaiting the operation returns its result or rethrows its exception.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> operation, int timeout) {
        Task finished = await Task.WhenAny(operation, Task.Delay(timeout)).ConfigureAwait(false);
        if (finished != operation) {
            operation.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException();
        }
        return await operation.ConfigureAwait(false);
    }

    internal static ProbeRequest ValidateProbe(Dictionary<string, object> args) {
        RequireKeys(args, new[] { "kind", "target", "port", "timeout_ms" });
        // Lowercased after the length check, so "PING" is accepted.
        string kind = Text(args, "kind", 8).ToLowerInvariant();
        if (kind != "ping" && kind != "dns" && kind != "tcp")
            throw new ArgumentException("kind must be ping, dns or tcp");
        string target = Text(args, "target", 253);
        IPAddress address;
        // Accepts an IP literal that IPAddress.TryParse accepts, including IPv6, or a name
        // matching HostName.
        if (!IPAddress.TryParse(target, out address) && !HostName.IsMatch(target))
            throw new ArgumentException("Invalid probe target");
        // Defaults to 3000 ms, which is also the upper bound.
        int timeout = args.ContainsKey("timeout_ms")
            ? Integer(args["timeout_ms"], "timeout_ms") : 3000;
        if (timeout < 50 || timeout > 3000) throw new ArgumentException("timeout_ms must be between 50 and 3000");
        int port = 0;
        if (kind == "tcp") {
            if (!args.ContainsKey("port")) throw new ArgumentException("TCP probe requires port");
            port = Integer(args["port"], "port");
            if (port < 1 || port > 65535) throw new ArgumentException("port must be between 1 and 65535");
        } else if (args.ContainsKey("port")) throw new ArgumentException("port is valid only for TCP probes");
        return new ProbeRequest { Kind = kind, Target = target, Port = port, Timeout = timeout };
    }

    /// <summary>
    /// Requires both values to be IPv4 and the address to lie in 10/8, 172.16/12 or 192.168/16.
    /// </summary>
    internal static DiscoveryPlan DiscoveryPlanFor(IPAddress address, IPAddress mask) {
        if (address == null || mask == null || address.AddressFamily !=
                AddressFamily.InterNetwork || mask.AddressFamily != AddressFamily.InterNetwork ||
                !Private(address))
            throw new ArgumentException("Discovery requires a private IPv4 adapter");
        uint ip = IpNumber(address), m = IpNumber(mask);
        int prefix = Prefix(m);
        uint usedMask = prefix < 24 ? 0xffffff00 : m;
        int usedPrefix = prefix < 24 ? 24 : prefix;
        uint network = ip & usedMask, broadcast = network | ~usedMask;
        var plan = new DiscoveryPlan {
            Scope = IpAddress(network) + "/" + usedPrefix,
            Truncated = prefix < 24, Network = network, Broadcast = broadcast
        };
        if (usedPrefix <= 30)
            for (uint value = network + 1; value < broadcast && plan.Targets.Count < 254; value++)
                if (value != ip) plan.Targets.Add(IpAddress(value));
        return plan;
    }

    /// <summary>
    /// Returns null when the length is outside 0 to 32 or exceeds the buffer. The decoder throws on
    /// invalid UTF-8, and control characters are treated the same way, so bytes 41 00 give
    /// "0x4100".
    /// </summary>
    internal static string DecodeSsid(byte[] bytes, int length) {
        if (bytes == null || length < 0 || length > 32 || length > bytes.Length) return null;
        if (length == 0) return "";
        try {
            string text = new UTF8Encoding(false, true).GetString(bytes, 0, length);
            if (text.Any(char.IsControl)) throw new DecoderFallbackException();
            return text;
        } catch (DecoderFallbackException) {
            return "0x" + BitConverter.ToString(bytes, 0, length).Replace("-", "");
        }
    }

    /// <summary>
    /// Uppercase, colon-separated hex, for example 0A:1B; a null or empty input gives "".
    /// </summary>
    internal static string FormatMac(byte[] bytes) {
        return bytes == null || bytes.Length == 0 ? "" : string.Join(":",
            bytes.Select(value => value.ToString("X2")).ToArray());
    }

    /// <summary>
    /// Maps the four listed codes to named reasons and any other code to "wlan_error_" followed by
    /// the number.
    /// </summary>
    internal static string WlanUnavailableReason(int error) {
        if (error == 5) return "location_permission_required";
        if (error == 5023) return "wifi_not_connected";
        if (error == 1062) return "wlan_service_not_running";
        if (error == 1168) return "wlan_interface_not_found";
        return "wlan_error_" + error;
    }

    /// <summary>
    /// Allows one active scan per adapter every 30 seconds. A rejected attempt does not reset the
    /// window. Above 128 entries, entries older than 5 minutes are dropped; the one just written is
    /// always kept.
    /// </summary>
    internal static void EnforceActiveScanCooldown(string adapterId, DateTime now) {
        lock (CooldownLock) {
            DateTime previous;
            if (ActiveScanTimes.TryGetValue(adapterId, out previous) &&
                    now - previous < TimeSpan.FromSeconds(30))
                throw new InvalidOperationException("Active discovery for this adapter is available once every 30 seconds");
            ActiveScanTimes[adapterId] = now;
            if (ActiveScanTimes.Count > 128)
                foreach (string key in ActiveScanTimes.Where(value =>
                        now - value.Value > TimeSpan.FromMinutes(5)).Select(value => value.Key).ToArray())
                    ActiveScanTimes.Remove(key);
        }
    }

    /// <summary>
    /// Rejects null args and any key not in the allowed list, compared case-sensitively; allowed
    /// keys are not required here.
    /// </summary>
    private static void RequireKeys(Dictionary<string, object> args, IEnumerable<string> allowed) {
        if (args == null) throw new ArgumentException("arguments are required");
        var set = new HashSet<string>(allowed, StringComparer.Ordinal);
        foreach (string key in args.Keys) if (!set.Contains(key))
            throw new ArgumentException("Unsupported argument: " + key);
    }
    /// <summary>
    /// Requires a non-empty string no longer than length and without leading or trailing
    /// whitespace.
    /// </summary>
    private static string Text(Dictionary<string, object> args, string key, int length) {
        object value; if (!args.TryGetValue(key, out value) || !(value is string))
            throw new ArgumentException(key + " is required");
        string text = (string)value;
        if (text.Length == 0 || text.Length > length || text != text.Trim())
            throw new ArgumentException("Invalid " + key);
        return text;
    }
    /// <summary>
    /// Accepts int, long or a whole-number double within int range, so 3.0 gives 3. Fractions, NaN,
    /// strings and other types become ArgumentException.
    /// </summary>
    private static int Integer(object value, string name) {
        try {
            if (value is int) return (int)value;
            if (value is long) { long v=(long)value; if(v<int.MinValue||v>int.MaxValue)throw new OverflowException(); return (int)v; }
            if (value is double) { double v=(double)value; if(v!=Math.Truncate(v)||v<int.MinValue||v>int.MaxValue)throw new OverflowException(); return (int)v; }
            throw new InvalidCastException();
        } catch { throw new ArgumentException(name + " must be an integer"); }
    }
    /// <summary>
    /// Strict bounds exclude the network and broadcast addresses.
    /// </summary>
    private static bool InPlan(DiscoveryPlan plan, IPAddress address) {
        uint value = IpNumber(address); return value > plan.Network && value < plan.Broadcast;
    }
    private static bool Private(IPAddress address) {
        byte[] bytes = address.GetAddressBytes(); if (bytes.Length != 4) return false;
        return bytes[0]==10 || (bytes[0]==172 && bytes[1]>=16 && bytes[1]<=31) || (bytes[0]==192 && bytes[1]==168);
    }
    private static int Prefix(uint mask) {
        int prefix = 0; bool zero = false;
        for (int bit = 31; bit >= 0; bit--) {
            bool set = (mask & (1u << bit)) != 0;
            if (set && zero) throw new ArgumentException("IPv4 subnet mask is not contiguous");
            if (set) prefix++; else zero = true;
        }
        return prefix;
    }
    private static uint IpNumber(IPAddress address) {
        byte[] b = address.GetAddressBytes(); if (b.Length != 4) throw new ArgumentException("IPv4 address required");
        return ((uint)b[0]<<24)|((uint)b[1]<<16)|((uint)b[2]<<8)|b[3];
    }
    private static IPAddress IpAddress(uint value) {
        return new IPAddress(new[] { (byte)(value>>24), (byte)(value>>16), (byte)(value>>8), (byte)value });
    }
}
