/*
 * One way to reach a server URL, either directly or through the Windows system proxy, with the
 * matching WebSocket address.
 */
namespace Velvimex {
using System.Net;

public sealed class AccessPoint {
    public readonly string Url;
    public readonly bool Direct;
    public readonly long Milliseconds;
    public AccessPoint(string url, bool direct, long milliseconds) { Url = url; Direct = direct; Milliseconds = milliseconds; }
    public IWebProxy Proxy { get { return Direct ? (IWebProxy)new WebProxy() : WebRequest.GetSystemWebProxy(); } }
    public string WebSocketUrl { get { return "wss:" + Url.Substring("https:".Length); } }
    public override string ToString() { return Url + (Direct ? " (direct)" : " (Windows proxy)"); }
}
}
