/*
 * Camera data types and helpers: a clock giving Unix milliseconds, immutable device, worker and
 * frame records, an id derived from a device's symbolic link, and a routine that stops a child
 * process. CameraFrame takes its capture time either as text, which it converts to Unix seconds,
 * or as seconds directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed class SystemCameraClock : ICameraClock
{
    public long UtcMilliseconds
    {
        // Milliseconds since the Unix epoch in UTC; the cast drops the fractional part.
        get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    }
}

internal sealed class CameraDevice
{
    public CameraDevice(string deviceId, string name)
    {
        DeviceId = deviceId;
        Name = name;
    }

    public string DeviceId { get; private set; }
    public string Name { get; private set; }
}

internal sealed class CameraWorkerInfo
{
    public CameraWorkerInfo(string deviceId, string name)
    {
        DeviceId = deviceId;
        Name = name;
    }

    public string DeviceId { get; private set; }
    public string Name { get; private set; }
}

internal sealed class CameraFrame
{
    public CameraFrame(byte[] jpeg, int width, int height, string capturedAt, string error)
    {
        Jpeg = jpeg;
        Width = width;
        Height = height;
        Error = error;
    // Text without an offset is read as UTC and stored as Unix seconds, so "1970-01-01T00:00:10Z"
    // gives 10. Unparsable, empty or null text gives 0.
    DateTime parsed;
    CapturedAtUnix = DateTime.TryParse(capturedAt, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
        ? (parsed.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds : 0;
    }

    internal CameraFrame(byte[] jpeg, int width, int height, double capturedAtUnix, string error)
    {
        Jpeg = jpeg;
        Width = width;
        Height = height;
        CapturedAtUnix = capturedAtUnix;
        Error = error;
    }

    public byte[] Jpeg { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public double CapturedAtUnix { get; private set; }
    public string Error { get; private set; }
}

internal static class CameraIds
{
    /// <summary>
    /// Hashes the UTF-8 link with SHA-256 and writes the 32 bytes as URL-safe Base64 without
    /// padding. That is 44 characters minus one '=', so the id has 43 characters, and equal links
    /// give equal ids.
    /// </summary>
    public static string FromSymbolicLink(string symbolicLink)
    {
        if (string.IsNullOrEmpty(symbolicLink))
            throw new ArgumentException("Camera symbolic link is empty");
        using (SHA256 sha = SHA256.Create())
        {
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(symbolicLink)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
internal static class CameraProcessLifetime
{
    /// <summary>
    /// Waits up to the timeout for the process to exit, then kills it and waits once more, so the
    /// call can take about twice the timeout. Exceptions are swallowed, and a null process is
    /// ignored.
    /// </summary>
    public static void Stop(ICameraOwnedProcess process, int timeoutMilliseconds)
    {
        if (process == null)
            return;
        bool exited = false;
        try { exited = process.WaitForExit(timeoutMilliseconds); } catch { }
        if (exited)
            return;
        try { process.Kill(); } catch { }
        try { process.WaitForExit(timeoutMilliseconds); } catch { }
    }
}
