namespace Velvimex {
using System;
using System.Collections.Generic;

/// <summary>
/// The server address in use. The base URL (https, no trailing slash) comes from the setting
/// IXVONIA_BUILDER_URL; it is tried through the Windows proxy first, and after a failure on the
/// direct route, alternating on each reported failure.
/// </summary>
public static class AccessPoints {
    private static readonly object gate = new object();
    private static bool direct;
    private static AccessPoint current;

    public static AccessPoint Current {
        get {
            lock (gate) {
                string url = (Environment.GetEnvironmentVariable("IXVONIA_BUILDER_URL") ?? "").TrimEnd('/');
                Uri parsed;
                if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "https") throw new InvalidOperationException("No server address is configured");
                if (current == null || current.Url != url || current.Direct != direct) current = new AccessPoint(url, direct, 0);
                return current;
            }
        }
    }

    public static void Failed(AccessPoint point) {
        lock (gate) if (point != null && point == current) { direct = !direct; current = null; }
    }
}
}
