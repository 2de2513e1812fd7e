using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SybeTo {
/// <summary>
/// The bridge's SolidWorks session, made by CadApartment's factory on its STA lane: every member
/// runs on that thread. It attaches to the one SolidWorks process of this user session (the one
/// CadApartment.CurrentSolidWorksProcess finds), follows the application's events, and runs the
/// named CAD commands.
/// </summary>
public sealed class CadSession : ICadSession {
    public const string FeatureReplayCommand = "feature_replay";
    public const string FeatureVideoCommand = "feature_video";
    public const string SketchInventoryCommand = "sketch_entities";
    public const string SketchDeleteCommand = "delete_sketch_entities";
    private static readonly string[] Events = { "ActiveDocChangeNotify", "FileOpenNotify2", "FileCloseNotify", "DestroyNotify" };

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    private readonly Settings settings;
    private readonly Func<Archive> frames;
    private ISldWorks application;
    private EventHooks hooks;
    private int processId;
    private string lastEvent;
    private string lastError;
    private bool working;
    private bool controlEnabled = true;

    /// <summary>
    /// frames gives the folder of each feature replay chunk's frames; settings.AccessRoots bound
    /// every document and replay path a command names.
    /// </summary>
    public CadSession(Settings settings, Func<Archive> frames) {
        if (settings == null || frames == null) throw new ArgumentNullException();
        this.settings = settings; this.frames = frames;
        Tick();
    }

    public bool Connected { get { return application != null; } }
    public int ProcessId { get { return application != null ? processId : 0; } }
    /// <summary>While false, commands are refused; sampling goes on.</summary>
    public bool ControlEnabled { get { return controlEnabled; } set { controlEnabled = value; } }
    public bool IsWorking { get { return working; } }
    public string LastError { get { return lastError; } }

    public bool Foreground {
        get {
            var frame = Frame();
            var foreground = GetForegroundWindow();
            // GA_ROOT: a dialog or view of SolidWorks in front counts as SolidWorks in front.
            return frame != IntPtr.Zero && foreground != IntPtr.Zero && (foreground == frame || GetAncestor(foreground, 2) == frame);
        }
    }

    /// <summary>
    /// Drops an application whose process has ended and attaches to the session's SolidWorks
    /// process when there is exactly one.
    /// </summary>
    public void Tick() {
        if (application != null && !CadApartment.SolidWorksProcessAlive(processId)) Detach("SolidWorks exited.");
        if (application != null) {
            // A live process whose application no longer answers is dropped too.
            try { var _ = application.ActiveDoc; } catch (Exception error) { Detach(error.Message); }
        }
        if (application != null) return;
        var pid = CadApartment.CurrentSolidWorksProcess();
        if (pid == 0) return;
        try {
            var attached = SolidWorks.StandIn.StandInApplication.Attach(pid);
            hooks = new EventHooks();
            foreach (var name in Events) {
                var eventName = name;
                hooks.Add(attached, typeof(DSldWorksEvents_Event), eventName, values => {
                    lastEvent = eventName + (values.Length > 0 && values[0] is string ? " " + values[0] : "");
                    return 0;
                });
            }
            application = attached; processId = pid; lastError = null;
        } catch (Exception error) {
            if (hooks != null) { hooks.Dispose(); hooks = null; }
            lastError = "SolidWorks process " + pid + " could not be attached: " + error.Message;
        }
    }

    public object MonitorSnapshot() {
        IModelDoc2 active = null;
        try { if (application != null) active = application.ActiveDoc as IModelDoc2; } catch { }
        return new {
            connected = Connected,
            foreground = Connected && Foreground,
            working,
            control_enabled = controlEnabled,
            active_document = active == null ? null : active.GetPathName(),
            last_event = lastEvent,
            last_error = lastError
        };
    }

    public object Execute(string command, Dictionary<string, object> args, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        if (!controlEnabled) throw new InvalidOperationException("SolidWorks control is turned off in the bridge.");
        Tick();
        if (application == null) throw new InvalidOperationException(lastError ?? "SolidWorks is not running in this session.");
        working = true;
        try {
            object result;
            switch (command) {
                case FeatureReplayCommand: result = FeatureReplay.Execute(application, settings, frames(), args, cancel); break;
                case FeatureVideoCommand: result = FeatureReplay.VideoExecute(application, settings, args, cancel); break;
                case SketchInventoryCommand: result = SketchEditing.Inventory(Document(args), args); break;
                case SketchDeleteCommand:
                    var document = Document(args);
                    result = SketchEditing.Delete(application, document, args, () => Checkpoint(document), cancel);
                    break;
                default: throw new ArgumentException("Unknown SolidWorks command: " + command);
            }
            lastError = null;
            return result;
        } catch (Exception error) {
            lastError = error.Message;
            throw;
        } finally {
            working = false;
        }
    }

    /// <summary>
    /// The saved document args.document names: the open one, else opened silently.
    /// </summary>
    private IModelDoc2 Document(Dictionary<string, object> args) {
        var path = Paths.Validate(Json.Str(args, "document", ""), settings.AccessRoots, true);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".sldprt" && extension != ".sldasm") throw new ArgumentException("document must be a SolidWorks part or assembly.");
        var open = ((object[])application.GetDocuments()).OfType<IModelDoc2>()
            .FirstOrDefault(doc => string.Equals(doc.GetPathName(), path, StringComparison.OrdinalIgnoreCase));
        if (open != null) return open;
        int errors = 0, warnings = 0;
        var opened = application.OpenDoc6(path, extension == ".sldprt" ? (int)swDocumentTypes_e.swDocPART : (int)swDocumentTypes_e.swDocASSEMBLY,
            (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
        if (opened == null) throw new IOException("SolidWorks could not open " + path + ". Error " + errors + ".");
        return opened;
    }

    /// <summary>
    /// The recovery checkpoint of a sketch edit: a copy of the saved document (it is clean when
    /// this runs) under the bridge's data folder, with its digest.
    /// </summary>
    private static object Checkpoint(IModelDoc2 document) {
        var source = document.GetPathName();
        var folder = Path.Combine(Paths.Data, "sketch-checkpoints");
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff") + "-" + Path.GetFileName(source));
        File.Copy(source, copy);
        return new { document = source, copy, sha256 = FilePolicy.Digest(copy) };
    }

    private IntPtr Frame() {
        try { var frame = application == null ? null : application.Frame() as IFrame; return frame == null ? IntPtr.Zero : new IntPtr(frame.GetHWndx64()); }
        catch { return IntPtr.Zero; }
    }

    private void Detach(string reason) {
        if (hooks != null) { hooks.Dispose(); hooks = null; }
        application = null; processId = 0;
        lastError = reason;
    }

    public void Dispose() { Detach(null); }
}
}
