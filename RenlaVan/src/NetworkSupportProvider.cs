/*
 * Lists the machine's network adapters, looks up neighbor devices through NativeNetwork, and runs
 * ping, DNS and TCP probes with a timeout. GetAdapters turns each operating-system interface into
 * a NetworkAdapterRecord and adds Wi-Fi details for wireless adapters. DNS and TCP race the
 * operation against a delay and throw TimeoutException when the delay wins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

#region Network support provider

/// <summary>
/// Probe timeouts are in milliseconds, as both Ping.SendPingAsync and Task.Delay take them.
/// </summary>
internal interface INetworkSupportProvider
{
    IList<NetworkAdapterRecord> GetAdapters();
    IList<NetworkDeviceRecord> GetNeighbors(NetworkAdapterRecord adapter);
    Task<bool> Ping(string target, int timeout);
    Task<string[]> Dns(string target, int timeout);
    Task<bool> Tcp(string target, int port, int timeout);
}

/// <summary>
/// Windows implementation of the network adapter, neighbor and diagnostic calls.
/// </summary>
internal sealed class WindowsNetworkSupportProvider : INetworkSupportProvider
{
    public IList<NetworkAdapterRecord> GetAdapters()
    {
        List<NetworkAdapterRecord> rows = new List<NetworkAdapterRecord>();
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // The 64-interface cap applies before the loopback and tunnel filter, so skipped
        // interfaces still count toward it.
        foreach (NetworkInterface item in interfaces.Take(64))
        {
            // An exception for one interface drops only that adapter; the loop continues with the
            // rest.
            try
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback || item.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                IPInterfaceProperties props = item.GetIPProperties();
                IPv4InterfaceProperties v4 = null;
                // If IPv4 properties are unavailable, v4 stays null, so DhcpEnabled becomes false
                // and InterfaceIndex becomes -1.
                try { v4 = props.GetIPv4Properties(); } catch { }
                string[] addresses = props.UnicastAddresses.Select(delegate(UnicastIPAddressInformation value) { return value.Address.ToString(); }).Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToArray();
                UnicastIPAddressInformation discovery = props.UnicastAddresses.FirstOrDefault(delegate(UnicastIPAddressInformation value) { return value.Address.AddressFamily == AddressFamily.InterNetwork && value.IPv4Mask != null && IsPrivate(value.Address); });
                // Speed is in bits per second, so 1000000000 becomes 1000.0 Mbps; a negative Speed
                // is clamped to 0.
                NetworkAdapterRecord row = new NetworkAdapterRecord
                {
                    Id = item.Id, Name = item.Name, Type = item.NetworkInterfaceType.ToString().ToLowerInvariant(), Status = item.OperationalStatus.ToString().ToLowerInvariant(), Mac = NetworkSupport.FormatMac(item.GetPhysicalAddress().GetAddressBytes()), Addresses = addresses,
                    Gateway = props.GatewayAddresses.Select(delegate(GatewayIPAddressInformation value) { return value.Address.ToString(); }).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToArray(),
                    Dns = props.DnsAddresses.Select(delegate(IPAddress value) { return value.ToString(); }).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToArray(),
                    DhcpEnabled = v4 != null && v4.IsDhcpEnabled, LinkMbps = Math.Round(Math.Max(0L, item.Speed) / 1000000.0, 1),
                    DiscoveryAddress = discovery == null ? null : discovery.Address, DiscoveryMask = discovery == null ? null : discovery.IPv4Mask,
                    InterfaceIndex = v4 == null ? -1 : v4.Index
                };
                // Non-wireless adapters get a placeholder WifiRecord whose reason is "not_wifi"
                // instead of a native query.
                row.Wifi = item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? NativeNetwork.Wifi(item.Id) : new WifiRecord { UnavailableReason = "not_wifi" };
                rows.Add(row);
            }
            catch { }
        }
        return rows;
    }

    public IList<NetworkDeviceRecord> GetNeighbors(NetworkAdapterRecord adapter)
    {
        return NativeNetwork.Neighbors(adapter);
    }

    public async Task<bool> Ping(string target, int timeout)
    {
        using (Ping ping = new Ping())
        {
            // Any reply status other than Success returns false, and exceptions from SendPingAsync
            // reach the caller.
            PingReply reply = await ping.SendPingAsync(target, timeout);
            return reply.Status == IPStatus.Success;
        }
    }

    public async Task<string[]> Dns(string target, int timeout)
    {
        Task<IPAddress[]> task = System.Net.Dns.GetHostAddressesAsync(target);
        Task completed = await Task.WhenAny(task, Task.Delay(timeout));
        // The lookup itself is not cancelled on timeout; it keeps running, its result is
        // discarded and a late failure is observed.
        if (!ReferenceEquals(completed, task)) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); throw new TimeoutException(); }
        IPAddress[] result = await task;
        // Addresses are deduplicated and capped at 16, in resolver order.
        return result.Select(delegate(IPAddress value) { return value.ToString(); }).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToArray();
    }

    public async Task<bool> Tcp(string target, int port, int timeout)
    {
        using (TcpClient client = new TcpClient())
        {
            Task connect = client.ConnectAsync(target, port);
            Task completed = await Task.WhenAny(connect, Task.Delay(timeout));
            // Closing the client abandons the pending connect, whose failure is then observed; a
            // timeout is reported as TimeoutException rather than false, so callers must tell
            // "timed out" apart from "refused".
            if (!ReferenceEquals(completed, connect)) { client.Close(); connect.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); throw new TimeoutException(); }
            await connect;
            return client.Connected;
        }
    }

    private static bool IsPrivate(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        if (b.Length != 4) return false;
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return b[0] == 192 && b[1] == 168;
    }
}
#endregion
