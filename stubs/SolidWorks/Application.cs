// Stand-in for the SOLIDWORKS application as the bridge reaches it through its COM API. The CAD process is
// the stand-in SLDWORKS executable (SLDWORKS.c): it owns the frame and view windows in the stubs/win32
// window table. StandInApplication.Attach(pid) is the application object of that process, as
// Marshal.GetActiveObject would hand it out on Windows; every call fails with "RPC server unavailable"
// once that process is gone. Documents are files of this stand-in's own text format (Document.cs);
// each entity is one object, so COM identity (Marshal.GetIUnknownForObject) is stable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn {
  public sealed class StandInApplication : ISldWorks, DSldWorksEvents_Event {
    delegate bool EnumProc(IntPtr window, IntPtr param);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr param);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr param);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("libc")] static extern int readlink(string path, byte[] buffer, int size);

    readonly List<Document> documents = new List<Document>();
    readonly Dictionary<int, bool> toggles = new Dictionary<int, bool>();
    readonly FrameWindow frame;
    internal readonly IntPtr View;
    Document active;
    string workingDirectory;

    public int ProcessId { get; }
    bool destroyed;

    public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
    public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
    public event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
    public event DSldWorksEvents_DestroyNotifyEventHandler DestroyNotify;

    void Activate(Document doc) {
      if (doc == active) return;
      active = doc;
      ActiveDocChangeNotify?.Invoke();
    }

    StandInApplication(int processId, IntPtr frameWindow, IntPtr view) {
      ProcessId = processId; frame = new FrameWindow { Handle = frameWindow }; View = view;
      var buffer = new byte[4096];
      int length = readlink("/proc/" + processId + "/cwd", buffer, buffer.Length);
      workingDirectory = length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "";
    }

    /// <summary>The application of the stand-in CAD process processId: the process's top-level window is
    /// the frame, its child the view. Fails like GetActiveObject when that process has no application.</summary>
    public static StandInApplication Attach(int processId) {
      IntPtr frameWindow = IntPtr.Zero, view = IntPtr.Zero;
      EnumWindows((window, param) => {
        uint owner; GetWindowThreadProcessId(window, out owner);
        if (owner != processId) return true;
        frameWindow = window; return false;
      }, IntPtr.Zero);
      if (frameWindow != IntPtr.Zero) EnumChildWindows(frameWindow, (window, param) => { view = window; return false; }, IntPtr.Zero);
      if (frameWindow == IntPtr.Zero || view == IntPtr.Zero)
        throw new COMException("No SolidWorks application runs in process " + processId + ".", unchecked((int)0x800401E3));
      return new StandInApplication(processId, frameWindow, view);
    }

    internal void Live() {
      uint owner; GetWindowThreadProcessId(frame.Handle, out owner);
      if (owner == ProcessId) return;
      // The first call that finds the process gone reports its end once, as SolidWorks does on exit.
      if (!destroyed) { destroyed = true; DestroyNotify?.Invoke(); }
      throw new COMException("The RPC server is unavailable: the SolidWorks process has exited.", unchecked((int)0x800706BA));
    }

    Document Titled(string title) {
      return documents.FirstOrDefault(doc => string.Equals(doc.GetTitle(), title, StringComparison.OrdinalIgnoreCase));
    }

    public object ActiveDoc { get { Live(); return active; } }
    public bool Visible { set { Live(); ShowWindow(frame.Handle, value ? 8 /*SW_SHOWNA*/ : 0 /*SW_HIDE*/); } }
    public object GetDocuments() { Live(); return documents.ToArray<object>(); }
    public string GetCurrentWorkingDirectory() { Live(); return workingDirectory; }
    public bool SetCurrentWorkingDirectory(string directory) {
      Live();
      if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return false;
      workingDirectory = directory; return true;
    }

    /// <summary>Errors: 1 unreadable document, 2 file not found, 3 another open document has that file
    /// name, 4 the file is not of the requested type. An unknown configuration is warning 1.</summary>
    public IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings) {
      Live(); errors = 0; warnings = 0;
      string path = Path.GetFullPath(fileName);
      Document doc = documents.FirstOrDefault(open => open.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase));
      if (doc == null) {
        if (!File.Exists(path)) { errors = 2; return null; }
        if (Titled(Path.GetFileName(path)) != null) { errors = 3; return null; }
        try { doc = Document.Open(this, path); } catch (Exception error) when (error is FormatException || error is IOException) { errors = 1; return null; }
        if (((IModelDoc2)doc).GetType() != type) { errors = 4; return null; }
        documents.Add(doc);
        FileOpenNotify2?.Invoke(path);
      }
      if (!string.IsNullOrEmpty(configuration) && !doc.ShowConfiguration2(configuration)) warnings = 1;
      Activate(doc);
      return doc;
    }

    public object ActivateDoc3(string title, bool userDecision, int option, ref int errors) {
      Live();
      Document doc = Titled(title);
      errors = doc == null ? 1 : 0;
      if (doc != null) Activate(doc);
      return doc;
    }

    /// <summary>Closes without saving: unsaved changes of the document are dropped.</summary>
    public void CloseDoc(string title) {
      Live();
      Document doc = Titled(title);
      if (doc == null) return;
      documents.Remove(doc);
      FileCloseNotify?.Invoke(doc.FullPath, 0);
      if (active == doc) Activate(documents.LastOrDefault());
    }

    public object Frame() { Live(); return frame; }
    public bool GetUserPreferenceToggle(int preference) { bool value; return toggles.TryGetValue(preference, out value) && value; }
    public void SetUserPreferenceToggle(int preference, bool value) { Live(); toggles[preference] = value; }

    /// <summary>A view is not rendered here: the picture is a blank (white) 24-bit bitmap of the asked size.</summary>
    internal static bool WriteBitmap(string file, int width, int height) {
      string directory = Path.GetDirectoryName(Path.GetFullPath(file));
      if (width < 1 || height < 1 || !Directory.Exists(directory)) return false;
      int stride = (width * 3 + 3) & ~3, size = stride * height;
      using (var writer = new BinaryWriter(File.Create(file))) {
        writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + size); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
        writer.Write(0); writer.Write(size); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
        byte[] row = Enumerable.Repeat((byte)255, stride).ToArray();
        for (int y = 0; y < height; y++) writer.Write(row);
      }
      return true;
    }
  }

  sealed class FrameWindow : IFrame {
    internal IntPtr Handle;
    public long GetHWndx64() { return Handle.ToInt64(); }
  }
}
