/*
 * Plain data holders for network state: adapters with optional Wi-Fi details, devices found on the
 * network, a discovery target plan with its network and broadcast values, and a single probe
 * request. None of these types has any behaviour.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class WifiRecord {
    public string Ssid; public string Bssid; public string UnavailableReason;
    /// <summary>
    /// These nullable values stay null when no reading is assigned.
    /// </summary>
    public int? SignalPercent; public double? RxMbps; public double? TxMbps;
}

internal sealed class NetworkAdapterRecord {
    public string Id; public string Name; public string Type; public string Status;
    public string Mac; public string[] Addresses; public string[] Gateway; public string[] Dns; public bool DhcpEnabled;
    /// <summary>
    /// InterfaceIndex starts at -1 until a real index is assigned.
    /// </summary>
    public double LinkMbps; public WifiRecord Wifi; public int InterfaceIndex = -1;
    public IPAddress DiscoveryAddress; public IPAddress DiscoveryMask;
}

internal sealed class NetworkDeviceRecord {
    public string Ip; public string Mac; public string Hostname; public string State; public string Source;
}

internal sealed class DiscoveryPlan {
    /// <summary>
    /// Truncated is a flag that records when the plan was cut short; Targets starts empty.
    /// </summary>
    public List<IPAddress> Targets = new List<IPAddress>(); public string Scope; public bool Truncated;
    internal uint Network; internal uint Broadcast;
}
internal sealed class ProbeRequest {
    public string Kind, Target; public int Port, Timeout;
}
