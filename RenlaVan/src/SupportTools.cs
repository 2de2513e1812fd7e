/*
 * Exposes audio volume and mute, and clipboard text, through loosely typed argument dictionaries,
 * and returns result dictionaries. Audio and clipboard access goes through replaceable factory
 * delegates. Each call opens a fresh endpoint or clipboard wrapper and rejects a null one. Setter
 * arguments are validated before any device is touched. Audio read failures become an unavailable
 * state, while write failures are rethrown. PathLease ties a canonical path to a list of file
 * handles and releases them together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Management;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

static class SupportTools {
    /// <summary>
    /// The factories are writable within the assembly, so other implementations can be swapped in.
    /// Every audio or clipboard call invokes them again.
    /// </summary>
    internal static Func<ISupportAudioEndpoint> AudioFactory = () => CoreAudioEndpoint.Open();
    internal static Func<ISupportClipboard> ClipboardFactory = () => new WindowsSupportClipboard();
    /// <summary>
    /// This is one cap in characters for both reading and writing. The error messages hardcode
    /// 10000, so change them together.
    /// </summary>
    const int ClipboardLimit = 10000;

    /// <summary>
    /// Only the keys volume and mute are accepted, and at least one must be present. Unknown keys
    /// are rejected before any value is checked. Volume must be a boxed numeric type, so the string
    /// "50" fails even though Convert could parse it.
    /// </summary>
    internal static AudioSetRequest ValidateAudioSet(Dictionary<string, object> args) {
        if (args == null) throw new ArgumentException("Audio arguments are required");
        foreach (var key in args.Keys) if (key != "volume" && key != "mute") throw new ArgumentException("Unsupported argument: " + key);
        var request = new AudioSetRequest(); object value;
        if (args.TryGetValue("volume", out value)) {
            if (!Numeric(value)) throw new ArgumentException("volume must be a number");
            double volume;
            try { volume = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { throw new ArgumentException("volume must be a number"); }
            // This check must come before the range test, because comparisons with NaN are always
            // false, so NaN would otherwise pass it.
            if (double.IsNaN(volume) || double.IsInfinity(volume)) throw new ArgumentException("volume must be finite");
            if (volume < 0 || volume > 100) throw new ArgumentException("volume must be 0 through 100");
            request.HasVolume = true; request.Volume = volume;
        }
        if (args.TryGetValue("mute", out value)) {
            // Only a real Boolean is accepted; 0, 1 or "true" are rejected.
            if (!(value is bool)) throw new ArgumentException("mute must be a Boolean");
            request.HasMute = true; request.Mute = (bool)value;
        }
        if (!request.HasVolume && !request.HasMute) throw new ArgumentException("volume or mute is required");
        return request;
    }

    /// <summary>
    /// Endpoint failures never escape from here. Any exception while opening, reading or disposing
    /// yields available false, volume 0, and the exception's reason.
    /// </summary>
    public static Dictionary<string, object> AudioGet() {
        try { using (var endpoint = OpenAudio()) return AudioState(endpoint); }
        catch (Exception ex) {
            return new Dictionary<string, object> { { "available", false }, { "volume", 0 }, { "mute", false }, { "unavailable_reason", Reason(ex) } };
        }
    }

    /// <summary>
    /// Validation runs outside the try, so argument errors surface as ArgumentException rather than
    /// being wrapped.
    /// </summary>
    public static Dictionary<string, object> AudioSet(Dictionary<string, object> args) {
        var request = ValidateAudioSet(args);
        try {
            using (var endpoint = OpenAudio()) {
                // The percent is scaled to the endpoint's 0 to 1 scalar, so 37.5 becomes 0.375.
                // The returned state is read back after both writes.
                if (request.HasVolume) endpoint.Volume = (float)(request.Volume / 100.0);
                if (request.HasMute) endpoint.Mute = request.Mute;
                return AudioState(endpoint);
            }
        } catch (Exception ex) { throw new InvalidOperationException("Audio output is unavailable: " + Reason(ex), ex); }
    }

    /// <summary>
    /// Only ExternalException and ThreadStateException are translated. The
    /// InvalidOperationExceptions thrown inside the try pass through unchanged.
    /// </summary>
    public static Dictionary<string, object> GetClipboard() {
        try {
            var clipboard = OpenClipboard();
            if (!clipboard.ContainsUnicodeText()) throw new InvalidOperationException("Clipboard does not contain Unicode text");
            var text = clipboard.GetUnicodeText();
            if (text == null) throw new InvalidOperationException("Clipboard does not contain Unicode text");
            if (text.Length > ClipboardLimit) throw new InvalidOperationException("Clipboard text exceeds 10000 characters");
            return new Dictionary<string, object> { { "text", text } };
        } catch (ExternalException ex) { throw new InvalidOperationException("Clipboard is busy. Try again.", ex); }
        catch (ThreadStateException ex) { throw new InvalidOperationException("Clipboard access requires the Host UI STA thread.", ex); }
    }

    public static Dictionary<string, object> SetClipboard(Dictionary<string, object> args) {
        if (args == null) throw new ArgumentException("Clipboard arguments are required");
        foreach (var key in args.Keys) if (key != "text") throw new ArgumentException("Unsupported argument: " + key);
        object value;
        if (!args.TryGetValue("text", out value)) throw new ArgumentException("text is required");
        if (!(value is string)) throw new ArgumentException("text must be a string");
        var text = (string)value;
        if (text.Length > ClipboardLimit) throw new ArgumentException("text is limited to 10000 characters");
        try {
            var clipboard = OpenClipboard();
            // An empty string clears the clipboard instead of setting text, and still reports
            // written 0.
            if (text.Length == 0) clipboard.Clear(); else clipboard.SetUnicodeText(text);
            return new Dictionary<string, object> { { "written", text.Length } };
        } catch (ExternalException ex) { throw new InvalidOperationException("Clipboard is busy. Try again.", ex); }
        catch (ThreadStateException ex) { throw new InvalidOperationException("Clipboard access requires the Host UI STA thread.", ex); }
    }

    static ISupportAudioEndpoint OpenAudio() {
        var endpoint = AudioFactory(); if (endpoint == null) throw new InvalidOperationException("No default render endpoint"); return endpoint;
    }

    static ISupportClipboard OpenClipboard() {
        var clipboard = ClipboardFactory(); if (clipboard == null) throw new InvalidOperationException("Clipboard is unavailable"); return clipboard;
    }

    static Dictionary<string, object> AudioState(ISupportAudioEndpoint endpoint) {
        // The scalar is clamped to 0 to 1, then reported as a percent with one decimal, rounding
        // halves away from zero. For example, 0.4567 becomes 45.67 and then 45.7, and a reading of
        // 1.2 reports 100.
        var volume = Math.Max(0.0, Math.Min(1.0, endpoint.Volume));
        return new Dictionary<string, object> { { "available", true }, { "volume", Math.Round(volume * 100.0, 1, MidpointRounding.AwayFromZero) }, { "mute", endpoint.Mute }, { "unavailable_reason", null } };
    }

    /// <summary>
    /// This falls back to the exception type name when the message is empty or whitespace, so a
    /// reason is never blank.
    /// </summary>
    static string Reason(Exception ex) { return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message; }
    /// <summary>
    /// Only boxed numeric primitives count; strings, chars and Booleans do not.
    /// </summary>
    static bool Numeric(object value) { return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal; }
}

/// <summary>
/// The lease stores the caller's list itself rather than a copy, and Dispose empties that same
/// list.
/// </summary>
sealed class PathLease : IDisposable {
    readonly List<SafeFileHandle> handles;
    public string CanonicalPath { get; private set; }
    internal PathLease(string path, List<SafeFileHandle> handles) { CanonicalPath = path; this.handles = handles; }
    /// <summary>
    /// Handles are disposed in reverse list order, and the list is then cleared, so a second
    /// Dispose does nothing.
    /// </summary>
    public void Dispose() { for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); handles.Clear(); }
}
