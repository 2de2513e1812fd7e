using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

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

  /// <summary>
  /// What the tray shows: a pause always reads as disconnected, and a connection counts only once
  /// it is ready.
  /// </summary>
  internal static class TunnelTrayPolicy {
    internal static TunnelState State(bool connected, bool connecting, bool ready, bool paused) {
      if (paused) return TunnelState.Disconnected;
      if (connected && ready) return TunnelState.Connected;
      return connected || connecting ? TunnelState.Connecting : TunnelState.Disconnected;
    }
    /// <summary>
    /// The shell tip buffer holds 63 characters plus the terminator.
    /// </summary>
    internal static string Tooltip(TunnelState state) {
      return "IXVONIA Builder: " + (state == TunnelState.Connected ? "Connected" : state == TunnelState.Connecting ? "Connecting..." : "Disconnected");
    }
  }

  /// <summary>
  /// Tray icons: the program icon at 32x32 with a status dot in its lower-right quadrant (green,
  /// red, or blue with a turning arrow for each of 8 phases). Icons are made once and kept.
  /// </summary>
  internal sealed class TunnelTrayIcons : IDisposable {
    [DllImport("user32.dll", SetLastError = true)] static extern bool DestroyIcon(IntPtr icon);
    readonly Icon baseIcon;
    readonly Dictionary<int, Icon> made = new Dictionary<int, Icon>();
    internal TunnelTrayIcons(Icon baseIcon) { this.baseIcon = baseIcon; }
    internal Icon Get(TunnelState state, int phase) {
      phase = state == TunnelState.Connecting ? ((phase % 8) + 8) % 8 : 0;
      int key = (int)state * 8 + phase;
      Icon icon;
      if (made.TryGetValue(key, out icon)) return icon;
      using (Bitmap image = new Bitmap(32, 32))
      using (Graphics g = Graphics.FromImage(image)) {
        g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color color = state == TunnelState.Connected ? Color.FromArgb(31, 158, 64) : state == TunnelState.Connecting ? Color.FromArgb(9, 105, 218) : Color.FromArgb(207, 34, 46);
        using (Brush fill = new SolidBrush(color)) g.FillEllipse(fill, 16, 16, 16, 16);
        if (state == TunnelState.Connecting)
          using (Pen arrow = new Pen(Color.White, 2F)) {
            // A 270 degree arc with a head at its end, turned 45 degrees per phase.
            float start = phase * 45F;
            g.DrawArc(arrow, 19, 19, 10, 10, start, 270F);
            double end = (start + 270F) * Math.PI / 180.0;
            PointF tip = new PointF(24F + 5F * (float)Math.Cos(end), 24F + 5F * (float)Math.Sin(end));
            g.FillEllipse(Brushes.White, tip.X - 2F, tip.Y - 2F, 4F, 4F);
          }
        // FromHandle does not own the handle, so the icon is cloned and the handle destroyed.
        IntPtr handle = image.GetHicon();
        try { using (Icon temporary = Icon.FromHandle(handle)) icon = (Icon)temporary.Clone(); }
        finally { DestroyIcon(handle); }
      }
      made[key] = icon;
      return icon;
    }
    public void Dispose() { foreach (Icon icon in made.Values) icon.Dispose(); made.Clear(); }
  }

  /// <summary>
  /// The notify-icon registration of one account and executable: a fixed GUID identity, version 4
  /// callbacks, no balloons. A retired registration (during maintenance) makes no more calls.
  /// </summary>
  internal sealed class TrayRegistration {
    const uint Add = 0, Modify = 1, Delete = 2, SetVersion = 4;
    // NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_GUID | NIF_SHOWTIP; NIF_INFO is never set.
    const uint Flags = 0x01 | 0x02 | 0x04 | 0x20 | 0x80;
    readonly Guid identity;
    readonly IntPtr window;
    readonly uint callback;
    readonly TrayNotify notify;
    internal bool Registered { get; private set; }
    internal bool VersionFour { get; private set; }
    internal bool Retired { get; private set; }
    internal TrayRegistration(Guid identity, IntPtr window, uint callbackMessage, TrayNotify notify) {
      this.identity = identity; this.window = window; callback = callbackMessage; this.notify = notify;
    }
    /// <summary>
    /// A name-based GUID of the SID and the upper-cased executable path, so each account and each
    /// installed version owns one slot.
    /// </summary>
    internal static Guid IdentityFor(string sid, string executablePath) {
      byte[] hash;
      using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sid + "|" + executablePath.ToUpperInvariant()));
      byte[] value = new byte[16];
      Array.Copy(hash, value, 16);
      value[7] = (byte)((value[7] & 0x0F) | 0x50);
      value[8] = (byte)((value[8] & 0x3F) | 0x80);
      return new Guid(value);
    }
    TrayData Data(Icon icon, TunnelState state) {
      return new TrayData {
        Size = (uint)Marshal.SizeOf(typeof(TrayData)), Window = window, Flags = Flags, Callback = callback,
        Icon = icon == null ? IntPtr.Zero : icon.Handle, Tip = TunnelTrayPolicy.Tooltip(state),
        Info = "", InfoTitle = "", Version = 4, Identity = identity, BalloonIcon = IntPtr.Zero
      };
    }
    /// <summary>
    /// Deletes any icon left with this identity (after an Explorer restart or a crash), then adds
    /// it and selects version 4.
    /// </summary>
    internal bool Replace(Icon icon, TunnelState state) {
      if (Retired) return false;
      TrayData data = Data(icon, state);
      notify(Delete, ref data);
      Registered = VersionFour = false;
      if (!notify(Add, ref data)) return false;
      Registered = true;
      VersionFour = notify(SetVersion, ref data);
      return true;
    }
    /// <summary>
    /// A failed modify means the shell lost the icon; Registered is cleared so the caller adds it
    /// again.
    /// </summary>
    internal bool Update(Icon icon, TunnelState state) {
      if (Retired || !Registered) return false;
      TrayData data = Data(icon, state);
      if (notify(Modify, ref data)) return true;
      Registered = false;
      return false;
    }
    internal void Remove() {
      if (Retired) return;
      TrayData data = Data(null, TunnelState.Disconnected);
      notify(Delete, ref data);
      Registered = VersionFour = false;
    }
    internal void Retire() { Remove(); Retired = true; }
  }
}
