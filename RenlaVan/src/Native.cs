using System;
using System.Runtime.InteropServices;

/// <summary>
/// The user32 entry points the host calls directly.
/// </summary>
internal static class Native {
    /// <summary>
    /// Missing before Windows 10 1703, where the call raises EntryPointNotFoundException.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool DestroyIcon(IntPtr icon);
}
