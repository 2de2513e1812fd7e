using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Velvimex;

/// <summary>
/// The normal start of the host: the status window "IXVONIA Builder" with the connection's status and
/// activity, the tray icon, the connection and the Bridge's supervision. One host runs per Windows
/// account: the Global mutex of HostOperations.MutexName, and a pipe of the same name on which the
/// running host answers a later start ("show" brings its window forward, "exit" ends it). Named
/// mutexes do not span processes under Mono, where the pipe alone finds the running host.
/// The server features: file transfers on each connection generation, the signed update check
/// (settings in config.json beside the exe), the Builder account panel and the announcements.
/// </summary>
internal sealed class HostWindow : BackgroundForm {
    const int TrayCallback = 0x8051;
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIconW(uint operation, ref TrayData data);
    delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int kind, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [StructLayout(LayoutKind.Sequential)]
    struct LastInput { public uint Size, Time; }
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInput info);
    const int KeyboardHook = 13, MouseHook = 14;
    const long IdleMilliseconds = 2 * 60 * 1000;

    readonly string sid, executable, data, pipe;
    readonly Label status = new Label(), activity = new Label(), detail = new Label(), updating = new Label();
    readonly LinkLabel whatsNew = new LinkLabel();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly HookProc keyboard, mouse;
    IntPtr[] hooks = new IntPtr[0];
    volatile int input = 1;
    BuilderAccountPanel account;
    BuilderNews news;
    UnifiedUpdate update;
    HostFileTransfers files;
    System.Threading.Timer ticker;
    readonly TunnelTrayIcons icons;
    TrayRegistration tray;
    HostConnection connection;
    HostDeviceCommands devices;
    BridgeSupervisor bridge;
    bool exiting;
    int phase, shown = -1;

    internal static int Run(bool quiet, bool exit) {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVONIA Builder");
        if (quiet) QuietGuiRuntime.Install(data);
        string sid = Sid(), name = HostOperations.MutexName(sid);
        bool created;
        using (new Mutex(true, name, out created)) {
            if (Signal(name, exit ? "exit" : quiet ? "none" : "show", created ? 1000 : 120000) || !created) return 0;
            if (exit) { Console.Error.WriteLine("IXVONIA Builder is not running"); return 1; }
            Directory.CreateDirectory(data);
            Application.EnableVisualStyles();
            Application.Run(new HostWindow(quiet, sid, typeof(HostWindow).Assembly.Location, data, name));
            return QuietRuntime.Failed ? 1 : 0;
        }
    }

    /// <summary>
    /// Mono has no SIDs (WindowsIdentity.User is not implemented): there the account name stands for it.
    /// </summary>
    static string Sid() {
        using (WindowsIdentity user = WindowsIdentity.GetCurrent()) {
            try { return user.User.Value; } catch (NotImplementedException) { return user.Name; }
        }
    }

    /// <summary>
    /// True when a running host took the request.
    /// </summary>
    static bool Signal(string name, string request, int timeout) {
        try {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut)) {
                client.Connect(timeout);
                byte[] line = Encoding.UTF8.GetBytes(request + "\n");
                client.Write(line, 0, line.Length);
                client.Flush();
                return client.ReadByte() == 1;
            }
        } catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
    }

    void Listen() {
        while (!IsDisposed) {
            try {
                using (NamedPipeServerStream server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1)) {
                    server.WaitForConnection();
                    StringBuilder request = new StringBuilder();
                    for (int b; (b = server.ReadByte()) > 0 && b != '\n'; ) request.Append((char)b);
                    if (request.ToString() == "show") BeginInvoke(new Action(ShowStatus));
                    if (request.ToString() == "exit") BeginInvoke(new Action(Exit));
                    server.WriteByte(1);
                    server.Flush();
                }
            } catch (Exception) {
                Thread.Sleep(1000);
            }
        }
    }

    HostWindow(bool quiet, string sid, string executable, string data, string pipe) : base(quiet) {
        this.sid = sid; this.executable = executable; this.data = data; this.pipe = pipe;
        Text = "IXVONIA Builder";
        ClientSize = new Size(440, 360);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        using (Icon mark = Icon.ExtractAssociatedIcon(executable)) { Icon = (Icon)mark.Clone(); icons = new TunnelTrayIcons(Icon); }
        status.SetBounds(24, 20, 392, 34);
        status.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
        activity.SetBounds(24, 60, 392, 24);
        detail.SetBounds(24, 92, 392, 44);
        detail.ForeColor = Color.DimGray;
        updating.SetBounds(24, 140, 392, 22);
        whatsNew.SetBounds(24, 326, 200, 22);
        whatsNew.Text = "What's new";
        whatsNew.LinkClicked += delegate { if (news != null) news.Show(); };
        Controls.AddRange(new Control[] { status, activity, detail, updating, whatsNew });
        // Low-level hook flags of the last keyboard or mouse input: bit 0 set = injected by software
        // (a keyboard hook's LLKHF_INJECTED is 0x10).
        keyboard = (code, message, data) => { if (code >= 0) input = (Marshal.ReadInt32(data, 8) >> 4) & 1; return CallNextHookEx(IntPtr.Zero, code, message, data); };
        mouse = (code, message, data) => { if (code >= 0) input = Marshal.ReadInt32(data, 12) & 1; return CallNextHookEx(IntPtr.Zero, code, message, data); };
    }

    /// <summary>
    /// The host's settings, config.json in the host folder: computer_id (file transfers), update
    /// (UnifiedUpdate's settings) and update_key (the server's RSA public key in XML). Without the
    /// file, all are absent.
    /// </summary>
    internal static Dictionary<string, object> Settings(string root) {
        string file = Path.Combine(root, "config.json");
        return File.Exists(file) ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
    }

    /// <summary>
    /// True after two minutes without keyboard or mouse input.
    /// </summary>
    static bool Idle() {
        LastInput info = new LastInput { Size = (uint)Marshal.SizeOf(typeof(LastInput)) };
        return GetLastInputInfo(ref info) && unchecked((uint)Environment.TickCount - info.Time) >= IdleMilliseconds;
    }

    /// <summary>
    /// The announcements over the data folder, shown at once while one is not acknowledged.
    /// </summary>
    internal static BuilderNews Announce(Form owner, string data) {
        BuilderNews news = new BuilderNews(owner, data);
        if (news.Pending) news.Show();
        return news;
    }

    protected override void StartBackground() {
        tray = new TrayRegistration(TrayRegistration.IdentityFor(sid, executable), Handle, TrayCallback, Shell_NotifyIconW);
        // Mono's Invoke wraps the handler's exception (.NET's does not): the handler's own one is the reply.
        HostCommands commands = HostCommands.Support(action => { try { return Invoke(action); } catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; } });
        devices = new HostDeviceCommands(executable);
        devices.AddTo(commands);
        connection = new HostConnection(commands);
        string root = Path.GetDirectoryName(executable), token = Environment.GetEnvironmentVariable("IXVONIA_BUILDER_TOKEN");
        string bridgeExe = Path.Combine(Path.GetDirectoryName(root), "Bridge", "current", "SolidWorksBridge.exe");
        Dictionary<string, object> settings = Settings(root);
        files = new HostFileTransfers(root, bridgeExe, connection.Lifetime);
        string computer = BulkTransfers.ComputerId(settings);
        connection.Began += (point, credential, ticket) => BulkTransfers.Start(point, credential, computer, root, bridgeExe, files, connection.Lifetime, ticket, Console.WriteLine);
        connection.Start();
        object key;
        settings.TryGetValue("update_key", out key);
        update = new UnifiedUpdate(root, token, settings.ContainsKey("update") ? settings["update"] as Dictionary<string, object> : null, key as string, Idle);
        hooks = new[] { SetWindowsHookEx(KeyboardHook, keyboard, Marshal.GetHINSTANCE(typeof(HostWindow).Module), 0), SetWindowsHookEx(MouseHook, mouse, Marshal.GetHINSTANCE(typeof(HostWindow).Module), 0) };
        account = new BuilderAccountPanel(new BuilderAccountLink(token), () => HostOperations.IsPhysical(input)) { Location = new Point(24, 172) };
        Controls.Add(account);
        account.Reload();
        news = Announce(this, data);
        bridge = new BridgeSupervisor(bridgeExe, Path.Combine(data, "status.json"));
        new Thread(Listen) { IsBackground = true, Name = "Host instance pipe" }.Start();
        // A WinForms timer does not tick while a Mono form has never been shown: the ticks are posted.
        ticker = new System.Threading.Timer(delegate { try { BeginInvoke(new Action(Tick)); } catch (InvalidOperationException) { } }, null, 0, 250);
    }

    /// <summary>
    /// Shows the connection in the window and the tray; the tray icon changes only with its state or
    /// arrow phase, and is added again when the shell lost it (a failed modify).
    /// </summary>
    void Tick() {
        if (IsDisposed) return;
        bool connected = connection.Connected;
        TunnelState state = TunnelTrayPolicy.State(connected, !connected, connected, false);
        phase = state == TunnelState.Connecting ? (phase + 1) % 8 : 0;
        status.Text = HostConnectionPresentation.Status(connected, false, true, connected, false, false);
        activity.Text = HostConnectionPresentation.Activity(connected, true, connected, false, false, false);
        string error = connection.LastError;
        detail.Text = "Bridge: " + bridge.State + (connected || error == null ? "" : "\r\nLast error: " + error);
        update.Maybe();
        Dictionary<string, object> checking = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(update.Status()));
        updating.Text = "Update: " + checking["state"] + (checking["last"] == null ? "" : " (checked " + DateTime.Parse((string)checking["last"]).ToString("g") + ")");
        int key = (int)state * 8 + phase;
        if (key == shown) return;
        Icon icon = icons.Get(state, phase);
        if (tray.Update(icon, state) || tray.Replace(icon, state)) shown = key;
    }

    /// <summary>
    /// Brings the window forward with the account link's state read afresh.
    /// </summary>
    void ShowStatus() {
        if (account != null) account.Reload();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void Exit() {
        exiting = true;
        Close();
    }

    protected override void WndProc(ref Message m) {
        // Version 4 tray callbacks carry the event in the low word: a click or selection opens the window.
        int click = (int)((long)m.LParam & 0xFFFF);
        if (m.Msg == TrayCallback && (click == 0x202 || click == 0x400 || click == 0x401)) ShowStatus();
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (!exiting && HostOperations.HideOnClose(e.CloseReason)) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        if (ticker != null) ticker.Dispose();
        foreach (IntPtr hook in hooks) if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        if (update != null) update.Dispose();
        if (news != null) news.Dispose();
        if (connection != null) connection.Dispose();
        if (devices != null) devices.Dispose();
        if (bridge != null) bridge.Dispose();
        if (tray != null) tray.Remove();
        icons.Dispose();
        base.OnFormClosed(e);
    }
}
