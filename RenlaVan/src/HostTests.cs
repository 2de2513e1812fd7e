/*
 * Self-tests for the desktop Host. Each check drives one Host component through its own calls,
 * using in-memory fakes, temporary files or child processes. As soon as a result differs, it
 * throws a plain Exception whose message names the broken behaviour. Run calls the checks in a
 * fixed order inside one temporary directory and prints a pass line for each area. It returns 0,
 * or 1 after writing the last recorded step and the exception to standard error, and deletes that
 * directory in a finally block. RunQuietFault and RunBuilderWorker are separate entry points that
 * Run does not call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Static holder for the checks. Nothing carries state from one check to the next except the
/// temporary directory that Run hands to the checks that touch files.
/// </summary>
class HostTests
{
    /// <summary>
    /// Runs one message loop with a form whose background start throws. The exit code then reports
    /// what the quiet runtime recorded: 1 when QuietRuntime.Failed is set, otherwise 0.
    /// </summary>
    public static int RunQuietFault(string root, bool fatal)
    {
        // Installed before any form exists, so the runtime is in place when the fixture's
        // exception is raised.
        Velvimex.QuietGuiRuntime.Install(root);
        Application.EnableVisualStyles();
        // WinForms requires this call before the first window is created; calling it later throws
        // InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new FaultFixture(fatal));
        // QuietFailure expects 1 here for both fixture modes.
        return Velvimex.QuietRuntime.Failed ? 1 : 0;
    }
    /// <summary>
    /// Form whose StartBackground hook throws on purpose. base(true) is the same argument
    /// VisibilityFixture passes for its quiet mode. The constructor flag picks where the exception
    /// is raised.
    /// </summary>
    private sealed class FaultFixture : BackgroundForm
    {
        private readonly bool fatal;
        internal FaultFixture(bool crash) : base(true)
        {
            fatal = crash;
            Text = "Background failure verification";
            ShowInTaskbar = false;
        }
        /// <summary>
        /// With fatal set, the exception escapes a new background thread, where by default .NET
        /// ends the whole process. Otherwise it is thrown straight out of StartBackground. Both
        /// paths must end with the message logged and exit code 1, without a blocking error dialog.
        /// </summary>
        protected override void StartBackground()
        {
            if (fatal)
            {
                new Thread(delegate() { throw new InvalidOperationException("Quiet runtime fixture"); })
                    { IsBackground = true }.Start();
            }
            else
            {
                throw new InvalidOperationException("Quiet runtime fixture");
            }
        }
    }
    /// <summary>
    /// Relaunches this executable once per mode, non-fatal first, each with its own scenario
    /// directory. The child must exit within ten seconds with code 1 and leave a log containing the
    /// fixture message. A child still alive after the timeout is killed and treated as blocked by a
    /// dialog.
    /// </summary>
    private static void QuietFailure(string root)
    {
        foreach (bool crash in new[] { false, true })
        {
            string scenario = Path.Combine(root, crash ? "quiet-fatal" : "quiet-failure");
            // The scenario path is quoted because the temporary root may contain spaces.
            ProcessStartInfo startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                (crash ? "--test-quiet-fatal" : "--test-quiet-fault") + " \"" + scenario + "\"");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                // Both pipes are drained asynchronously before waiting. A child that filled an
                // unread stdout or stderr pipe would block and look like a hang.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                    throw new Exception("Background UI failure did not exit without a dialog");
                }
                // Lets both readers finish before the Process is disposed.
                Task.WaitAll(output, errors);
                // Exit code 1 is not enough on its own. background-error.txt in the directory
                // passed on the command line must also contain the fixture message, showing the
                // exception was logged and not just counted.
                if (process.ExitCode != 1 || !File.ReadAllText(Path.Combine(scenario, "background-error.txt"))
                    .Contains("Quiet runtime fixture"))
                    throw new Exception("Background UI failure was not logged and returned as a failure");
            }
        }
        Console.WriteLine("Quiet failure passed: real UI and fatal background-thread exceptions log, return nonzero and exit without blocking dialogs.");
    }
    /// <summary>
    /// Form that counts StartBackground runs and Shown events. It is kept fully transparent, off
    /// screen and unactivated, so the check neither flashes a window nor takes focus on a real
    /// desktop.
    /// </summary>
    private sealed class VisibilityFixture : BackgroundForm
    {
        internal int Starts;
        internal int Shows;
        internal VisibilityFixture(bool quiet) : base(quiet)
        {
            Text = "Background visibility verification";
            ShowInTaskbar = false;
            Opacity = 0;
            StartPosition = FormStartPosition.Manual;
            // -32000 on both axes puts the window outside any normal monitor area.
            Location = new Point(-32000, -32000);
            Shown += delegate { Shows++; };
        }
        /// <summary>
        /// Lets Show display the form without activating it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void StartBackground() { Starts++; }
    }
    /// <summary>
    /// Runs the tray protocol check first, then pins the state policy, the tooltip text and the
    /// rendered icons. It requires distinct state images, each with a recognisable colour in the
    /// lower-right block, an animated connecting image, and an unchanged base mark in the
    /// upper-left corner.
    /// </summary>
    private static void TrayStatus()
    {
        TrayProtocol();
        // Four fixed inputs pin the State mapping. The all-true case must give Disconnected even
        // though the first and third arguments that give Connected are set. So the second or
        // fourth argument overrides readiness; the failure message links that case to pause.
        if (Velvimex.TunnelTrayPolicy.State(true, false, true, false) != Velvimex.TunnelState.Connected ||
            Velvimex.TunnelTrayPolicy.State(false, true, false, false) != Velvimex.TunnelState.Connecting ||
            Velvimex.TunnelTrayPolicy.State(false, false, false, false) != Velvimex.TunnelState.Disconnected ||
            Velvimex.TunnelTrayPolicy.State(true, true, true, true) != Velvimex.TunnelState.Disconnected)
            throw new Exception("Tray status does not match connection readiness or pause");
        // Every enum value must give a tooltip with the fixed prefix, at most 63 characters long,
        // and without the excluded uppercase name.
        foreach (Velvimex.TunnelState state in Enum.GetValues(typeof(Velvimex.TunnelState)))
        {
            string tip = Velvimex.TunnelTrayPolicy.Tooltip(state);
            if (!tip.StartsWith("IXVONIA Builder: ", StringComparison.Ordinal) || tip.Length > 63 || tip.Contains("VELVIMEX"))
                throw new Exception("Tray tooltip is not canonical connection status");
        }
        // The executable's own associated icon is passed to TunnelTrayIcons. The last comparison
        // also draws it alone as the reference.
        using (Icon baseIcon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName))
        using (Velvimex.TunnelTrayIcons icons = new Velvimex.TunnelTrayIcons(baseIcon))
        {
            HashSet<string> distinct = new HashSet<string>();
            HashSet<string> animation = new HashSet<string>();
            foreach (Velvimex.TunnelState state in Enum.GetValues(typeof(Velvimex.TunnelState)))
            {
                using (Bitmap image = icons.Get(state, 0).ToBitmap())
                {
                    int status = 0;
                    // x and y run from 17 to 30, a 14 by 14 block of 196 pixels in the lower-right
                    // of the image. At least 30 of them must fall inside the colour band of the
                    // state being drawn. Colours of the other states do not count.
                    for (int y = 17; y < 31; y++)
                        for (int x = 17; x < 31; x++)
                        {
                            Color c = image.GetPixel(x, y);
                            if ((state == Velvimex.TunnelState.Connected && c.G > 100 && c.R < 100 && c.B < 140) ||
                                (state == Velvimex.TunnelState.Disconnected && c.R > 140 && c.G < 100 && c.B < 100) ||
                                (state == Velvimex.TunnelState.Connecting && c.B > 150 && c.R < 100 && c.G < 170))
                                status++;
                        }
                    if (status < 30) throw new Exception("Tray status overlay has no recognizable status color");
                    // Images are compared by the SHA-256 of their PNG encoding, so two states
                    // count as different only when some pixel value differs.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        distinct.Add(Digest(stream.ToArray()));
                    }
                }
            }
            // The phase-0 images across the enum must give exactly three different digests.
            if (distinct.Count != 3) throw new Exception("Connected, disconnected and connecting tray icons are not distinct");
            // Of the eight Connecting phases, at least four must be different frames. A static
            // image, or one that only alternates between two or three frames, fails.
            for (int phase = 0; phase < 8; phase++)
                using (Bitmap image = icons.Get(Velvimex.TunnelState.Connecting, phase).ToBitmap())
                using (MemoryStream stream = new MemoryStream())
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    animation.Add(Digest(stream.ToArray()));
                }
            if (animation.Count < 4) throw new Exception("Connecting arrows do not animate");
            // Draws the bare executable icon into a 32 by 32 bitmap and compares its top-left 14
            // by 14 block with the Connected icon. At least 180 of the 196 pixels must match
            // exactly, and at least 100 must be fully opaque. So the overlay must leave that
            // corner of the base mark intact, and the corner must not be mostly transparent.
            using (Bitmap composed = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(composed))
            using (Bitmap expected = icons.Get(Velvimex.TunnelState.Connected, 0).ToBitmap())
            {
                g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));
                // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
                // over. The finally block therefore frees it with DestroyIcon after the managed
                // wrappers are disposed.
                IntPtr handle = composed.GetHicon();
                try
                {
                    using (Icon layered = Icon.FromHandle(handle))
                    using (Icon clone = (Icon)layered.Clone())
                    using (Bitmap rendered = clone.ToBitmap())
                    {
                        int mark = 0, opacity = 0;
                        for (int y = 0; y < 14; y++)
                            for (int x = 0; x < 14; x++)
                            {
                                if (rendered.GetPixel(x, y).A == 255) opacity++;
                                if (rendered.GetPixel(x, y).ToArgb() == expected.GetPixel(x, y).ToArgb()) mark++;
                            }
                        if (mark < 180 || opacity < 100) throw new Exception("Status overlay replaced the canonical Builder mark");
                    }
                }
                finally { Native.DestroyIcon(handle); }
            }
        }
        Console.WriteLine("Tray status passed: readiness, reconnect, pause, canonical tooltips, colored overlays, animated arrows and preserved Builder mark.");
    }
    /// <summary>
    /// Fake native tray call. It records every operation code in order and throws on any call whose
    /// data departs from the expected identity, window or no-notification fields. It can be set to
    /// fail adds (code 0) or modifies (code 1).
    /// </summary>
    private sealed class TrayCallRecorder
    {
        public Guid identity;
        public List<uint> operations;
        public bool failAdd;
        public bool failModify;
        public bool Notify(uint operation, ref Velvimex.TrayData data)
        {
            operations.Add(operation);
            // Each call must carry the registration GUID, have flag 32 set and flag 16 clear, and
            // target window 1234. The info text, info title and balloon icon must all be empty;
            // the failure message ties these fields to never requesting a notification.
            if (data.Identity != identity || (data.Flags & 32u) == 0u || data.Window != new IntPtr(1234) ||
                (data.Flags & 16u) != 0u || data.Info != "" || data.InfoTitle != "" || data.BalloonIcon != IntPtr.Zero)
                throw new Exception("Tray call changed identity or requested a notification");
            // The Size field must equal the size Marshal computes for TrayData.
            if (data.Size != Marshal.SizeOf(typeof(Velvimex.TrayData)))
                throw new Exception("Tray native structure size is incorrect");
            // The version call (code 4) must carry Version 4.
            if (operation == 4 && data.Version != 4)
                throw new Exception("Tray callback version was not configured");
            // Returns false only for the injected failures; every other call reports success.
            return !(failAdd && operation == 0) && !(failModify && operation == 1);
        }
    }
    /// <summary>
    /// First checks that IdentityFor gives a non-empty GUID that ignores the case of the executable
    /// path but changes with the SID or the path. It then drives one TrayRegistration through
    /// start, state change, recovery, removal, failed add, failed modify and retirement, comparing
    /// the recorded codes each time. The failure messages read 2 as delete, 0 as add, 1 as modify
    /// and 4 as the version call.
    /// </summary>
    private static void TrayProtocol()
    {
        TrayCallRecorder state = new TrayCallRecorder();
        const string sid = "S-1-5-21-111-222-333-1001";
        const string executable = @"C:\IXVONIA\versions\3.4.10\RenlaVan.exe";
        state.identity = Velvimex.TrayRegistration.IdentityFor(sid, executable);
        if (state.identity == Guid.Empty ||
            state.identity != Velvimex.TrayRegistration.IdentityFor(sid, executable.ToUpperInvariant()) ||
            state.identity == Velvimex.TrayRegistration.IdentityFor(sid + "1", executable) ||
            state.identity == Velvimex.TrayRegistration.IdentityFor(sid, @"C:\IXVONIA\versions\3.4.11\RenlaVan.exe"))
            throw new Exception("Tray identity is not stable per Windows account and executable path");
        state.operations = new List<uint>();
        state.failAdd = false;
        state.failModify = false;
        // One delegate serves every call on the registration, so the recorder sees the whole
        // sequence.
        Velvimex.TrayNotify notify = new Velvimex.TrayNotify(state.Notify);
        using (Icon icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName))
        {
            // Window handle 1234 is the value Notify insists on. The recorder never checks the
            // 0x8051 argument.
            Velvimex.TrayRegistration registration = new Velvimex.TrayRegistration(state.identity,
                new IntPtr(1234), 0x8051u, notify);
            // Replace must first delete any earlier icon with the same GUID, then add, then set
            // the version, giving 2,0,4. Afterwards Registered and VersionFour must both be set.
            if (!registration.Replace(icon, Velvimex.TunnelState.Connected) ||
                !registration.Registered || !registration.VersionFour ||
                string.Join(",", state.operations) != "2,0,4")
                throw new Exception("Tray startup did not replace its own stale icon before adding one version4 icon");
            state.operations.Clear();
            // Updating a registered icon must be a single modify, never a second add.
            if (!registration.Update(icon, Velvimex.TunnelState.Disconnected) ||
                string.Join(",", state.operations) != "1")
                throw new Exception("Tray state change added a duplicate icon");
            state.operations.Clear();
            // Another Replace, as after Explorer comes back, repeats 2,0,4 with the same GUID.
            registration.Replace(icon, Velvimex.TunnelState.Connecting);
            if (string.Join(",", state.operations) != "2,0,4")
                throw new Exception("Explorer recovery did not replace the same icon identity");
            state.operations.Clear();
            // Remove issues only the delete and clears Registered.
            registration.Remove();
            if (registration.Registered || string.Join(",", state.operations) != "2")
                throw new Exception("Tray shutdown did not delete only its own icon");
            state.operations.Clear();
            state.failAdd = true;
            // With adds failing, Replace must return false, stay unregistered and stop after 2,0.
            // No version call follows a failed add.
            if (registration.Replace(icon, Velvimex.TunnelState.Connecting) || registration.Registered ||
                string.Join(",", state.operations) != "2,0")
                throw new Exception("Missing Explorer was reported as a registered tray icon");

            state.operations.Clear();
            state.failAdd = false;
            registration.Replace(icon, Velvimex.TunnelState.Connected);
            state.failModify = true;
            // A failed modify must make Update return false and clear Registered, so the caller
            // can tell the icon has to be registered again.
            if (registration.Update(icon, Velvimex.TunnelState.Connecting) || registration.Registered)
                throw new Exception("Lost Explorer registration was not detected for retry");
            state.failModify = false;
            registration.Replace(icon, Velvimex.TunnelState.Connected);
            state.operations.Clear();
            // Retire deletes the icon as Remove does and also sets Retired.
            registration.Retire();
            if (!registration.Retired || registration.Registered || string.Join(",", state.operations) != "2")
                throw new Exception("Maintenance retirement did not remove the owning tray icon");
            state.operations.Clear();
            // After retirement, Replace and Update must both return false without making any tray
            // call.
            if (registration.Replace(icon, Velvimex.TunnelState.Connecting) ||
                registration.Update(icon, Velvimex.TunnelState.Connected) || state.operations.Count != 0)
                throw new Exception("A retired tray icon was restored during maintenance");
        }
        Console.WriteLine("Tray protocol passed: stable SID/path GUID, stale replacement, state modification, Explorer recovery, no balloons and retry failures.");
    }
    /// <summary>
    /// A quiet BackgroundForm's first Show must create the handle and run StartBackground once
    /// while staying hidden and raising no Shown. Its second Show must really show it, and hiding
    /// then showing again must not start background work again. A normal form must show on its
    /// first Show. The native IsWindowVisible checks run only when UserInteractive is true.
    /// </summary>
    private static void InitialWindowVisibility()
    {
        bool desktop = Environment.UserInteractive;
        using (VisibilityFixture quiet = new VisibilityFixture(true))
        {
            quiet.Show();
            // DoEvents pumps pending messages, so startup queued by Show has run before the
            // counters are read.
            Application.DoEvents();
            if (!quiet.IsHandleCreated || quiet.Visible || (desktop && Native.IsWindowVisible(quiet.Handle)) ||
                quiet.Starts != 1 || quiet.Shows != 0)
                throw new Exception("Background initialization briefly showed its status window or skipped startup");
            quiet.Show();
            Application.DoEvents();
            if (!quiet.Visible || (desktop && !Native.IsWindowVisible(quiet.Handle)) ||
                quiet.Starts != 1 || quiet.Shows != 1)
                throw new Exception("A manually requested status window did not open: native=" +
                    Native.IsWindowVisible(quiet.Handle) + ", managed=" + quiet.Visible + ", starts=" +
                    quiet.Starts + ", shown=" + quiet.Shows);
            quiet.Hide();
            quiet.Show();
            Application.DoEvents();
            if (quiet.Starts != 1) throw new Exception("Reopening status restarted background workers");
        }
        using (VisibilityFixture automatic = new VisibilityFixture(false))
        {
            automatic.Show();
            Application.DoEvents();
            if (!automatic.Visible || (desktop && !Native.IsWindowVisible(automatic.Handle)) ||
                automatic.Starts != 1 || automatic.Shows != 1)
                throw new Exception("An explicitly opened status window was suppressed");
        }
        Console.WriteLine("Initial window lifecycle passed: hidden handle creation, queued startup once, manual open and explicit normal launch.");
        // On an interactive desktop three native checks run: quiet hidden, quiet shown and normal
        // shown. Otherwise none run, and the output says so instead of reporting them as passed.
        Console.WriteLine(desktop
            ? "Native window visibility passed: 3 states measured on the interactive desktop."
            : "UNMEASURED: native window visibility examined 0 states on a noninteractive desktop. Interactive desktop verification is required.");
    }
    /// <summary>
    /// Pins the throttle with explicit timestamps. The first TryAcquire succeeds at once; calls at
    /// 0 to 29 seconds later fail; at 30 seconds exactly one succeeds. At 60 seconds, twenty
    /// parallel callers must produce a single success, so TryAcquire has to be atomic.
    /// </summary>
    private static void BridgeRetryThrottle()
    {
        // A fixed UTC instant keeps the timing independent of the real clock.
        DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        BridgeStartThrottle throttle = new BridgeStartThrottle();
        if (!throttle.TryAcquire(start)) throw new Exception("The initial Bridge launch was delayed");
        for (int i = 0; i < 30; i++)
            if (throttle.TryAcquire(start.AddSeconds(i))) throw new Exception("A Bridge failure retried before its quiet interval");
        // A second call at the same instant must fail, because the 30-second wait restarts from
        // the successful acquire at +30.
        if (!throttle.TryAcquire(start.AddSeconds(30)) || throttle.TryAcquire(start.AddSeconds(30)))
            throw new Exception("Bridge retry interval did not allow exactly one new launch");
        int accepted = 0;
        // Interlocked keeps the success counter exact across the parallel threads.
        Parallel.For(0, 20, delegate(int index)
        {
            if (throttle.TryAcquire(start.AddSeconds(60))) Interlocked.Increment(ref accepted);
        });
        if (accepted != 1) throw new Exception("Concurrent health checks launched more than one Bridge");
        Console.WriteLine("Bridge retry throttle passed: initial launch, quiet interval, retry boundary and concurrent recovery.");
    }
    /// <summary>
    /// OwnsStatusProcess must accept only a process whose two integer arguments match, whose SIDs
    /// match, and whose executable lies under the installation root without being the Bridge
    /// executable. StatusWindowMatches must accept only a window whose process id is in the owned
    /// set and whose title is exactly the Builder title.
    /// </summary>
    private static void StatusWindowOwnership()
    {
        const string installation = @"C:\IXVONIA\Host";
        const string host = @"C:\IXVONIA\Host\versions\3.4.4\RenlaVan.exe";
        const string sid = "S-1-5-21-fixture";
        if (!HostOperations.OwnsStatusProcess(2, 2, installation, host, sid, sid))
            throw new Exception("The owned Host status process was rejected");
        if (HostOperations.OwnsStatusProcess(2, 3, installation, host, sid, sid) ||
            HostOperations.OwnsStatusProcess(2, 2, installation, host, sid, "other-sid"))
            throw new Exception("Host status selection crossed a Windows seat");
        // "HostOther" shares the root's text prefix but not its directory, and "Host\..\Other"
        // resolves outside the root. A plain string prefix test would accept both.
        if (HostOperations.OwnsStatusProcess(2, 2, installation,
                @"C:\IXVONIA\HostOther\RenlaVan.exe", sid, sid) ||
            HostOperations.OwnsStatusProcess(2, 2, installation,
                @"C:\IXVONIA\Host\..\Other\RenlaVan.exe", sid, sid))
            throw new Exception("Host status selection crossed the installation root");
        if (HostOperations.OwnsStatusProcess(2, 2, installation,
                @"C:\IXVONIA\Host\SolidWorksBridge.exe", sid, sid))
            throw new Exception("Bridge was accepted as the Host status process");
        // Only 0x1908 is in the owned set. The same title shown by another process id must not
        // match.
        HashSet<uint> owned = new HashSet<uint> { 0x1908 };
        if (!HostOperations.StatusWindowMatches(0x1908, owned, "IXVONIA Builder") ||
            HostOperations.StatusWindowMatches(0x0B60, owned, "IXVONIA Builder"))
            throw new Exception("Shared Builder titles selected the Bridge window");
        // A longer title that begins with the Builder title must not match, and neither may an
        // empty title.
        if (HostOperations.StatusWindowMatches(0x1908, owned, "IXVONIA Builder remote control verification") ||
            HostOperations.StatusWindowMatches(0x1908, owned, ""))
            throw new Exception("A helper window replaced the Host status window");
        Console.WriteLine("Status window ownership passed: process, Windows session, SID, executable root, title collision and helper windows.");
    }
    /// <summary>
    /// Pins the texts chosen by Status and Activity and the Healthy rule. The loop shows that the
    /// fourth and fifth Status arguments never turn "Connected" into anything else while the sixth
    /// is false. So optional administrator readiness does not lower a unified connection.
    /// </summary>
    private static void ConnectionPresentation()
    {
        foreach (bool remoteReady in new[] { false, true })
        foreach (bool administratorCapable in new[] { false, true })
        {
            if (HostConnectionPresentation.Status(true, false, true, remoteReady, administratorCapable, false) != "Connected")
                throw new Exception("Optional administrator capability changed unified connection health");
            if (HostConnectionPresentation.Activity(true, true, remoteReady, administratorCapable, false, false) != "Connected and running in the background.")
                throw new Exception("Unified connection requested unnecessary administrator approval");
        }
        if (HostConnectionPresentation.Status(false, true, true, false, false, false) != "Paused" ||
            HostConnectionPresentation.Status(false, false, true, true, true, false) != "Connecting...")
            throw new Exception("Unified status hid paused or unavailable transport");
        if (HostConnectionPresentation.Activity(true, true, false, false, true, false) != "Remote control is active.")
            throw new Exception("Unified status hid active remote control");

        if (HostConnectionPresentation.Status(true, false, false, false, false, false) != "Administrator approval needed" ||
            HostConnectionPresentation.Status(true, false, false, false, true, false) != "Connecting..." ||
            HostConnectionPresentation.Status(true, false, false, true, true, false) != "Success")
            throw new Exception("Standalone administrator status changed");
        // Traced cases: (true,true,false) and (false,true,true) are unhealthy, while
        // (true,true,true) and (true,false,false) are healthy. So the first argument must be true,
        // and when the second is true the third must be true as well.
        if (HostConnectionPresentation.Healthy(true, true, false) || HostConnectionPresentation.Healthy(false, true, true) ||
            !HostConnectionPresentation.Healthy(true, true, true) ||
            !HostConnectionPresentation.Healthy(true, false, false))
            throw new Exception("Required administrator readiness was bypassed");
        // With the sixth argument true, the input that gave "Connected" in the loop now follows
        // the fourth and fifth arguments. (false,false) gives "Administrator approval needed",
        // (false,true) gives "Connecting..." and (true,true) gives "Connected".
        if (HostConnectionPresentation.Status(true, false, true, false, false, true) != "Administrator approval needed" ||
            HostConnectionPresentation.Status(true, false, true, false, true, true) != "Connecting..." ||
            HostConnectionPresentation.Status(true, false, true, true, true, true) != "Connected")
            throw new Exception("Required unified administrator status was hidden");
        if (HostConnectionPresentation.Activity(true, true, false, false, false, true) != "Administrator setup is required for this connector.")
            throw new Exception("Required administrator setup was not explained");
        Console.WriteLine("Connection presentation passed: unified standard-user readiness, optional elevation, pause, reconnect, active control and standalone consent states.");
    }
    /// <summary>
    /// HostProcessCache calls the sampler with the seconds since its last successful sample and
    /// returns the cached result in between. This sampler counts its calls, records the elapsed
    /// value and can be set to throw. Expected trace: a sample at 100, the same object reused from
    /// 102 to 108, then a new sample at 110 with 10 elapsed, the idle interval.
    /// </summary>
    private static void ProcessTelemetryCadence()
    {
        int samples = 0;
        double lastElapsed = 0;
        bool fail = false;
        HostProcessCache cache = new HostProcessCache(delegate(double elapsed)
        {
            if (fail) throw new System.IO.IOException("Fixture enumeration failed");
            samples++;
            lastElapsed = elapsed;
            return new HostProcessSample { Count = samples, Processes = new object[] { new { Pid = samples } } };
        });
        object first = cache.Get(100, false);
        for (double elapsed = 102; elapsed < 110; elapsed += 2)
            if (!object.ReferenceEquals(first, cache.Get(elapsed, false)))
                throw new Exception("Idle health tick enumerated processes again");
        if (samples != 1 || cache.Get(110, false).Count != 2 || lastElapsed != 10)
            throw new Exception("Idle process cadence or CPU interval changed");
        // Active viewing shortens the interval: at 112, two seconds after the previous sample, a
        // new one is taken with 2 elapsed.
        if (cache.Get(112, true).Count != 3 || lastElapsed != 2)
            throw new Exception("Active viewing did not restore two-second process updates");
        // Invalidate forces a new sample even though the time has not changed.
        cache.Invalidate();
        if (cache.Get(112, false).Count != 4) throw new Exception("Explicit process invalidation did not refresh");
        fail = true;
        cache.Invalidate();
        bool rejected = false;
        // After Invalidate, the sampler's IOException must reach the caller rather than being
        // replaced by the cached result.
        try { cache.Get(114, false); } catch (System.IO.IOException) { rejected = true; }
        if (!rejected) throw new Exception("Process enumeration failure was hidden");
        fail = false;
        // The retry at 116 must report 4 elapsed, measured from the successful sample at 112. So
        // the failed attempt neither moved the baseline nor blocked the next sample.
        if (cache.Get(116, false).Count != 5 || lastElapsed != 4) throw new Exception("Failed sampling changed the CPU baseline or prevented retry");
        // A time of 90, earlier than the last sample at 116, must force a fresh sample instead of
        // serving the old one; the test expects elapsed 1 in that case.
        if (cache.Get(90, false).Count != 6 || lastElapsed != 1) throw new Exception("Clock rollback preserved a stale process snapshot");
        Console.WriteLine("Process telemetry cadence passed: first sample, ten-second idle cache, active viewing, invalidation, retry, CPU interval and clock rollback.");
    }
    /// <summary>
    /// HostConnectionWorkers gets three worker delegates. The second blocks until released and then
    /// throws; the other two run until cancelled. The constructor must return, and the other two
    /// must start, while the second is still blocked. Its IOException must not complete
    /// Completion(), and Backoff must end early with false when its token is cancelled.
    /// </summary>
    private static void IndependentConnectionWorkers()
    {
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        using (ManualResetEventSlim captureEntered = new ManualResetEventSlim())
        using (ManualResetEventSlim captureFailed = new ManualResetEventSlim())
        using (ManualResetEventSlim releaseCapture = new ManualResetEventSlim())
        using (ManualResetEventSlim telemetryStarted = new ManualResetEventSlim())
        using (ManualResetEventSlim displayStarted = new ManualResetEventSlim())
        using (ManualResetEventSlim controlStarted = new ManualResetEventSlim())
        {
            HostConnectionWorkers workers = null;
            // Construction runs on a pool task, so a constructor that waited for the blocked
            // delegate shows up as a timeout instead of hanging the test thread.
            Task startup = Task.Run(delegate
            {
                workers = new HostConnectionWorkers(
                    delegate { displayStarted.Set(); return Task.Delay(Timeout.Infinite, cancel.Token); },
                    delegate
                    {
                        captureEntered.Set();
                        // Holds the delegate until the test releases it, then it fails.
                        releaseCapture.Wait();
                        captureFailed.Set();
                        throw new System.IO.IOException("Capture unavailable fixture");
                    },
                    delegate { telemetryStarted.Set(); return Task.Delay(Timeout.Infinite, cancel.Token); });
                controlStarted.Set();
            });
            try
            {
                // Waiting for captureEntered first ensures the following checks run while that
                // delegate is really blocked.
                if (!captureEntered.Wait(5000)) throw new Exception("Capture fixture did not start");
                if (!controlStarted.Wait(5000) || !telemetryStarted.Wait(5000) || !displayStarted.Wait(5000))
                    throw new Exception("Blocked capture prevented telemetry or socket startup");
                releaseCapture.Set();
                if (!captureFailed.Wait(5000)) throw new Exception("Capture failure fixture did not finish");
                if (!startup.Wait(5000)) throw new Exception("Connection startup did not complete independently");
                // The display and telemetry delegates end only on cancellation, so Completion()
                // must still be pending after the capture failure.
                if (workers.Completion().IsCompleted) throw new Exception("Capture failure stopped independent socket and telemetry workers");
                // A 30-second backoff that is cancelled right away must finish within one second
                // and return false.
                Task<bool> delay = HostConnectionWorkers.Backoff(30000, cancel.Token);
                cancel.Cancel();
                if (!delay.Wait(1000) || delay.Result) throw new Exception("Retry backoff ignored connection cancellation");
            }
            finally
            {
                // Releasing and cancelling again here unblocks every delegate even when a check
                // above threw. The waits swallow AggregateException from the cancelled tasks, so
                // cleanup does not replace the original exception.
                releaseCapture.Set();
                cancel.Cancel();
                try { startup.Wait(5000); } catch (AggregateException) { }
                if (workers != null) try { workers.Completion().Wait(5000); } catch (AggregateException) { }
            }
        }
        Console.WriteLine("Independent connection workers passed: blocked and failing capture, telemetry, control startup, cancel-aware retries.");
    }
    /// <summary>
    /// Returns the SHA-256 of the bytes as 64 lowercase hex characters, the format used by the
    /// sha256 fields in these checks.
    /// </summary>
    private static string Digest(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Round-trips a result through JavaScriptSerializer, so anonymous or typed results can be read
    /// as a name-to-value dictionary. Numbers and booleans come back as serializer types, which is
    /// why callers go through Convert.
    /// </summary>
    private static Dictionary<string, object> Object(object value)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        return serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(value));
    }
    /// <summary>
    /// A check passes only when the action throws IOException, UnauthorizedAccessException or
    /// OperationCanceledException. Any other exception escapes and fails the run; no exception at
    /// all throws the given message.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        bool denied = false;
        try { action(); } catch (IOException) { denied = true; } catch (UnauthorizedAccessException) { denied = true; }
          catch (OperationCanceledException) { denied = true; }
        if (!denied) throw new Exception(message);
    }
    /// <summary>
    /// Builds one upload request from a slice of data, while total_size and sha256 describe the
    /// whole buffer. For example, Chunk(id, file, {0,1,2,255}, 2, 2, true) sends base64 of {2,255}
    /// at offset 2, with total_size 4 and the digest of all four bytes.
    /// </summary>
    private static Dictionary<string, object> Chunk(string id, string path, byte[] data,
        int offset, int count, bool final)
    {
        byte[] buffer = new byte[count];
        Array.Copy(data, offset, buffer, 0, count);
        return new Dictionary<string, object>
        {
            { "transfer_id", id }, { "path", path }, { "offset", offset }, { "total_size", data.Length },
            { "sha256", Digest(data) }, { "data", Convert.ToBase64String(buffer) }, { "final", final }
        };
    }
    /// <summary>
    /// Drives HostFileTransfers with a single CommandLifetime ticket. It covers staged chunked
    /// upload and idempotent replay, and rejection of changed bytes, gaps, overwrites, wrong
    /// digests and protected Host paths. It also covers ranged and version-checked reads, abort,
    /// resume in a new instance, and refusal once the lifetime is invalidated. Each upload gets its
    /// own 32-character id of one repeated character.
    /// </summary>
    private static void Transfers(string root)
    {
        string host = Path.Combine(root, "transfer-host");
        string bridgeRoot = Path.Combine(root, "transfer-bridge");
        string files = Path.Combine(root, "transfer-files");
        Directory.CreateDirectory(host);
        Directory.CreateDirectory(bridgeRoot);
        Directory.CreateDirectory(files);
        // A small file at the Bridge executable path; HostFileTransfers only receives the path
        // here.
        string bridge = Path.Combine(bridgeRoot, "SolidWorksBridge.exe");
        File.WriteAllText(bridge, "fixture");
        byte[] data = { 0, 1, 2, 255 };
        string file = Path.Combine(files, "output.bin");
        string id = new string('a', 32);
        // The lifetime's delegate always returns true. The one ticket taken from it is used for
        // every call until Invalidate.
        using (CommandLifetime lifetime = new CommandLifetime(delegate { return true; }))
        {
            CommandLifetime.Ticket ticket = lifetime.Begin(CancellationToken.None);
            HostFileTransfers transfer = new HostFileTransfers(host, bridge, lifetime);
            Dictionary<string, object> partial = Chunk(id, file, data, 0, 2, false);
            Dictionary<string, object> first = Object(transfer.FileWrite(partial, ticket));
            // After 2 of 4 bytes the reply reports 2 received, and the destination must not exist
            // yet; the data stays staged until the final chunk.
            if (Convert.ToInt64(first["received"]) != 2 || File.Exists(file))
                throw new Exception("Partial upload was published");
            // Sending the same chunk again must leave the count at 2 rather than appending.
            Dictionary<string, object> replayed = Object(transfer.FileWrite(partial, ticket));
            if (Convert.ToInt64(replayed["received"]) != 2)
                throw new Exception("Chunk retry appended data twice");
            Dictionary<string, object> changed = new Dictionary<string, object>(partial);
            changed["data"] = Convert.ToBase64String(new byte[] { 9, 9 });
            // The same offset with different bytes must be refused, and so must a chunk at offset
            // 3 while only 2 bytes have arrived.
            Reject(delegate { transfer.FileWrite(changed, ticket); }, "Changed retry bytes were accepted");
            Reject(delegate { transfer.FileWrite(Chunk(id, file, data, 3, 1, true), ticket); }, "Upload gap was accepted");
            Dictionary<string, object> final = Chunk(id, file, data, 2, 2, true);
            // The final chunk at offset 2 must publish exactly the original four bytes, and
            // repeating it must still report complete.
            if (!Convert.ToBoolean(Object(transfer.FileWrite(final, ticket))["complete"]) ||
                Digest(File.ReadAllBytes(file)) != Digest(data)) throw new Exception("Upload did not publish verified bytes");
            if (!Convert.ToBoolean(Object(transfer.FileWrite(final, ticket))["complete"]))
                throw new Exception("Final retry was not idempotent");
            // A different transfer id aimed at the now-existing file must be refused instead of
            // replacing it.
            Reject(delegate { transfer.FileWrite(Chunk(new string('b', 32), file, data, 0, 4, true), ticket); },
                "Existing destination was overwritten");
            // Reading offset 1, count 2 must return {1,2} together with the whole file size 4.
            Dictionary<string, object> read0 = Object(transfer.FileRead(new Dictionary<string, object>
                { { "path", file }, { "offset", 1 }, { "count", 2 } }, ticket));
            if ((string)read0["data"] != Convert.ToBase64String(new byte[] { 1, 2 }) ||
                Convert.ToInt64(read0["size"]) != 4) throw new Exception("File read range was incorrect");
            // A read carrying an expected_modified value that does not match the file must be
            // refused.
            Reject(delegate { transfer.FileRead(new Dictionary<string, object>
                { { "path", file }, { "expected_modified", "stale" } }, ticket); }, "Changed download version was accepted");
            string aborted = Path.Combine(files, "aborted.bin");
            string abortId = new string('c', 32);
            transfer.FileWrite(Chunk(abortId, aborted, data, 0, 2, false), ticket);
            // Abort must remove both the destination and the staged file named from the
            // destination and the transfer id. A later write with that id must be refused.
            transfer.FileAbort(new Dictionary<string, object> { { "transfer_id", abortId } }, ticket);
            if (File.Exists(aborted) || File.Exists(aborted + ".ixvonia-" + abortId + ".part"))
                throw new Exception("Aborted upload left its staged data");
            Reject(delegate { transfer.FileWrite(Chunk(abortId, aborted, data, 0, 2, false), ticket); },
                "Aborted transfer was revived");
            string wrongHash = Path.Combine(files, "wrong-hash.bin");
            // A sha256 that differs from the data's digest must make the complete upload fail and
            // publish nothing. The leftover transfer is then aborted.
            Dictionary<string, object> badHash = Chunk(new string('d', 32), wrongHash, data, 0, 4, true);
            badHash["sha256"] = new string('0', 64);
            Reject(delegate { transfer.FileWrite(badHash, ticket); }, "Wrong hash was accepted");
            if (File.Exists(wrongHash)) throw new Exception("Wrong hash was published");
            transfer.FileAbort(new Dictionary<string, object> { { "transfer_id", new string('d', 32) } }, ticket);
            // Destinations inside the host directory must be refused.
            Reject(delegate { transfer.FileWrite(Chunk(new string('e', 32), Path.Combine(host, "protected.bin"), data, 0, 4, true), ticket); },
                "Upload changed a protected Host path");
            // One MiB whose bytes cycle through 0 to 250. Since 524288 mod 251 is 200, the second
            // 512 KiB half starts at value 200 and differs from the first, so swapped halves would
            // change the digest.
            byte[] bulk = new byte[1024 * 1024];
            for (int i = 0; i < bulk.Length; i++) bulk[i] = (byte)(i % 251);
            string bulkFile = Path.Combine(files, "bulk.bin");
            string bulkId = new string('9', 32);
            transfer.FileWrite(Chunk(bulkId, bulkFile, bulk, 0, 512 * 1024, false), ticket);
            // FileReceived reports how many bytes are staged for a given id and path.
            if (transfer.FileReceived(bulkId, bulkFile, ticket) != 512 * 1024)
                throw new Exception("Bulk upload did not preserve its restart offset");
            // A fresh HostFileTransfers on the same directories must still report 512 KiB, so the
            // resume offset has to come from disk rather than from the earlier instance.
            transfer = new HostFileTransfers(host, bridge, lifetime);
            if (transfer.FileReceived(bulkId, bulkFile, ticket) != 512 * 1024)
                throw new Exception("Bulk upload offset did not survive worker restart");
            transfer.FileWrite(Chunk(bulkId, bulkFile, bulk, 512 * 1024, 512 * 1024, true), ticket);
            Dictionary<string, object> bulkRead = Object(transfer.FileRead(new Dictionary<string, object>
                { { "path", bulkFile }, { "offset", 0 }, { "count", 1024 * 1024 } }, ticket));
            // The whole file read back must hash like the source, and FileReceived for a finished
            // upload must report the full length.
            if (Digest(Convert.FromBase64String((string)bulkRead["data"])) != Digest(bulk) ||
                transfer.FileReceived(bulkId, bulkFile, ticket) != bulk.Length)
                throw new Exception("Bulk download integrity or completed resume failed");
            // Invalidate(null) ends the lifetime, so the ticket taken earlier must no longer allow
            // writes.
            lifetime.Invalidate(null);
            Reject(delegate { transfer.FileWrite(Chunk(new string('f', 32), Path.Combine(files, "cancelled.bin"), data, 0, 4, true), ticket); },
                "Cancelled connection wrote a file");
        }
        Console.WriteLine("Binary transfer tests passed: offsets, retries, checksum, publish, overwrite, read, abort, paths, cancellation.");
    }
    /// <summary>
    /// Feeds BridgeHealthPolicy dictionaries shaped like Bridge and administrator status. The
    /// baseline has a 5-minute-old poll, a 5-second-old heartbeat, no job, a connected state and an
    /// idle administrator with a healthy CAD lane; it must be degraded and recoverable. Each later
    /// case changes one field and restores it. An active job, a reconciliation state, a running CAD
    /// command, an unresponsive CAD lane or a 5-minute-old heartbeat must each block recovery.
    /// </summary>
    private static void BridgeHealth()
    {
        DateTime now = DateTime.UtcNow;
        Dictionary<string, object> bridge = new Dictionary<string, object>
        {
            { "last_poll_utc", now.AddMinutes(-5).ToString("o") },
            { "last_heartbeat_utc", now.AddSeconds(-5).ToString("o") },
            { "current_job_id", null }, { "state", "Connected waiting for jobs" },
            { "last_error", null }, { "automation_enabled", true },
            { "local_agent", new Dictionary<string, object> { { "busy", false } } }
        };
        Dictionary<string, object> administrator = new Dictionary<string, object>
        {
            { "busy", false }, { "command_in_progress", false }, { "running", true },
            { "cad_lane_state", "healthy" }
        };
        Dictionary<string, object> degraded = BridgeHealthPolicy.Inspect(bridge, administrator, now);
        if ((string)degraded["state"] != "degraded" || !Convert.ToBoolean(degraded["can_recover"]))
            throw new Exception("A stalled idle poller was not detected");
        bridge["current_job_id"] = "active-job";
        if (Convert.ToBoolean(BridgeHealthPolicy.Inspect(bridge, administrator, now)["can_recover"]))
            throw new Exception("Active jobs may not be restarted");
        bridge["current_job_id"] = null;
        bridge["state"] = "Needs reconciliation";
        if (Convert.ToBoolean(BridgeHealthPolicy.Inspect(bridge, administrator, now)["can_recover"]))
            throw new Exception("Uncertain work may not be restarted");
        bridge["state"] = "Connected waiting for jobs";
        administrator["command_in_progress"] = true;
        if (Convert.ToBoolean(BridgeHealthPolicy.Inspect(bridge, administrator, now)["can_recover"]))
            throw new Exception("Active CAD may not be restarted");
        administrator["command_in_progress"] = false;
        administrator["cad_lane_state"] = "unresponsive";
        if (Convert.ToBoolean(BridgeHealthPolicy.Inspect(bridge, administrator, now)["can_recover"]))
            throw new Exception("Unresponsive CAD may not be restarted");
        administrator["cad_lane_state"] = "healthy";
        bridge["last_heartbeat_utc"] = now.AddMinutes(-5).ToString("o");
        if (Convert.ToBoolean(BridgeHealthPolicy.Inspect(bridge, administrator, now)["can_recover"]))
            throw new Exception("An offline Bridge was mistaken for a stalled poller");
        bridge["last_heartbeat_utc"] = now.ToString("o");
        bridge["last_poll_utc"] = now.ToString("o");
        // With both timestamps current, the state must read "healthy".
        if ((string)BridgeHealthPolicy.Inspect(bridge, administrator, now)["state"] != "healthy")
            throw new Exception("Fresh job progress was not healthy");
        // CanReconnect must allow a Disconnected Bridge with no job and an idle administrator.
        bridge["state"] = "Disconnected";
        if (!BridgeHealthPolicy.CanReconnect(bridge, administrator))
            throw new Exception("Owned idle poller could not reconnect");
        // The desktop singleton spans Windows account fast-user-switching sessions.
        if (!HostOperations.MutexName("S-1-5-21-test").StartsWith(@"Global\", StringComparison.Ordinal))
            throw new Exception("Desktop mutex must span login sessions");
        // OwnsBridge must refuse differing integer arguments even with equal paths, and equal
        // integers with different paths.
        if (HostOperations.OwnsBridge(1, 2, @"C:\owned\Bridge.exe", @"C:\owned\Bridge.exe") ||
            HostOperations.OwnsBridge(1, 1, @"C:\owned\Bridge.exe", @"C:\other\Bridge.exe"))
            throw new Exception("Bridge ownership crossed Windows seats or installations");
        // A fresh GUID in the name keeps this check from colliding with a running Host or with an
        // earlier test run.
        string mutexName = HostOperations.MutexName("test-" + Guid.NewGuid().ToString("N"));
        bool createdFirst, createdSecond;
        // The first Mutex is created and owned. Opening the same name again must report that it
        // already existed, which is what a second instance sees.
        using (Mutex first = new Mutex(true, mutexName, out createdFirst))
        using (Mutex second = new Mutex(false, mutexName, out createdSecond))
        {
            if (!createdFirst || createdSecond) throw new Exception("Global seat mutex did not exclude the duplicate instance");
            // Released because the first Mutex was created owned by this thread.
            first.ReleaseMutex();
        }
        Console.WriteLine("Bridge health tests passed: poll progress, heartbeat, job/CAD gates, uncertainty, reconnect, SID ownership.");
    }
    /// <summary>
    /// Serialises the payload to UTF-8 JSON and signs exactly those bytes with RSA and SHA-256,
    /// carrying both as base64. Any change to the payload after signing, as in the tampered case,
    /// no longer matches the signature.
    /// </summary>
    private static Dictionary<string, object> UpdateEnvelope(Dictionary<string, object> payload,
        RSACryptoServiceProvider signer)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(payload));
        return new Dictionary<string, object>
        {
            { "payload", Convert.ToBase64String(bytes) },
            { "signature", Convert.ToBase64String(signer.SignData(bytes, "SHA256")) }
        };
    }
    /// <summary>
    /// ScheduleAction must turn the config into a hidden launch of the installed launcher with
    /// three separately quoted arguments. It must refuse a config whose launcher hash is wrong or
    /// missing, whose root does not contain the launcher, whose launcher is a different file, or
    /// whose launcher has changed on disk.
    /// </summary>
    private static void UnifiedUpdateSchedule(string temporary)
    {
        // A root with spaces makes the quoting checks meaningful.
        string root = Path.Combine(temporary, "release with spaces");
        string launcher = Path.Combine(root, "IXVONIA-Builder-Background.exe");
        Directory.CreateDirectory(root);
        byte[] bytes = Encoding.UTF8.GetBytes("verified background fixture");
        File.WriteAllBytes(launcher, bytes);
        Dictionary<string, object> config = new Dictionary<string, object>
        {
            { "root", root }, { "launcher", launcher }, { "launcher_sha256", Digest(bytes) }
        };
        string script = Path.Combine(root, "unified-updater.ps1");
        string request = Path.Combine(temporary, "update request.json");
        const string task = "IXVONIA Desktop Update 0123456789abcdef-0123456789abcdef0123456789abcdef";
        ProcessStartInfo info = UnifiedUpdate.ScheduleAction(config, script, request, task, temporary);
        if (info.FileName != launcher || !info.Arguments.StartsWith("--update ", StringComparison.Ordinal) ||
            info.Arguments.Contains("-File") || info.WorkingDirectory != temporary)
            throw new Exception("Attached updates bypassed the GUI background launcher");
        // Script, request and task are each quoted on their own after "--update".
        if (info.Arguments != "--update \"" + script + "\" \"" + request + "\" \"" + task + "\"")
            throw new Exception("Attached update arguments lost their independent path quoting");
        if (info.UseShellExecute || !info.CreateNoWindow || info.WindowStyle != ProcessWindowStyle.Hidden)
            throw new Exception("Attached update launcher is not hidden");
        Dictionary<string, object> changed = new Dictionary<string, object>(config);
        changed["launcher_sha256"] = new string('0', 64);
        Reject(delegate { UnifiedUpdate.ScheduleAction(changed, script, request, task, temporary); },
            "An unverified attached update launcher was scheduled");
        changed = new Dictionary<string, object>(config);
        changed["root"] = Path.Combine(temporary, "different release");
        Reject(delegate { UnifiedUpdate.ScheduleAction(changed, script, request, task, temporary); },
            "An attached update launcher escaped its installed release");
        changed = new Dictionary<string, object>(config);
        changed.Remove("launcher_sha256");
        Reject(delegate { UnifiedUpdate.ScheduleAction(changed, script, request, task, temporary); },
            "An attached update launcher with no integrity binding was scheduled");
        // other.exe has the same bytes as the launcher, so its hash matches. Refusing it shows
        // that the exact launcher file is checked, not only its content.
        string substitute = Path.Combine(root, "other.exe");
        File.WriteAllBytes(substitute, bytes);
        changed = new Dictionary<string, object>(config);
        changed["launcher"] = substitute;
        Reject(delegate { UnifiedUpdate.ScheduleAction(changed, script, request, task, temporary); },
            "A different attached update executable was scheduled");
        // Overwriting the launcher after the config was built must be caught. So the hash is
        // compared against the file as it is when the action is scheduled.
        File.WriteAllText(launcher, "tampered");
        Reject(delegate { UnifiedUpdate.ScheduleAction(config, script, request, task, temporary); },
            "A changed attached update launcher was scheduled");
        Console.WriteLine("Attached update schedule passed: GUI entry point, hidden launch, quoted arguments, exact executable, release root and integrity binding.");
    }
    /// <summary>
    /// Validate takes the envelope, the public key XML, the installed version, an origin, the
    /// current time and the installed profile. Starting from a payload that passes, each refused
    /// value is swapped in alone and must be rejected, and a changed payload must fail the
    /// signature. A package is accepted only when its profile equals the installed one; unknown
    /// installed profiles are refused.
    /// </summary>
    private static void UnifiedUpdates()
    {
        using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(2048))
        {
            // Keeps this throwaway key out of the machine's key store.
            signer.PersistKeyInCsp = false;
            // false exports only the public key, which is all Validate receives.
            string key = signer.ToXmlString(false);
            DateTime now = DateTime.UtcNow;
            // expires_at is given in Unix seconds one hour ahead of now. The refused value 1 is
            // one second after the epoch and so long expired.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "purpose", "ixvonia-unified-desktop-update" }, { "version", "2.0.0" },
                { "profile", "attached" },
                { "url", "https://build.ixvonia.tools/desktop/test.exe" },
                { "sha256", new string('a', 64) },
                { "publisher_sha256", new string('b', 64) },
                { "size", 100 },
                { "expires_at", (now.AddHours(1) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds }
            };
            Dictionary<string, object> metadata = UnifiedUpdate.Validate(UpdateEnvelope(payload, signer),
                key, "1.0.0", "https://build.ixvonia.tools", now, "attached");
            if ((string)metadata["version"] != "2.0.0") throw new Exception("Valid attached update metadata was rejected");
            // The refused values are a URL on another origin, the other profile, another purpose,
            // a version equal to the installed 1.0.0 rather than newer, and a past expiry.
            KeyValuePair<string, object>[] unsafeValues =
            {
                new KeyValuePair<string, object>("url", "https://elsewhere.example/test.exe"),
                new KeyValuePair<string, object>("profile", "modern"),
                new KeyValuePair<string, object>("purpose", "different"),
                new KeyValuePair<string, object>("version", "1.0.0"),
                new KeyValuePair<string, object>("expires_at", 1)
            };
            foreach (KeyValuePair<string, object> item in unsafeValues)
            {
                Dictionary<string, object> changed = new Dictionary<string, object>(payload);
                changed[item.Key] = item.Value;
                Reject(delegate { UnifiedUpdate.Validate(UpdateEnvelope(changed, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "attached"); },
                    "Unsafe attached update metadata was accepted");
            }
            Dictionary<string, object> tampered = UpdateEnvelope(payload, signer);
            // The signature still belongs to the original payload, so the replaced three bytes
            // must fail verification.
            tampered["payload"] = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Reject(delegate { UnifiedUpdate.Validate(tampered, key, "1.0.0", "https://build.ixvonia.tools", now, "attached"); },
                "Tampered update signature was accepted");
            Dictionary<string, object> modern = new Dictionary<string, object>(payload);
            modern["profile"] = "modern";
            if ((string)UnifiedUpdate.Validate(UpdateEnvelope(modern, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "modern")["profile"] != "modern")
                throw new Exception("Modern package without a native worker could not update");
            Reject(delegate { UnifiedUpdate.Validate(UpdateEnvelope(payload, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "modern"); },
                "Modern package accepted an attached replacement");
            Reject(delegate { UnifiedUpdate.Validate(UpdateEnvelope(modern, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "attached"); },
                "Legacy attached caller accepted a modern replacement");
            Reject(delegate { UnifiedUpdate.Validate(UpdateEnvelope(modern, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "unknown"); },
                "Unknown installed profile was accepted");
            // The same cases for the modern profile, minus the profile swap already covered above.
            KeyValuePair<string, object>[] unsafeModern =
            {
                new KeyValuePair<string, object>("url", "https://elsewhere.example/test.exe"),
                new KeyValuePair<string, object>("purpose", "different"),
                new KeyValuePair<string, object>("version", "1.0.0"),
                new KeyValuePair<string, object>("expires_at", 1)
            };
            foreach (KeyValuePair<string, object> item in unsafeModern)
            {
                Dictionary<string, object> changed = new Dictionary<string, object>(modern);
                changed[item.Key] = item.Value;
                Reject(delegate { UnifiedUpdate.Validate(UpdateEnvelope(changed, signer), key, "1.0.0", "https://build.ixvonia.tools", now, "modern"); },
                    "Unsafe modern update metadata was accepted");
            }
        }
        Console.WriteLine("Host update metadata tests passed: signature, origin, purpose, exact package profile, version, expiry.");
    }
    /// <summary>
    /// Supervises a real Node process. The given node.exe is copied into a temporary root next to a
    /// fixture script. On a JSON "start" line from stdin, the script spawns an idle child, writes
    /// its pid to child.pid in the data directory, and prints builder_health ready lines. On "stop"
    /// it exits unless an ignore-stop file exists. Round 0 tests a graceful stop and round 1 a stop
    /// the script ignores; both must leave the child gone.
    /// </summary>
    public static int RunBuilderWorker(string node)
    {
        string root = Path.Combine(Path.GetTempPath(), "IxvoniaWorkerTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string runtime = Path.Combine(root, "node.exe");
        string script = Path.Combine(root, "fixture.js");
        string data = Path.Combine(root, "data");
        Directory.CreateDirectory(data);
        File.Copy(Path.GetFullPath(node), runtime);
        // The script reads its data directory from the argument following --data on its command
        // line.
        File.WriteAllText(script, "const fs=require('fs'),p=require('path'),cp=require('child_process'),rl=require('readline');const data=process.argv[process.argv.indexOf('--data')+1];let timer;rl.createInterface({input:process.stdin}).on('line',line=>{const m=JSON.parse(line);if(m.op==='start'){const c=cp.spawn(process.execPath,['-e','setInterval(()=>{},1000)'],{stdio:'ignore'});fs.writeFileSync(p.join(data,'child.pid'),String(c.pid));const health=()=>console.log(JSON.stringify({type:'builder_health',ready:true}));health();timer=setInterval(health,1000);}if(m.op==='stop'&&!fs.existsSync(p.join(data,'ignore-stop')))process.exit(0);});");
        // Both hashes are taken from the exact files on disk, so a verification inside
        // BuilderWorker can match them.
        Dictionary<string, object> component = new Dictionary<string, object>
        {
            { "runtime", runtime }, { "path", script }, { "root", root }, { "data", data },
            { "runtime_sha256", Digest(File.ReadAllBytes(runtime)) },
            { "sha256", Digest(File.ReadAllBytes(script)) }
        };
        // The finally block removes the whole fixture tree even when a check throws; the exception
        // still leaves this method.
        try
        {
            using (BuilderWorker worker = new BuilderWorker(component))
            {
                for (int round = 0; round < 2; round++)
                {
                    // In the second round the script ignores stop, so Stop has to end it and its
                    // child some other way.
                    if (round == 1) File.WriteAllText(Path.Combine(data, "ignore-stop"), "fixture");
                    worker.Ensure();
                    // Ready is polled every 50 ms for up to 15 seconds, because the health line
                    // arrives asynchronously.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                    while (!worker.Ready && DateTime.UtcNow < deadline) Thread.Sleep(50);
                    if (!worker.Ready) throw new Exception("Supervised Node did not acknowledge its start gate");
                    int pid = int.Parse(File.ReadAllText(Path.Combine(data, "child.pid")));
                    using (Process owned = Process.GetProcessById(pid))
                    {
                        // A pid whose main module is not the copied runtime fails the test instead
                        // of being waited on.
                        if (!string.Equals(owned.MainModule.FileName, runtime, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Fixture child identity changed");
                        worker.Stop();
                        // The child only idles, so it exits within five seconds only if Stop also
                        // ends the worker's descendants.
                        if (!owned.WaitForExit(5000)) throw new Exception("Owned descendant survived supervisor Stop");
                    }
                    if (worker.Ready) throw new Exception("Stopped worker still reports ready");
                }
            }
            Dictionary<string, object> mismatched = new Dictionary<string, object>(component);
            // A sha256 that does not describe the script must leave Ready false and Status()
            // reporting running as false after Ensure.
            mismatched["sha256"] = new string('0', 64);
            using (BuilderWorker worker = new BuilderWorker(mismatched))
            {
                worker.Ensure();
                if (worker.Ready || Convert.ToBoolean(Object(worker.Status())["running"]))
                    throw new Exception("Unverified worker was launched");
            }
            Console.WriteLine("Builder worker tests passed: start gate, health, graceful stop, forced stop, descendant cleanup, signature-content hash gate.");
            return 0;
        }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// Evaluate calls the callback once per entry of Stages and writes a JSON report. When all
    /// stages pass it must return 0 with status ready. For each stage made to fail, it must return
    /// 1 with that stage as error_code and status failed, and keep the exception text out of the
    /// report. A Win32Exception must keep its numeric codes.
    /// </summary>
    private static void InstallerReadiness()
    {
        List<string> seen = new List<string>();
        StringWriter output = new StringWriter();
        if (HostInstallerCheck.Evaluate(delegate(string stage) { seen.Add(stage); }, output) != 0
            || seen.Count != HostInstallerCheck.Stages.Length || !output.ToString().Contains("\"status\":\"ready\""))
            throw new Exception("Required installer checks did not all execute");
        foreach (string failing in HostInstallerCheck.Stages)
        {
            seen.Clear();
            output = new StringWriter();
            int status = HostInstallerCheck.Evaluate(delegate(string stage)
            {
                seen.Add(stage);
                if (stage == failing) throw new System.IO.IOException("PRIVATE PROFILE PATH OR TOKEN");
            }, output);
            Dictionary<string, object> report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.ToString());
            // The last stage reached must be the failing one, and the word PRIVATE from the
            // exception message must not appear anywhere in the output.
            if (status != 1 || (string)report["error_code"] != failing || (string)report["status"] != "failed"
                || seen[seen.Count - 1] != failing || output.ToString().Contains("PRIVATE"))
                throw new Exception("Installer capability failure was skipped or disclosed private exception text");
        }
        output = new StringWriter();
        // The report must carry 5 as win32_code and the HRESULT text 0x80004005.
        HostInstallerCheck.Evaluate(delegate(string stage) { throw new Win32Exception(5, "PRIVATE"); }, output);
        if (!output.ToString().Contains("\"win32_code\":5") || !output.ToString().Contains("0x80004005"))
            throw new Exception("Installer native failure lost its numeric diagnostics");
        Console.WriteLine("Installer readiness policy passed: every capability, fail-closed stage classification, HRESULT/Win32 and no private output.");
    }
    /// <summary>
    /// Entry point for the whole self-test. step is set only for the deep-path stages, so any
    /// earlier failure is printed as "setup" followed by the full exception, whose message names
    /// the check.
    /// </summary>
    public static int Run()
    {
        // A GUID makes the directory unique for each run. The finally block deletes it through the
        // \\?\ prefix, so the recursive delete can reach the deep fixture beyond the normal path
        // length limit.
        string temporary = Path.Combine(Path.GetTempPath(), "VelvonoHostTest-" + Guid.NewGuid());
        string step = "setup";
        Directory.CreateDirectory(temporary);
        try
        {
            InstallerReadiness();
            TrayStatus();
            InitialWindowVisibility();
            BridgeRetryThrottle();
            BuilderAccountLinkTests.Run();
            StatusWindowOwnership();
            IndependentConnectionWorkers();
            ProcessTelemetryCadence();
            ConnectionPresentation();
            Transfers(temporary);
            BridgeHealth();
            UnifiedUpdates();
            UnifiedUpdateSchedule(temporary);
            QuietFailure(temporary);
            // The remaining checks run inline: component hash verification, JSON list parsing,
            // close handling, path and version validation, protected process names, signatures,
            // input and power policy, update restart, damage union and the duplicate scan.
            string component = Path.Combine(temporary, "builder-entry.js");
            File.WriteAllText(component, "test component");
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(component))).Replace("-", "").ToLowerInvariant();
            // VerifyFile must return the full path when the hash matches. It must throw
            // IOException for a wrong hash, or when the file is outside the given directory.
            if (BuilderWorker.VerifyFile(temporary, component, hash) != Path.GetFullPath(component))
                throw new Exception("Verified component path changed");
            bool tamperedRejected = false;
            try { BuilderWorker.VerifyFile(temporary, component, new string('0', 64)); }
            catch (IOException) { tamperedRejected = true; }
            if (!tamperedRejected) throw new Exception("Tampered Builder component was accepted");
            bool escapeRejected = false;
            try { BuilderWorker.VerifyFile(Path.Combine(temporary, "different"), component, hash); }
            catch (IOException) { escapeRejected = true; }
            if (!escapeRejected) throw new Exception("Builder component escaped its signed version directory");
            // DeserializeObject yields a JSON array as object[], which implements IList; the check
            // confirms a one-element list is read back.
            var paths = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"paths\":[\"a\"]}");
            System.Collections.IList values = paths["paths"] as System.Collections.IList;
            if (values == null || values.Count != 1) throw new Exception("Hash path list was not parsed");
            // A close during Windows shutdown must not be turned into hiding the window, while a
            // user close must be.
            if (HostOperations.HideOnClose(CloseReason.WindowsShutDown)
                || !HostOperations.HideOnClose(CloseReason.UserClosing))
                throw new Exception("Host must not cancel Windows shutdown");
            bool pathBlocked = false;
            // Resolve must refuse a relative path that climbs out of the root; any exception
            // counts as refusal.
            try { HostOperations.Resolve(temporary, "../escape.txt"); } catch { pathBlocked = true; }
            if (!pathBlocked) throw new Exception("Path traversal accepted");
            pathBlocked = false;
            // The same refusal applies to a version string containing "..".
            try { HostOperations.ValidateVersion("../bad"); } catch { pathBlocked = true; }
            if (!pathBlocked) throw new Exception("Version traversal accepted");
            // The Bridge, the background launcher, the Host itself and a core Windows process must
            // be protected; an ordinary program must not be.
            if (!HostOperations.ProtectedProcess("SolidWorksBridge", temporary))
                throw new Exception("Bridge kill allowed");
            if (!HostOperations.ProtectedProcess("IXVONIA-Builder-Background", temporary))
                throw new Exception("Background watchdog kill allowed");
            if (!HostOperations.ProtectedProcess("RenlaVan", temporary))
                throw new Exception("Host kill allowed");
            if (!HostOperations.ProtectedProcess("lsass", temporary))
                throw new Exception("Critical process kill allowed");
            if (HostOperations.ProtectedProcess("notepad", temporary)) throw new Exception("Ordinary process incorrectly protected");
            // A fresh key pair signs a sample. Verify must accept it, then refuse it once one bit
            // of the data is flipped.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] bytes = Encoding.UTF8.GetBytes("fixture");
                byte[] signature = rsa.SignData(bytes, "SHA256");
                if (!HostOperations.Verify(bytes, signature, rsa.ToXmlString(false)))
                    throw new Exception("Valid signature refused");
                bytes[0] ^= 1;
                if (HostOperations.Verify(bytes, signature, rsa.ToXmlString(false)))
                    throw new Exception("Tampered signature accepted");
            }
            if (HostOperations.IsPhysical(1) || !HostOperations.IsPhysical(0))
                throw new Exception("Injected quit gesture accepted");
            // Remote input must be refused when the third argument exceeds the fourth even by one
            // (101 against 100), and allowed when they are equal.
            if (HostOperations.RemoteInputAllowed(false, false, 101, 100) ||
                !HostOperations.RemoteInputAllowed(false, false, 100, 100))
                throw new Exception("Remote input remained enabled during sleep");
            List<uint> powerCalls = new List<uint>();
            // The fake power call records each flag value and returns 1. Three Refresh calls plus
            // disposal make four operations, yet only three calls are expected: 0x80000001,
            // 0x80000003, then 0x80000000. So one of those operations must make no native call.
            using (KeepAwakeLease lease = new KeepAwakeLease(delegate(uint flags)
                   { powerCalls.Add(flags); return 1; }))
            {
                if (!lease.Refresh(false) || !lease.Refresh(false) || !lease.Refresh(true))
                    throw new Exception("Keep-awake lease was not acquired");
            }
            if (powerCalls.Count != 3 || powerCalls[0] != 0x80000001 ||
                powerCalls[1] != 0x80000003 || powerCalls[2] != 0x80000000)
                throw new Exception("Keep-awake lease did not hold system/display state or release cleanly");
            // Expected: true for (true, false) with either Ready or Disabled. False when the first
            // argument is false, when the second is true, or when the state is Running.
            if (!UpdateRestartPlan.ShouldStart(true, false, "Ready") || !UpdateRestartPlan.ShouldStart(true, false, "Disabled") ||
                UpdateRestartPlan.ShouldStart(false, false, "Ready") || UpdateRestartPlan.ShouldStart(true, true, "Ready") ||
                UpdateRestartPlan.ShouldStart(true, false, "Running"))
                throw new Exception("Update restart plan ignored process, local stop or task state");
            // Only substrings are checked: a 60-second bound, the local-stop.txt check, a task
            // name built from the current user's SID, and a test on the task's state.
            string restartScript = UpdateRestartPlan.Script();
            if (!restartScript.Contains("AddSeconds(60)") || !restartScript.Contains("local-stop.txt") ||
                !restartScript.Contains("'VELVIMEXDesktopHost-'+[Security.Principal.WindowsIdentity]::GetCurrent().User.Value") ||
                !restartScript.Contains("$task.State -ne 4"))
                throw new Exception("Update restart helper is not bounded to the exact recoverable task");
            // AccumulateDamage must return the earlier region unchanged when the new one is empty,
            // and otherwise a rectangle that covers both. Here (40,50,10,10) combined with
            // (100,80,5,5) must contain each of them.
            Rectangle first = new Rectangle(40, 50, 10, 10);
            Rectangle second = HostOperations.AccumulateDamage(first, Rectangle.Empty);
            if (second != first) throw new Exception("Returned pixels lost from cumulative delta");
            Rectangle total = HostOperations.AccumulateDamage(second, new Rectangle(100, 80, 5, 5));
            if (!total.Contains(first) || !total.Contains(new Rectangle(100, 80, 5, 5)))
                throw new Exception("Dropped delta cannot be reconstructed");
            // first.txt and second.txt match each other, different.txt matches nothing, and
            // audit/ignore.txt has the same content as the first pair. The expected counts hold
            // only if the audit folder passed to Run is left out of the scan.
            string root = Path.Combine(temporary, "files");
            string audit = Path.Combine(root, "audit");
            Directory.CreateDirectory(audit);
            File.WriteAllText(Path.Combine(root, "first.txt"), "same content");
            File.WriteAllText(Path.Combine(root, "second.txt"), "same content");
            File.WriteAllText(Path.Combine(root, "different.txt"), "diff content");
            File.WriteAllText(Path.Combine(audit, "ignore.txt"), "same content");
            string deep = root;
            // Five 50-character segments add 255 characters to the path. Together with the
            // temporary root this goes past the classic 260-character limit, so these calls go
            // through DuplicateScanner.IOPath.
            for (int i = 0; i < 5; i++) deep = Path.Combine(deep, new string((char)('a' + i), 50));
            step = "create deep fixture";
            Directory.CreateDirectory(DuplicateScanner.IOPath(deep));
            step = "write deep fixture";
            File.WriteAllText(DuplicateScanner.IOPath(Path.Combine(deep, "long-first.txt")), "deep duplicate");
            File.WriteAllText(DuplicateScanner.IOPath(Path.Combine(deep, "long-second.txt")), "deep duplicate");
            step = "scan fixtures";
            // Expected: two groups (the top-level pair and the deep pair), two extra files (one
            // per group) and no errors. Scanning the audit copy would raise the extras to three.
            DuplicateScanResult result = DuplicateScanner.Run(root, audit, null);
            if (result.DuplicateGroups != 2 || result.ExtraFiles != 2 || result.Errors != 0)
                throw new Exception("Exact duplicate scan returned incorrect counts");
            if (!File.Exists(Path.Combine(root, "first.txt")) || !File.Exists(Path.Combine(root, "second.txt")))
                throw new Exception("Duplicate scan changed source files");
            // Four files are matched across the two groups, and the report must have exactly five
            // lines.
            if (File.ReadAllLines(DuplicateScanner.IOPath(result.ReportPath)).Length != 5)
                throw new Exception("Duplicate report omitted a matched file");
            Console.WriteLine("Host self-tests passed: paths, version, protected processes, signed updates, physical gesture, duplicate scan.");
            return 0;
        }
        catch (Exception error)
        {
            // The step prefix shows whether the failure came from the deep-path fixture stages or
            // from an earlier check.
            Console.Error.WriteLine(step + ": " + error);
            return 1;
        }
        finally { Directory.Delete(@"\\?\" + temporary, true); }
    }
}
