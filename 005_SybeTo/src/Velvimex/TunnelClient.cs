using System;
using System.Runtime.InteropServices;

namespace Velvimex {
  public enum TunnelState { Disconnected, Connecting, Connected }

  /// <summary>
  /// Mirrors NOTIFYICONDATAW. The fixed string lengths must match the native layout, and Size must
  /// be set to the marshalled size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  internal struct TrayData {
    internal uint Size; internal IntPtr Window; internal uint Id, Flags, Callback;
    internal IntPtr Icon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Tip;
    internal uint State, StateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Info;
    internal uint Version;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] internal string InfoTitle;
    internal uint InfoFlags; internal Guid Identity; internal IntPtr BalloonIcon;
  }
  /// <summary>
  /// Matches Shell_NotifyIcon: operation selects add, modify or delete, and the return value
  /// reports success.
  /// </summary>
  internal delegate bool TrayNotify(uint operation, ref TrayData data);

}
