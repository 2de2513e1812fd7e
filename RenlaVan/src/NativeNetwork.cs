using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

/// <summary>
/// The Wi-Fi connection of an adapter (WLAN API) and the IPv4 neighbour table (IP Helper).
/// </summary>
internal static class NativeNetwork {
    private const int CurrentConnection = 7, InsufficientBuffer = 122, NoData = 232;

    /// <summary>
    /// Never throws: any failure becomes the record's UnavailableReason, because a throw would drop
    /// the whole adapter from the status.
    /// </summary>
    internal static WifiRecord Wifi(string interfaceId) {
        Guid id;
        if (!Guid.TryParse(interfaceId, out id)) return new WifiRecord { UnavailableReason = NetworkSupport.WlanUnavailableReason(1168) };
        IntPtr handle = IntPtr.Zero, data = IntPtr.Zero;
        try {
            int negotiated, size, type;
            int error = WlanOpenHandle(2, IntPtr.Zero, out negotiated, out handle);
            if (error == 0) error = WlanQueryInterface(handle, ref id, CurrentConnection, IntPtr.Zero, out size, out data, out type);
            if (error != 0) return new WifiRecord { UnavailableReason = NetworkSupport.WlanUnavailableReason(error) };
            // WLAN_CONNECTION_ATTRIBUTES: state, mode and the 256-character profile name come
            // first; the association attributes start at offset 520.
            var ssid = new byte[32]; Marshal.Copy(data + 524, ssid, 0, 32);
            var bssid = new byte[6]; Marshal.Copy(data + 560, bssid, 0, 6);
            return new WifiRecord {
                Ssid = NetworkSupport.DecodeSsid(ssid, Marshal.ReadInt32(data, 520)), Bssid = NetworkSupport.FormatMac(bssid),
                SignalPercent = Marshal.ReadInt32(data, 576),
                RxMbps = (uint)Marshal.ReadInt32(data, 580) / 1000.0, TxMbps = (uint)Marshal.ReadInt32(data, 584) / 1000.0
            };
        } catch { return new WifiRecord { UnavailableReason = "unavailable" }; }
        finally {
            try { if (data != IntPtr.Zero) WlanFreeMemory(data); if (handle != IntPtr.Zero) WlanCloseHandle(handle, IntPtr.Zero); } catch {}
        }
    }

    /// <summary>
    /// The complete entries of the adapter's interface with a unicast MAC, as dotted IPv4 text.
    /// </summary>
    internal static IList<NetworkDeviceRecord> Neighbors(NetworkAdapterRecord adapter) {
        var rows = new List<NetworkDeviceRecord>();
        if (adapter == null || adapter.InterfaceIndex < 0) return rows;
        for (int attempt = 0; ; attempt++) {
            int size = 0, error = GetIpNetTable(IntPtr.Zero, ref size, true);
            if (error == NoData) return rows;
            if (error != InsufficientBuffer) throw new Win32Exception(error);
            IntPtr table = Marshal.AllocHGlobal(size);
            try {
                error = GetIpNetTable(table, ref size, true);
                // The table can grow between the two calls; the size is asked again then.
                if (error == InsufficientBuffer && attempt < 3) continue;
                if (error == NoData) return rows;
                if (error != 0) throw new Win32Exception(error);
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++) {
                    // MIB_IPNETROW: index, address length, 8 address bytes, IPv4 address, type.
                    IntPtr row = table + 4 + i * 24;
                    var mac = new byte[6]; Marshal.Copy(row + 8, mac, 0, 6);
                    var ip = new byte[4]; Marshal.Copy(row + 16, ip, 0, 4);
                    int type = Marshal.ReadInt32(row, 20);
                    if (Marshal.ReadInt32(row) != adapter.InterfaceIndex || Marshal.ReadInt32(row, 4) != 6 || type == 2) continue;
                    // All-zero (incomplete), broadcast and multicast addresses have the group bit or
                    // no bit set.
                    if ((mac[0] & 1) != 0 || Array.TrueForAll(mac, value => value == 0)) continue;
                    rows.Add(new NetworkDeviceRecord { Ip = new IPAddress(ip).ToString(), Mac = NetworkSupport.FormatMac(mac) });
                }
                return rows;
            } finally { Marshal.FreeHGlobal(table); }
        }
    }

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(int clientVersion, IntPtr reserved, out int negotiatedVersion, out IntPtr handle);
    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(IntPtr handle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int valueType);
    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);
    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);
    [DllImport("iphlpapi.dll")]
    private static extern int GetIpNetTable(IntPtr table, ref int size, bool order);
}
