/*
 * Rebuilds a saved SolidWorks part or assembly step by step on a Pack and Go copy in a new replay
 * directory, leaving the source documents as they were on disk. Execute returns chunks of still
 * frames, one per geometric feature or leaf component. VideoExecute plans, records, finishes or
 * cancels a continuous screen recording of sketches, features, components and mates, using the
 * same state model. Every call either starts a replay (copy the source, list its items, write a
 * manifest and a locator) or continues one (reload the manifest and check it against the source
 * inventory). It then handles items from Offset, saves NextOffset, and in finally restores the
 * previous document, directories and window, and deletes the state on failure or completion. Calls
 * must follow the returned next_offset in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SybeTo {
  public static class FeatureReplay {
    /// <summary>
    /// Written into both the manifest and the locator; Continue rejects either file when its Schema
    /// differs, so changing this value makes every in-progress replay unusable.
    /// </summary>
    const int Schema = 1;
    /// <summary>
    /// Serves both as the default count and as its upper bound in Parse; VideoExecute further
    /// limits record chunks to twenty.
    /// </summary>
    const int MaximumFrames = 40;
    const string ManifestName = "feature-replay.json";
    /// <summary>
    /// Only features whose type name is in this list become part items. Contains compares
    /// ordinally, so case must match exactly. Any other type, such as sketches, planes or folders,
    /// is skipped by PartItems.
    /// </summary>
    static readonly string[] GeometricTypes = {
      "Extrusion", "Boss", "BossThin", "Cut", "CutThin", "HoleWzd", "HoleSeries",
      "Fillet", "Round fillet corner", "Chamfer", "Shell", "Draft", "Revolve",
      "Revolution", "RevolutionThin", "RevCut", "Sweep", "SweepCut", "Loft",
      "LoftCut", "BoundaryBoss", "BoundaryCut", "LPattern", "CirPattern",
      "CurvePattern", "MirrorPattern", "LocalLPattern", "LocalCirPattern", "Imported",
      "MoveCopyBody", "Combine", "DeleteBody", "Intersect", "Indent", "Wrap", "Rib",
      "BaseFlange", "OneBend", "FlatPattern", "SheetMetal", "Thicken", "DeleteFace",
      "SurfaceCut", "SurfExtrude", "SurfRevolve", "SurfaceKnit", "SurfaceTrim",
      "FillSurface", "Blend", "BlendCut", "NetBlend", "MirrorSolid", "CombineBodies",
      "DelFace", "Sculpt", "Punch", "Emboss", "VarFillet", "ThickenCut", "Split", "BaseBody"
    };

    /// <summary>
    /// Persisted as the manifest inside the replay directory. NextOffset is the index of the first
    /// item not yet delivered, Items is the ordered step list, and SourceFiles is the inventory
    /// that VerifySourceFiles checks. Video is set for plans made by VideoExecute.
    /// </summary>
    sealed class ReplayState {
      public int Schema;
      public string ReplayId;
      public string SourcePath;
      public string SourceDigest;
      public string ReplayDirectory;
      public string CopyPath;
      public int DocumentType;
      public string Configuration;
      public int NextOffset;
      public List<ReplayItem> Items;
      public List<SourceFileState> SourceFiles;
      public bool UnsavedReferences;
      public bool Video;
    }

    /// <summary>
    /// Sequence equals the item's index in Items at the time it is added. DocumentPath,
    /// Configuration, Chapter, OwnerFeature and DocumentType are filled only by video planning;
    /// still replays leave them null or zero.
    /// </summary>
    sealed class ReplayItem {
      public int Sequence;
      public string Kind;
      public string Name;
      public string Type;
      public int NativeId;
      public string DocumentPath;
      public string Configuration;
      public string Chapter;
      public string OwnerFeature;
      public int DocumentType;
    }

    /// <summary>
    /// Length and LastWriteUtcTicks are captured when the copy is made. Digest stays empty until a
    /// video plan fills it, so still replays check references by size and write time only, while
    /// the main source is always checked by its full SourceDigest.
    /// </summary>
    sealed class SourceFileState {
      public string Path;
      public long Length;
      public long LastWriteUtcTicks;
      public string Digest;
    }

    /// <summary>
    /// Stored under the bridge data folder and named by ReplayId, so a continuation that carries
    /// only replay_id can find its replay directory. It must agree with the manifest on id and
    /// source path.
    /// </summary>
    sealed class ReplayLocator {
      public int Schema;
      public string ReplayId;
      public string SourcePath;
      public string ReplayDirectory;
    }

    /// <summary>
    /// Starting is true only for offset 0 with no replay_id. Start and Continue write ReplayId and
    /// ReplayDirectory back into the request, and the finally blocks rely on those values when no
    /// state was loaded.
    /// </summary>
    sealed class Request {
      public string SourcePath;
      public string ReplayDirectory;
      public string ReplayId;
      public int Offset;
      public int Count;
      public bool Starting;
    }

    /// <summary>
    /// Snapshot taken before a run, so VerifyOpenDocuments can confirm afterwards that each
    /// document is still open and kept its dirty flag.
    /// </summary>
    sealed class OpenDocumentState {
      public IModelDoc2 Document;
      public string Identity;
      public bool Dirty;
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out VideoRect rectangle);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref VideoPoint point);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowPlacement(IntPtr window, ref VideoPlacement placement);
    [DllImport("user32.dll")] static extern bool SetWindowPlacement(IntPtr window, ref VideoPlacement placement);
    /// <summary>
    /// These structs are passed by reference to user32 and must keep the sequential int layout of
    /// the Win32 POINT, RECT and WINDOWPLACEMENT structures; VideoPlacement.Length must hold the
    /// struct size before GetWindowPlacement is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct VideoPoint { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct VideoRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct VideoPlacement {
      public int Length, Flags, ShowCommand;
      public VideoPoint Minimum, Maximum;
      public VideoRect Normal;
    }

    /// <summary>
    /// Returns the result of ForegroundWindow.Focus unchanged; callers treat false as a failure to
    /// take the foreground.
    /// </summary>
    static bool FocusWindow(IntPtr window) {
      return ForegroundWindow.Focus(window);
    }

    /// <summary>
    /// A missing key yields the fallback. A present key must be a finite whole number from 0 to
    /// int.MaxValue, otherwise an ArgumentException names the key. NaN is passed as Json.Number's
    /// default so that it falls into the same rejection. For example, 3.0 gives 3, while 2.5 or -1
    /// throw.
    /// </summary>
    static int Integer(Dictionary<string, object> args, string key, int fallback) {
      if (!args.ContainsKey(key)) return fallback;
      var value = Json.Number(args, key, double.NaN);
      if (double.IsNaN(value) || double.IsInfinity(value) || value != Math.Floor(value)
          || value < 0 || value > int.MaxValue) throw new ArgumentException(key + " must be a nonnegative integer.");
      return (int)value;
    }

    /// <summary>
    /// Checks the source against the access roots and allows only .sldprt and .sldasm
    /// (case-insensitive). A first chunk must name a new replay_directory whose parent exists. A
    /// later chunk must carry replay_id and must not send a directory. Count is limited to 1
    /// through MaximumFrames.
    /// </summary>
    static Request Parse(Settings settings, Dictionary<string, object> args) {
      var source = Paths.Validate(Json.Str(args, "source_path", ""), settings.AccessRoots, true);
      var extension = Path.GetExtension(source).ToLowerInvariant();
      if (extension != ".sldprt" && extension != ".sldasm")
        throw new ArgumentException("Feature replay supports saved part and assembly documents.");
      int offset = Integer(args, "offset", 0);
      int count = Integer(args, "count", MaximumFrames);
      if (count < 1 || count > MaximumFrames) throw new ArgumentException("count must be between 1 and 40.");
      string replayId = Json.Str(args, "replay_id", "");
      string directory = Json.Str(args, "replay_directory", "");
      // Starting is derived rather than sent: offset 0 with a replay_id is a continuation, and
      // offset 5 without one is also treated as a continuation and then fails at the id lookup.
      bool starting = offset == 0 && string.IsNullOrEmpty(replayId);
      if (starting) {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("replay_directory is required for the first replay chunk.");
        directory = Paths.Validate(directory, settings.AccessRoots, false);
        // An existing file or directory is refused so the run never writes into content it did not
        // create; DeleteState later removes the whole directory recursively.
        if (Directory.Exists(directory) || File.Exists(directory))
          throw new IOException("replay_directory must be a new path.");
        if (!Directory.Exists(Path.GetDirectoryName(directory)))
          throw new DirectoryNotFoundException("The replay directory parent does not exist.");
      } else {
        replayId = Paths.SafeId(replayId);
        if (!string.IsNullOrEmpty(directory)) throw new ArgumentException("replay_directory is only accepted for the first replay chunk.");
      }
      return new Request { SourcePath = source, ReplayDirectory = directory, ReplayId = replayId, Offset = offset,
        Count = count, Starting = starting };
    }

    /// <summary>
    /// Creates the folder on every call, so LocatorPath works even before any replay has been
    /// saved.
    /// </summary>
    static string LocatorDirectory() {
      string directory = Path.Combine(Paths.Data, "feature-replays");
      Directory.CreateDirectory(directory);
      return directory;
    }

    static string LocatorPath(string replayId) {
      return Path.Combine(LocatorDirectory(), Paths.SafeId(replayId) + ".json");
    }

    static string ManifestPath(string replayDirectory) {
      return Path.Combine(replayDirectory, ManifestName);
    }

    /// <summary>
    /// Compares each open document's full path, ignoring case, with path, which the caller must
    /// pass already fully qualified. Documents with no saved path never match. Returns the first
    /// match or null.
    /// </summary>
    static IModelDoc2 FindOpen(ISldWorks sw, string path) {
      object[] documents = sw.GetDocuments() as object[];
      if (documents == null) return null;
      return documents.Cast<object>().OfType<IModelDoc2>().FirstOrDefault(doc => {
        string candidate = doc.GetPathName();
        return !string.IsNullOrEmpty(candidate) && Path.GetFullPath(candidate).Equals(path, StringComparison.OrdinalIgnoreCase);
      });
    }

    /// <summary>
    /// Refuses when an open document has the same file name as the source but a different full
    /// path. Together with the path check after OpenDoc6 in PackCopy, this stops the copy being
    /// taken from a different same-named document.
    /// </summary>
    static void RejectOpenFilenameCollision(ISldWorks sw, string path) {
      object[] documents = sw.GetDocuments() as object[];
      if (documents == null) return;
      string requested = Path.GetFullPath(path);
      string filename = Path.GetFileName(requested);
      IModelDoc2 collision = documents.Cast<object>().OfType<IModelDoc2>().FirstOrDefault(doc => {
        string candidate = doc.GetPathName();
        return !string.IsNullOrEmpty(candidate) && Path.GetFileName(candidate).Equals(filename,
          StringComparison.OrdinalIgnoreCase) && !Path.GetFullPath(candidate).Equals(requested,
          StringComparison.OrdinalIgnoreCase);
      });
      if (collision != null) throw new InvalidOperationException("Close the open different document with the same filename before replay: " + filename);
    }

    /// <summary>
    /// Turns the COM IUnknown pointer into a string so two wrappers for the same SolidWorks object
    /// compare equal. The extra reference from GetIUnknownForObject is released in finally. Null
    /// maps to "", which only matches another null.
    /// </summary>
    static string Identity(object value) {
      if (value == null) return "";
      var unknown = Marshal.GetIUnknownForObject(value);
      try { return unknown.ToString(); } finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// Records every open document with its identity and dirty flag before a run.
    /// </summary>
    static List<OpenDocumentState> OpenDocumentStates(ISldWorks sw) {
      object[] documents = sw.GetDocuments() as object[];
      return (documents == null ? new IModelDoc2[0] : documents.Cast<object>().OfType<IModelDoc2>())
        .Select(document => new OpenDocumentState { Document = document, Identity = Identity(document),
          Dirty = document.GetSaveFlag() }).ToList();
    }

    /// <summary>
    /// Checks only the documents listed in the snapshot: each must still be open and keep its dirty
    /// flag. Documents opened during the run are not checked here; CloseReplayDocuments closes
    /// those inside the replay directory.
    /// </summary>
    static void VerifyOpenDocuments(ISldWorks sw, IEnumerable<OpenDocumentState> before) {
      var currentIdentities = new HashSet<string>(OpenDocumentStates(sw).Select(item => item.Identity), StringComparer.Ordinal);
      foreach (var item in before) {
        if (!currentIdentities.Contains(item.Identity)) throw new InvalidOperationException("Replay closed an original SolidWorks document.");
        if (item.Document.GetSaveFlag() != item.Dirty) throw new InvalidOperationException("Replay changed an original document dirty state.");
      }
    }

    /// <summary>
    /// Closes every open document whose path lies in the replay directory, leaving sketch edit mode
    /// first. ToArray takes the list before closing, since closing changes the document set. Errors
    /// for one document are swallowed so the others still close.
    /// </summary>
    static void CloseReplayDocuments(ISldWorks sw, string directory) {
      object[] documents = sw.GetDocuments() as object[];
      if (documents == null) return;
      foreach (var doc in documents.Cast<object>().OfType<IModelDoc2>().Where(doc => {
        string path = doc.GetPathName();
        return !string.IsNullOrEmpty(path) && Paths.IsWithin(path, directory);
      }).ToArray()) {
        try { ExitVideoSketch(doc); sw.CloseDoc(doc.GetTitle()); } catch {}
      }
    }

    /// <summary>
    /// Order matters: replay documents are closed first, then SolidWorks and process working
    /// directories are restored, then the previously active document is reactivated and confirmed
    /// through Identity. When previous is null, activation is skipped.
    /// </summary>
    static void Restore(ISldWorks sw, IModelDoc2 previous,
        string previousIdentity, IntPtr foreground, string replayDirectory,
        string workingDirectory = null, string bridgeDirectory = null) {
      CloseReplayDocuments(sw, replayDirectory);
      if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory)
          && !sw.SetCurrentWorkingDirectory(workingDirectory))
        throw new InvalidOperationException("SolidWorks could not restore its working directory.");
      if (!string.IsNullOrEmpty(bridgeDirectory) && Directory.Exists(bridgeDirectory))
        Directory.SetCurrentDirectory(bridgeDirectory);
      if (previous != null) {
        int activationError = 0;
        sw.ActivateDoc3(previous.GetTitle(), false, 0, ref activationError);
        if (activationError != 0 || Identity(sw.ActiveDoc) != previousIdentity)
          throw new InvalidOperationException("SolidWorks did not restore the previously active document after replay.");
      }
    }

    /// <summary>
    /// Refuses a reparse point at the root so the recursive delete does not follow a link. An
    /// IOException is retried with a 100 ms pause and message pumping in between: attempts 0 to 8
    /// retry and attempt 9 rethrows, giving ten tries. Other exceptions propagate at once.
    /// </summary>
    static void DeleteDirectory(string path) {
      if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
      if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Replay cleanup refused a linked directory.");
      for (int attempt = 0; ; attempt++) {
        try {
          Directory.Delete(path, true);
          break;
        } catch (IOException) {
          if (attempt >= 9) throw;
          Application.DoEvents();
          Thread.Sleep(100);
        }
      }
    }

    /// <summary>
    /// A null state is a no-op. The directory is removed before the locator, and an empty ReplayId
    /// skips the locator.
    /// </summary>
    static void DeleteState(ReplayState state) {
      if (state == null) return;
      DeleteDirectory(state.ReplayDirectory);
      if (!string.IsNullOrEmpty(state.ReplayId)) {
        string locator = LocatorPath(state.ReplayId);
        if (File.Exists(locator)) File.Delete(locator);
      }
    }

    /// <summary>
    /// Returns the SHA-256 of the file contents as 64 lowercase hex characters. The file opens with
    /// read, write and delete sharing so it can be hashed while SolidWorks holds it open.
    /// </summary>
    internal static string SharedDigest(string path) {
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// An empty inventory is treated as corrupt state. Each listed file must still exist with the
    /// same length and write time, and its digest must match when one was recorded. The main source
    /// must then match SourceDigest. Any difference throws, and each caller decides whether to
    /// delete the replay.
    /// </summary>
    static void VerifySourceFiles(ReplayState state) {
      if (state.SourceFiles == null || state.SourceFiles.Count == 0) throw new InvalidDataException("Feature replay source inventory is missing.");
      foreach (var expected in state.SourceFiles) {
        var info = new FileInfo(expected.Path);
        if (!info.Exists || info.Length != expected.Length || info.LastWriteTimeUtc.Ticks != expected.LastWriteUtcTicks)
          throw new InvalidOperationException("A saved source file changed during replay. Start a new reconstruction.");
        if (!string.IsNullOrEmpty(expected.Digest) && SharedDigest(expected.Path) != expected.Digest)
          throw new InvalidOperationException("A source reference changed during replay.");
      }
      if (SharedDigest(state.SourcePath) != state.SourceDigest)
        throw new InvalidOperationException("The saved source changed during replay. Start a new reconstruction.");
    }

    /// <summary>
    /// Opens the source silently unless it is already open, requires it to be saved, and activates
    /// it. It then has Pack and Go flatten the source and all references, including suppressed and
    /// Toolbox ones, into the replay directory with a suffix. It records the inventory, saves, and
    /// returns the copied source's path. The finally closes the source only when this method opened
    /// it.
    /// </summary>
    static string PackCopy(ISldWorks sw, Settings settings, ReplayState state,
        CancellationToken cancel) {
      cancel.ThrowIfCancellationRequested();
      IModelDoc2 open = FindOpen(sw, state.SourcePath);
      bool opened = false;
      string created = null;
      try {
        if (open == null) {
          RejectOpenFilenameCollision(sw, state.SourcePath);
          int requestedType = Path.GetExtension(state.SourcePath).Equals(".sldasm", StringComparison.OrdinalIgnoreCase)
            ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART;
          int openError = 0, openWarning = 0;
          open = sw.OpenDoc6(state.SourcePath, requestedType,
            (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref openError, ref openWarning);
          if (open == null) throw new IOException("SolidWorks could not open the saved source for protected copying. Error " + openError + ".");
          string openedPath = open.GetPathName();
          if (string.IsNullOrEmpty(openedPath) ||
              !Path.GetFullPath(openedPath).Equals(state.SourcePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SolidWorks returned a different document for the requested replay source.");
          opened = true;
        }
        // A dirty document differs from its file on disk, and the copy, inventory and digests are
        // all taken from disk.
        if (open.GetSaveFlag()) throw new InvalidOperationException("Save the source document before reconstructing its feature tree.");
        int activationError = 0;
        sw.ActivateDoc3(open.GetTitle(), false, 0, ref activationError);
        if (activationError != 0 || Identity(sw.ActiveDoc) != Identity(open))
          throw new InvalidOperationException("SolidWorks could not activate the replay source for protected copying.");

        PackAndGo options = open.Extension.GetPackAndGo();
        options.IncludeDrawings = false;
        options.IncludeSimulationResults = false;
        options.IncludeSuppressed = true;
        options.IncludeToolboxComponents = true;
        options.FlattenToSingleFolder = true;
        object referenceNames = null;
        if (!options.GetDocumentNames(out referenceNames))
          throw new InvalidOperationException("Could not enumerate source references for replay.");
        // Empty entries from GetDocumentNames are dropped. The source itself is added to the
        // reference list, and the list is deduplicated by full path ignoring case.
        string[] names = ((object[])referenceNames).Cast<string>().Where(name => !string.IsNullOrEmpty(name)).ToArray();
        string[] references = names.Concat(new[] { state.SourcePath }).Select(Path.GetFullPath)
          .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (string reference in references) {
          cancel.ThrowIfCancellationRequested();
          Paths.Validate(reference, settings.AccessRoots, true);
          IModelDoc2 referenceDocument = FindOpen(sw, Path.GetFullPath(reference));
          // A dirty open reference does not stop the replay. The flag is reported by the video
          // plan and folded into its inventory hash.
          if (referenceDocument != null && referenceDocument.GetSaveFlag()) state.UnsavedReferences = true;
        }
        // Flattening to one folder maps references with the same file name from different folders
        // onto one target name, so the copy is refused.
        if (names.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
          throw new InvalidOperationException("Replay cannot flatten source references with duplicate filenames.");
        // The inventory is taken before saving, so the VerifySourceFiles call after the copy shows
        // whether any reference changed while Pack and Go ran.
        state.SourceFiles = references.Select(path => new FileInfo(path)).Select(info => new SourceFileState {
          Path = info.FullName, Length = info.Length, LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
        }).ToList();
        Directory.CreateDirectory(state.ReplayDirectory);
        // The suffix is "_replay_" plus the first eight characters of ReplayId, for example
        // "_replay_0a1b2c3d". VideoName removes this same string from names shown to the user.
        options.AddSuffix = "_replay_" + state.ReplayId.Substring(0, 8);
        if (!options.SetSaveToName(true, state.ReplayDirectory)) throw new IOException("SolidWorks could not set the protected replay destination.");
        object resultNames = null, clonedNames = null;
        if (!options.GetDocumentSaveToNames(out resultNames, out clonedNames))
          throw new IOException("SolidWorks could not enumerate protected replay filenames.");
        var resultPaths = ((object[])resultNames).Cast<string>().ToArray();
        // The source's index in names is used as an index into resultPaths, so the code relies on
        // GetDocumentSaveToNames keeping the same order as GetDocumentNames.
        int sourceIndex = Array.FindIndex(names, path =>
          Path.GetFullPath(path).Equals(state.SourcePath, StringComparison.OrdinalIgnoreCase));
        if (sourceIndex < 0 || sourceIndex >= resultPaths.Length)
          throw new IOException("Protected replay did not include the source document.");
        cancel.ThrowIfCancellationRequested();
        // A missing status array or any nonzero status counts as a failed copy.
        var statuses = open.Extension.SavePackAndGo(options) as int[];
        if (statuses == null || statuses.Any(status => status != 0)) throw new IOException("Pack and Go did not complete the protected replay copy.");
        string copy = Path.GetFullPath(resultPaths[sourceIndex]);
        // The copied source must exist and lie inside the replay directory, because later steps
        // open and delete only paths in that directory.
        if (!File.Exists(copy) || !Paths.IsWithin(copy, state.ReplayDirectory))
          throw new IOException("Protected replay source copy was not created in the requested directory.");
        VerifySourceFiles(state);
        created = copy;
      } finally {
        if (opened && open != null) try { sw.CloseDoc(open.GetTitle()); } catch {}
      }
      return created;
    }

    /// <summary>
    /// Reads the suppression state for the current configuration and expects a single-element
    /// array. Any exception counts as suppressed, so a feature that cannot be read is skipped
    /// rather than replayed.
    /// </summary>
    static bool Suppressed(IFeature feature) {
      try { bool[] value = feature.IsSuppressed2((int)swInConfigurationOpts_e.swThisConfiguration, null) as bool[]; return value != null && value.Length == 1 && value[0]; } catch { return true; }
    }

    /// <summary>
    /// Walks top-level features in tree order. An "ICE" type name is replaced by GetTypeName's
    /// result before the type check. Kept features must be geometric, unsuppressed and first of
    /// their name. Sequence is the position among kept features, so for example a tree of Sketch1,
    /// Boss-Extrude1, Plane1, Cut-Extrude1 yields sequences 0 and 1.
    /// </summary>
    static List<ReplayItem> PartItems(IModelDoc2 doc, CancellationToken cancel) {
      var items = new List<ReplayItem>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      for (IFeature feature = doc.FirstFeature() as IFeature; feature != null;
          feature = feature.GetNextFeature() as IFeature) {
        cancel.ThrowIfCancellationRequested();
        string type = feature.GetTypeName2();
        if (type == "ICE") type = feature.GetTypeName();
        if (!GeometricTypes.Contains(type) || Suppressed(feature) || !seen.Add(feature.Name)) continue;
        items.Add(new ReplayItem { Sequence = items.Count, Kind = "feature", Name = feature.Name, Type = type, NativeId = feature.GetID() });
      }
      return items;
    }

    /// <summary>
    /// Collects all components, deduplicated by Name2, and keeps as eligible the unsuppressed,
    /// non-hidden ones that are nobody's parent, which are leaf components. Walking top-level
    /// features, each component feature is expanded down to its leaves in tree order. Eligible
    /// leaves not reached are appended sorted by name. For example, sub-assembly A with leaves x
    /// and y, followed by part B, yields A's x, A's y, then B.
    /// </summary>
    static IComponent2[] AssemblyComponentsInFeatureOrder(IModelDoc2 doc) {
      object[] rawComponents = ((IAssemblyDoc)doc).GetComponents(false) as object[];
      IComponent2[] components = rawComponents == null ? new IComponent2[0] :
        rawComponents.Cast<object>().OfType<IComponent2>()
        .GroupBy(component => component.Name2, StringComparer.Ordinal)
        .Select(group => group.First()).ToArray();
      var parents = new HashSet<string>(components.Select(component => {
          try { IComponent2 parent = component.GetParent(); return parent == null ? null : parent.Name2; } catch { return null; }
        }).Where(name => !string.IsNullOrEmpty(name)), StringComparer.Ordinal);
      var eligible = components.Where(component => {
          try { return component.GetSuppression() != (int)swComponentSuppressionState_e.swComponentSuppressed
            && component.Visible != (int)swComponentVisibilityState_e.swComponentHidden
            && !parents.Contains(component.Name2);
          } catch { return false; }
        }).ToDictionary(component => component.Name2, component => component, StringComparer.Ordinal);
      var ordered = new List<IComponent2>();
      var seen = new HashSet<string>(StringComparer.Ordinal);
      Action<IComponent2> visit = null;
      visit = component => {
        if (component == null) return;
        object[] children = null;
        try { children = component.GetChildren() as object[]; } catch {}
        IComponent2[] childComponents = children == null ? new IComponent2[0] : children.Cast<object>().OfType<IComponent2>().ToArray();
        if (childComponents.Length == 0) {
          IComponent2 insertedComponent;
          // seen stops a leaf reached through two paths from being added twice.
          if (eligible.TryGetValue(component.Name2, out insertedComponent) && seen.Add(component.Name2))
            ordered.Add(insertedComponent);
          return;
        }
        foreach (var child in childComponents) visit(child);
      };
      for (IFeature feature = doc.FirstFeature() as IFeature; feature != null;
          feature = feature.GetNextFeature() as IFeature) {
        IComponent2 featureComponent = null;
        try { featureComponent = feature.GetSpecificFeature2() as IComponent2; } catch {}
        if (featureComponent != null)
          visit(featureComponent);
      }
      foreach (var component in eligible.Values.Where(item => !seen.Contains(item.Name2))
          .OrderBy(item => item.Name2, StringComparer.Ordinal))
        visit(component);
      return ordered.ToArray();
    }

    /// <summary>
    /// Exposes the computed order by name for tests.
    /// </summary>
    internal static string[] AssemblyOrderForTest(IModelDoc2 doc) {
      return AssemblyComponentsInFeatureOrder(doc).Select(component => component.Name2).ToArray();
    }

    /// <summary>
    /// Accepts 1 to 2000 items; zero means nothing replayable was found.
    /// </summary>
    static void ValidateItemCount(int count) {
      if (count < 1) throw new InvalidOperationException("The saved document has no replayable geometric features or visible components.");
      if (count > 2000) throw new InvalidOperationException("Feature replay supports at most two thousand steps.");
    }

    /// <summary>
    /// Exposes the count rule for tests.
    /// </summary>
    internal static void ValidateItemCountForTest(int count) { ValidateItemCount(count); }

    /// <summary>
    /// NativeId here is the one-based position in the list, not a SolidWorks feature ID.
    /// </summary>
    static List<ReplayItem> AssemblyItems(IModelDoc2 doc, CancellationToken cancel) {
      var components = AssemblyComponentsInFeatureOrder(doc);
      var items = new List<ReplayItem>();
      foreach (var component in components) {
        cancel.ThrowIfCancellationRequested();
        items.Add(new ReplayItem { Sequence = items.Count, Kind = "component", Name = component.Name2, Type = "Reference", NativeId = items.Count + 1 });
      }
      return items;
    }

    /// <summary>
    /// Creates a 32-character hex ReplayId, hashes the source before copying, makes the copy and
    /// opens it to record the active configuration. For a still replay it lists the items and
    /// checks their count. A video replay leaves Items empty for the plan phase to fill. The
    /// manifest is written before the locator.
    /// </summary>
    static ReplayState Start(ISldWorks sw, Settings settings, Request request, CancellationToken cancel, bool video = false) {
      cancel.ThrowIfCancellationRequested();
      var state = new ReplayState {
        Schema = Schema,
        ReplayId = Guid.NewGuid().ToString("N"),
        SourcePath = request.SourcePath,
        SourceDigest = SharedDigest(request.SourcePath),
        ReplayDirectory = request.ReplayDirectory,
        NextOffset = 0,
        Items = new List<ReplayItem>()
      };
      // Done before any step that can fail, so a caller's finally can still find and delete the
      // locator and directory when Start throws and returns no state.
      request.ReplayId = state.ReplayId;
      state.CopyPath = PackCopy(sw, settings, state, cancel);

      int error = 0, warning = 0;
      state.DocumentType = Path.GetExtension(state.CopyPath).Equals(".sldasm", StringComparison.OrdinalIgnoreCase)
        ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART;
      IModelDoc2 doc = sw.OpenDoc6(state.CopyPath, state.DocumentType,
        (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref error, ref warning);
      if (doc == null) throw new IOException("SolidWorks could not open the protected replay copy. Error " + error + ".");
      state.Configuration = doc.ConfigurationManager.ActiveConfiguration.Name;
      state.Video = video;
      if (!video) {
        state.Items = state.DocumentType == (int)swDocumentTypes_e.swDocASSEMBLY
          ? AssemblyItems(doc, cancel) : PartItems(doc, cancel);
        ValidateItemCount(state.Items.Count);
      }

      Json.Atomic(ManifestPath(state.ReplayDirectory), state);
      Json.Atomic(LocatorPath(state.ReplayId), new ReplayLocator {
        Schema = Schema, ReplayId = state.ReplayId, SourcePath = state.SourcePath,
        ReplayDirectory = state.ReplayDirectory
      });
      return state;
    }

    /// <summary>
    /// Loads the locator, checks schema, id and source path, and then takes the directory from the
    /// locator rather than from the request. The directory must exist and not be a link. The
    /// manifest must agree with the locator, and its copy must exist inside the directory.
    /// checkOffset is false only for video cancellation.
    /// </summary>
    static ReplayState Continue(Settings settings, Request request, bool checkOffset = true) {
      string locatorPath = LocatorPath(request.ReplayId);
      if (!File.Exists(locatorPath)) throw new FileNotFoundException("Feature replay state was not found. Start a new protected replay.");
      var locator = Json.Read<ReplayLocator>(File.ReadAllText(locatorPath));
      if (locator == null || locator.Schema != Schema || locator.ReplayId != request.ReplayId ||
          !Path.GetFullPath(locator.SourcePath).Equals(request.SourcePath, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Feature replay locator does not match this request.");
      string directory = Paths.Validate(locator.ReplayDirectory, settings.AccessRoots, false);
      request.ReplayDirectory = directory;
      if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Feature replay directory is unavailable.");

      var state = Json.Read<ReplayState>(File.ReadAllText(ManifestPath(directory)));
      if (state == null || state.Schema != Schema || state.ReplayId != request.ReplayId ||
          !Path.GetFullPath(state.SourcePath).Equals(request.SourcePath, StringComparison.OrdinalIgnoreCase) ||
          !Path.GetFullPath(state.ReplayDirectory).Equals(directory, StringComparison.OrdinalIgnoreCase) ||
          !File.Exists(state.CopyPath) || !Paths.IsWithin(state.CopyPath, directory) || state.Items == null)
        throw new InvalidDataException("Feature replay manifest is invalid.");
      // The item count is skipped only when offset checking is off and the replay is a video with
      // no items yet, so a cancel can clear a video replay whose items were never planned.
      if (checkOffset || !state.Video || state.Items.Count != 0) ValidateItemCount(state.Items.Count);
      if (checkOffset && request.Offset != state.NextOffset)
        throw new InvalidOperationException("Replay chunks must continue from next_offset " + state.NextOffset + ".");
      // Any change in the source inventory deletes the replay so it cannot be resumed, and the
      // original exception is replaced by one uniform message.
      try { VerifySourceFiles(state); } catch {
        DeleteState(state);
        throw new InvalidOperationException("The saved source changed during replay. Start a new reconstruction.");
      }
      request.ReplayDirectory = directory;
      return state;
    }

    /// <summary>
    /// Resets the view, zooms to fit, saves a 1280 by 720 bitmap, and converts it to a PNG at the
    /// archive's path. The PNG is added to createdFrames so Execute can delete it if the chunk
    /// fails. The bitmap is deleted in every case.
    /// </summary>
    static string Capture(IModelDoc2 doc, Archive archive, List<string> createdFrames) {
      string png = archive.ImagePath();
      string bitmap = Path.ChangeExtension(png, ".bmp");
      try {
        doc.ShowNamedView2("", 7);
        doc.ViewZoomtofit2();
        if (!doc.SaveBMP(bitmap, 1280, 720)) throw new IOException("SolidWorks could not capture a reconstructed viewport.");
        using (var image = Image.FromFile(bitmap)) image.Save(png, ImageFormat.Png);
        createdFrames.Add(png);
        return png;
      } finally {
        if (File.Exists(bitmap)) File.Delete(bitmap);
      }
    }

    /// <summary>
    /// Reports a one-based sequence while Step's ordinal stays zero-based: Sequence 0 gives ordinal
    /// 0 and sequence 1. graphical is true only for part features.
    /// </summary>
    static object FeatureMetadata(ReplayItem item) {
      return new { sequence = item.Sequence + 1, name = item.Name, type = item.Type,
        path = "", graphical = item.Kind == "feature", native_id = item.NativeId };
    }

    /// <summary>
    /// Prefixes the item name by kind and cuts the label to 160 characters.
    /// </summary>
    static string Label(ReplayItem item) {
      string label = item.Kind == "component" ? "Reconstructed component: " + item.Name : "Reconstructed feature: " + item.Name;
      return label.Length <= 160 ? label : label.Substring(0, 160);
    }

    static object Step(ReplayState state, ReplayItem item, string frame) {
      return new { ordinal = item.Sequence, label = Label(item), targets = new[] { FeatureMetadata(item) },
        image_path = frame, state = "reconstructed", kind = item.Kind, configuration = state.Configuration };
    }

    /// <summary>
    /// For each index in [start, finish), moves the rollback bar to just after the feature,
    /// rebuilds, and captures a frame. The finally always returns the bar to the end and rebuilds,
    /// ignoring errors, so the copy is left fully rolled forward even after a failure.
    /// </summary>
    static List<object> CapturePart(IModelDoc2 doc, ReplayState state, int start, int finish,
        Archive archive, List<string> createdFrames, CancellationToken cancel) {
      var steps = new List<object>();
      IFeatureManager manager = doc.FeatureManager;
      try {
        for (int index = start; index < finish; index++) {
          cancel.ThrowIfCancellationRequested();
          var item = state.Items[index];
          if (!manager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature, item.Name))
            throw new InvalidOperationException("SolidWorks could not roll the protected copy through feature " + item.Name + ".");
          doc.ForceRebuild3(false);
          steps.Add(Step(state, item, Capture(doc, archive, createdFrames)));
        }
        return steps;
      } finally {
        try { manager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, ""); doc.ForceRebuild3(false); } catch {}
      }
    }

    static Dictionary<string, IComponent2> Components(IModelDoc2 doc) {
      object[] rawComponents = ((IAssemblyDoc)doc).GetComponents(false) as object[];
      return (rawComponents == null ? new IComponent2[0] : rawComponents.Cast<object>().OfType<IComponent2>())
        .GroupBy(component => component.Name2, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Hides every listed component, shows those before start, then reveals one component per step
    /// and captures. For start 40 and finish 80, items 0 to 39 are shown first and items 40 to 79
    /// appear one frame at a time. Visibility changes are left on the copy, which Restore closes.
    /// </summary>
    static List<object> CaptureAssembly(IModelDoc2 doc, ReplayState state, int start, int finish,
        Archive archive, List<string> createdFrames, CancellationToken cancel) {
      var components = Components(doc);
      foreach (var item in state.Items) if (components.TryGetValue(item.Name, out IComponent2 component))
        component.Visible = (int)swComponentVisibilityState_e.swComponentHidden;
      for (int index = 0; index < start; index++)
        if (components.TryGetValue(state.Items[index].Name, out IComponent2 component))
          component.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
      var steps = new List<object>();
      for (int index = start; index < finish; index++) {
        cancel.ThrowIfCancellationRequested();
        var item = state.Items[index];
        if (!components.TryGetValue(item.Name, out IComponent2 component))
          throw new InvalidOperationException("A protected replay component is missing: " + item.Name);
        component.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
        doc.ForceRebuild3(false);
        steps.Add(Step(state, item, Capture(doc, archive, createdFrames)));
      }
      return steps;
    }

    /// <summary>
    /// Parses the request, snapshots the active document, directories, open documents and
    /// foreground window, then starts or continues the replay. It opens and activates the copy,
    /// captures frames from Offset up to Offset plus Count, and returns the steps with next_offset.
    /// The finally restores everything and cleans up the state.
    /// </summary>
    public static object Execute(ISldWorks sw, Settings settings, Archive archive, Dictionary<string, object> args, CancellationToken cancel) {
      if (sw == null) throw new InvalidOperationException("Open SolidWorks before reconstructing a feature replay.");
      var request = Parse(settings, args);
      ReplayState state = null;
      IModelDoc2 working = null;
      var previous = sw.ActiveDoc as IModelDoc2;
      string previousIdentity = Identity(previous);
      string previousWorkingDirectory = sw.GetCurrentWorkingDirectory();
      string previousBridgeDirectory = Directory.GetCurrentDirectory();
      // Falls back to the source's folder when SolidWorks reports a working directory that does
      // not exist, so Restore always has an existing directory to set.
      if (!Directory.Exists(previousWorkingDirectory)) previousWorkingDirectory = Path.GetDirectoryName(request.SourcePath);
      var openDocumentsBefore = OpenDocumentStates(sw);
      IntPtr foreground = GetForegroundWindow();
      bool committed = false;
      var createdFrames = new List<string>();
      try {
        state = request.Starting ? Start(sw, settings, request, cancel) : Continue(settings, request);
        // Start sets NextOffset to 0 and a starting request has Offset 0, while Continue already
        // compared offsets, so this holds on both paths and guards the manifest value.
        if (request.Offset != state.NextOffset) throw new InvalidOperationException("Replay offset does not match its saved state.");
        cancel.ThrowIfCancellationRequested();
        int error = 0, warning = 0;
        // Reuses the copy if it is already open, otherwise opens it silently.
        working = FindOpen(sw, state.CopyPath) ?? sw.OpenDoc6(state.CopyPath, state.DocumentType,
          (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref error, ref warning);
        if (working == null) throw new IOException("SolidWorks could not open the protected replay copy. Error " + error + ".");
        int activationError = 0;
        sw.ActivateDoc3(working.GetTitle(), false, 0, ref activationError);
        if (activationError != 0 || Identity(sw.ActiveDoc) != Identity(working))
          throw new InvalidOperationException("SolidWorks could not activate the protected replay copy.");

        // The end is clamped to the item count. For example, with 95 items, offset 80 and count
        // 40, end is 95 and the chunk is complete.
        int end = Math.Min(state.Items.Count, request.Offset + request.Count);
        var steps = state.DocumentType == (int)swDocumentTypes_e.swDocASSEMBLY
          ? CaptureAssembly(working, state, request.Offset, end, archive, createdFrames, cancel)
          : CapturePart(working, state, request.Offset, end, archive, createdFrames, cancel);
        state.NextOffset = end;
        bool complete = end == state.Items.Count;
        // The last chunk skips the manifest write because the finally deletes the state once the
        // replay is complete.
        if (!complete) Json.Atomic(ManifestPath(state.ReplayDirectory), state);
        // The source is checked again after capture; if it changed, committed stays false and the
        // frames and state are deleted.
        VerifySourceFiles(state);
        committed = true;
        return new { source_path = state.SourcePath, replay_id = state.ReplayId,
          frame_set_id = state.ReplayId, replay_kind = "reconstructed",
          graphical_order = "current saved feature tree, not historical chronology", total = state.Items.Count,
          next_offset = end, complete, steps = steps.ToArray() };
      } finally {
        Exception restoreFailure = null, cleanupFailure = null;
        // Failures are collected rather than thrown at once so cleanup still runs. A failure from
        // VerifyOpenDocuments replaces one from Restore.
        try { Restore(sw, previous, previousIdentity, foreground, state == null ? request.ReplayDirectory : state.ReplayDirectory, previousWorkingDirectory, previousBridgeDirectory); }
        catch (Exception ex) { restoreFailure = ex; }
        try { VerifyOpenDocuments(sw, openDocumentsBefore); } catch (Exception ex) { restoreFailure = ex; }
        bool replayComplete = state != null && state.NextOffset == state.Items.Count;
        // State is removed on failure, when the restore fails (its frames are deleted below) and
        // once the last chunk is delivered. A committed and restored chunk that is not the last
        // keeps its manifest so the next call can continue from next_offset.
        if (!committed || replayComplete || restoreFailure != null) {
          // Without a directory the locator never matched this request, so it is not deleted.
          try { DeleteState(state ?? new ReplayState { ReplayId = request.ReplayDirectory == "" ? null : request.ReplayId, ReplayDirectory = request.ReplayDirectory }); }
          catch (Exception ex) { cleanupFailure = ex; }
        }
        // Frames are deleted whenever the call will throw or the chunk was not committed, so no
        // frames are left for a response that never reaches the caller.
        if (!committed || restoreFailure != null || cleanupFailure != null)
          foreach (string path in createdFrames) try { File.Delete(path); } catch {}
        // A restore failure takes precedence over a cleanup failure. An exception thrown from
        // finally replaces the pending return value.
        if (restoreFailure != null) throw restoreFailure;
        if (cleanupFailure != null) throw new IOException("Feature replay could not clean its protected working copy.", cleanupFailure);
      }
    }

    // ---------- continuous build video ----------
    static double VideoTime() { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

    /// <summary>
    /// Removes every occurrence of the replay suffix, so a copied file name
    /// "Bracket_replay_0a1b2c3d" is shown as "Bracket".
    /// </summary>
    static string VideoName(string name, ReplayState state) {
      return name.Replace("_replay_" + state.ReplayId.Substring(0, 8), "");
    }

    /// <summary>
    /// Takes only top-level, unsuppressed, non-hidden components and orders them by walking
    /// features and their subfeatures depth first, picking Reference features that point at an
    /// eligible component. Each component is removed once taken, so it appears once. Any component
    /// left over means its place in the tree was not found, and the method throws. The ID and name
    /// key stops a feature being visited twice.
    /// </summary>
    static IComponent2[] VideoComponents(IModelDoc2 doc, CancellationToken cancel) {
      object[] raw = ((IAssemblyDoc)doc).GetComponents(true) as object[];
      var eligible = (raw == null ? new IComponent2[0] : raw.Cast<object>().OfType<IComponent2>())
        .Where(c => c.GetSuppression() != (int)swComponentSuppressionState_e.swComponentSuppressed
          && c.Visible != (int)swComponentVisibilityState_e.swComponentHidden)
        .ToDictionary(c => c.Name2, c => c, StringComparer.Ordinal);
      var ordered = new List<IComponent2>();
      var visited = new HashSet<string>(StringComparer.Ordinal);
      Action<IFeature> visit = null;
      visit = f => {
        cancel.ThrowIfCancellationRequested();
        if (f == null || !visited.Add(f.GetID() + ":" + f.Name)) return;
        if (f.GetTypeName2() == "Reference") {
          IComponent2 c = f.GetSpecificFeature2() as IComponent2;
          if (c != null && eligible.ContainsKey(c.Name2)) { ordered.Add(eligible[c.Name2]); eligible.Remove(c.Name2); }
          return;
        }
        for (IFeature sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature) visit(sub);
      };
      for (IFeature f = doc.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature) visit(f);
      if (eligible.Count != 0) throw new InvalidOperationException("Could not determine the native insertion order of every assembly component.");
      return ordered.ToArray();
    }

    /// <summary>
    /// Only documents inside the replay directory are allowed. An open document is reused,
    /// otherwise the document is opened silently in the requested configuration. The returned path
    /// must match, and the configuration is switched when it differs.
    /// </summary>
    static IModelDoc2 VideoDocument(ISldWorks sw, ReplayState state, string path, int type, string configuration) {
      if (!Paths.IsWithin(path, state.ReplayDirectory)) throw new InvalidOperationException("Video replay refused a document outside its protected copy.");
      IModelDoc2 doc = FindOpen(sw, path);
      if (doc == null) {
        int error = 0, warning = 0;
        doc = sw.OpenDoc6(path, type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, configuration, ref error, ref warning);
      }
      if (doc == null || !Path.GetFullPath(doc.GetPathName()).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        throw new IOException("Could not open the protected video document: " + Path.GetFileName(path));
      if (!string.IsNullOrEmpty(configuration) && doc.ConfigurationManager.ActiveConfiguration.Name != configuration && !doc.ShowConfiguration2(configuration))
        throw new InvalidOperationException("Could not activate the recorded component configuration.");
      return doc;
    }

    /// <summary>
    /// Fills the document fields from doc, derives the chapter from the file name without the
    /// replay suffix, and sets Sequence to the new index. The 2000-item limit is checked after the
    /// item is added, so the 2001st add throws.
    /// </summary>
    static void AddVideoItem(ReplayState state, IModelDoc2 doc, ReplayItem item) {
      item.DocumentPath = doc.GetPathName();
      item.DocumentType = doc.GetType();
      item.Configuration = doc.ConfigurationManager.ActiveConfiguration.Name;
      item.Chapter = VideoName(Path.GetFileNameWithoutExtension(item.DocumentPath), state);
      item.Sequence = state.Items.Count;
      state.Items.Add(item);
      if (state.Items.Count > 2000) throw new InvalidOperationException("Build videos support at most two thousand feature and assembly steps.");
    }

    /// <summary>
    /// Plans depth first and post-order, so every referenced document's chapter comes before the
    /// assembly that places it. The key is full path plus active configuration. visited skips
    /// documents already planned, and ancestors holds the current path to detect cycles. For
    /// assembly A with parts P1 and P2, the order is P1's steps, P2's steps, then A's components,
    /// features and mates.
    /// </summary>
    static void PlanVideoDocument(ISldWorks sw, ReplayState state, IModelDoc2 doc, HashSet<string> visited,
        HashSet<string> ancestors, CancellationToken cancel) {
      cancel.ThrowIfCancellationRequested();
      string key = Path.GetFullPath(doc.GetPathName()) + "|" + doc.ConfigurationManager.ActiveConfiguration.Name;
      if (visited.Contains(key)) return;
      if (!ancestors.Add(key)) throw new InvalidOperationException("Cyclic assembly references cannot be replayed.");
      if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY) {
        ((IAssemblyDoc)doc).ResolveAllLightWeightComponents(false);
        IComponent2[] components = VideoComponents(doc, cancel);
        foreach (IComponent2 component in components) {
          cancel.ThrowIfCancellationRequested();
          string path = component.GetPathName(); string configuration = component.ReferencedConfiguration;
          // This check uses the component's referenced configuration, while the key inside the
          // recursive call uses the active configuration after VideoDocument switches to it; the
          // two agree when the switch succeeds.
          if (!visited.Contains(Path.GetFullPath(path) + "|" + configuration)) {
            int type = Path.GetExtension(path).Equals(".sldasm", StringComparison.OrdinalIgnoreCase)
              ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART;
            IModelDoc2 child = VideoDocument(sw, state, path, type, configuration);
            PlanVideoDocument(sw, state, child, visited, ancestors, cancel);
          }
        }
        // Component items are added only after all child documents are planned, so an assembly's
        // chapter follows the chapters of its parts.
        foreach (IComponent2 component in components) AddVideoItem(state, doc, new ReplayItem { Kind = "component", Name = component.Name2, Type = "Reference" });
        foreach (ReplayItem item in PartItems(doc, cancel)) AddVideoItem(state, doc, item);
        // Mates are taken only from MateGroup subfeatures whose type name starts with "Mate" and
        // that are not suppressed in the current configuration.
        for (IFeature feature = doc.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
          if (feature.GetTypeName2() == "MateGroup")
            for (IFeature mate = feature.GetFirstSubFeature() as IFeature; mate != null; mate = mate.GetNextSubFeature() as IFeature)
              if (!Suppressed(mate) && mate.GetTypeName2().StartsWith("Mate", StringComparison.Ordinal))
                AddVideoItem(state, doc, new ReplayItem { Kind = "mate", Name = mate.Name, Type = mate.GetTypeName2(), NativeId = mate.GetID() });
      } else {
        // A sketch used by several features is listed once, before the first feature that consumes
        // it. OwnerFeature records that feature so PrepareVideoChapter can roll back before it.
        var listedSketches = new HashSet<string>(StringComparer.Ordinal);
        foreach (ReplayItem item in PartItems(doc, cancel)) {
          // Keep the sketch insertion immediately before its first consuming
          // feature.
          IFeature consumer = FindVideoFeature(doc, item.Name);
          if (consumer != null) for (IFeature sub = consumer.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature) {
            string type = sub.GetTypeName2();
            if ((type == "ProfileFeature" || type == "3DProfileFeature") && listedSketches.Add(sub.Name))
              AddVideoItem(state, doc, new ReplayItem {
                Kind = "sketch", Name = sub.Name, Type = type, NativeId = sub.GetID(), OwnerFeature = item.Name
              });
          }
          AddVideoItem(state, doc, item);
        }
      }
      // The document leaves the ancestor path and is marked planned only after all its steps are
      // added.
      ancestors.Remove(key); visited.Add(key);
    }

    /// <summary>
    /// Holds the view for the given time while keeping SolidWorks in front. Each 50 ms tick
    /// refocuses the main window if needed, optionally rotates the view, and redraws once. Messages
    /// are pumped every 10 ms. A 1200 ms hold has 24 ticks, so an orbit turns 24 × 0.004 in total.
    /// </summary>
    static void VideoHold(IModelDoc2 doc, CancellationToken cancel, int milliseconds, bool orbit) {
      var stopwatch = Stopwatch.StartNew();
      int lastOrbitTick = -1;
      while (stopwatch.ElapsedMilliseconds < milliseconds) {
        cancel.ThrowIfCancellationRequested();
        // Exactly one visible change per 50-ms video tick.
        int tick = (int)(stopwatch.ElapsedMilliseconds / 50);
        if (tick != lastOrbitTick) {
          var viewWindow = new IntPtr(((IModelView)doc.ActiveView).GetViewHWndx64());
          IntPtr main = GetAncestor(viewWindow, 2);
          if (GetForegroundWindow() != main && !FocusWindow(main))
            throw new InvalidOperationException("Windows could not restore SolidWorks foreground control during recording.");
          if (orbit) ((IModelView)doc.ActiveView).RotateAboutCenter(0, 0.004);
          doc.GraphicsRedraw2(); lastOrbitTick = tick;
        }
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }

    /// <summary>
    /// Measures the client area of the view's top-level window in screen coordinates and finds its
    /// monitor index among all screens by device name. The region must lie wholly within that
    /// screen, otherwise recording is refused.
    /// </summary>
    static Rectangle VideoApplicationRegion(IModelDoc2 doc, out int monitor) {
      IModelView view = doc.ActiveView as IModelView;
      IntPtr viewWindow = new IntPtr(view.GetViewHWndx64());
      IntPtr main = GetAncestor(viewWindow, 2);
      VideoRect rectangle; VideoPoint origin = new VideoPoint();
      if (!GetClientRect(main, out rectangle) || !ClientToScreen(main, ref origin)) throw new InvalidOperationException("SolidWorks recording window is unavailable.");
      var region = new Rectangle(origin.X, origin.Y, rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top);
      var screen = Screen.FromHandle(main);
      monitor = Array.FindIndex(Screen.AllScreens, s => s.DeviceName == screen.DeviceName);
      if (monitor < 0 || !screen.Bounds.Contains(region)) throw new InvalidOperationException("Keep the SolidWorks window fully on one display while recording.");
      return region;
    }

    /// <summary>
    /// Expresses the region as fractions of its monitor's bounds. For example, on a 1920 by 1080
    /// screen at the origin, a region of (0, 0, 960, 540) gives x 0, y 0, width 0.5 and height 0.5.
    /// </summary>
    static object VideoViewport(IModelDoc2 doc, out int monitor) {
      Rectangle region = VideoApplicationRegion(doc, out monitor);
      Rectangle bounds = Screen.AllScreens[monitor].Bounds;
      return new {
        x = (double)(region.Left - bounds.Left) / bounds.Width,
        y = (double)(region.Top - bounds.Top) / bounds.Height,
        width = (double)region.Width / bounds.Width,
        height = (double)region.Height / bounds.Height
      };
    }

    /// <summary>
    /// Shows SolidWorks, restores the frame if it is minimized, takes the foreground, activates doc
    /// and confirms it by identity, then resets the view, zooms to fit and clears the selection.
    /// </summary>
    static void ActivateVideo(ISldWorks sw, IModelDoc2 doc) {
      sw.Visible = true;
      IFrame frame = sw.Frame() as IFrame;
      if (frame == null) throw new InvalidOperationException("SolidWorks frame is unavailable.");
      IntPtr window = new IntPtr(frame.GetHWndx64());
      if (IsIconic(window)) ShowWindow(window, 9);
      if (!FocusWindow(window)) throw new InvalidOperationException("Windows did not give SolidWorks foreground control for recording.");
      int error = 0;
      sw.ActivateDoc3(doc.GetTitle(), false, 0, ref error);
      if (error != 0 || Identity(sw.ActiveDoc) != Identity(doc)) throw new InvalidOperationException("Could not activate the protected replay view.");
      doc.ShowNamedView2("", 7);
      doc.ViewZoomtofit2();
      doc.ClearSelection2(true);
    }

    /// <summary>
    /// Throws when the named feature cannot be found anywhere in the tree.
    /// </summary>
    static IFeature VideoFeature(IModelDoc2 doc, ReplayItem item) {
      IFeature feature = FindVideoFeature(doc, item.Name);
      if (feature == null) throw new InvalidOperationException("Replay feature is missing: " + item.Name);
      return feature;
    }

    /// <summary>
    /// Searches top-level features and their subfeatures depth first for an exact name match and
    /// returns the first one found. The ID and name key stops any feature being visited twice.
    /// </summary>
    static IFeature FindVideoFeature(IModelDoc2 doc, string name) {
      var visited = new HashSet<string>(StringComparer.Ordinal);
      Func<IFeature, IFeature> find = null;
      find = f => {
        if (f == null || !visited.Add(f.GetID() + ":" + f.Name)) return null;
        if (f.Name == name) return f;
        for (IFeature sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature) {
          IFeature result = find(sub);
          if (result != null) return result;
        }
        return null;
      };
      for (IFeature root = doc.FirstFeature() as IFeature; root != null; root = root.GetNextFeature() as IFeature) {
        IFeature result = find(root);
        if (result != null) return result;
      }
      return null;
    }

    /// <summary>
    /// Puts a document into its state just before the item first. A part is rolled back to before
    /// the sketch's owner feature or the item itself. For an assembly, every item of the same
    /// chapter is walked from last to first: components and features earlier than first are shown
    /// or unsuppressed, and the rest are hidden or suppressed.
    /// </summary>
    static void PrepareVideoChapter(IModelDoc2 doc, ReplayState state, ReplayItem first) {
      if (doc.GetType() == (int)swDocumentTypes_e.swDocPART) {
        if (!doc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToBeforeFeature, first.OwnerFeature ?? first.Name))
          throw new InvalidOperationException("Could not roll the part back to the start of its next feature.");
      } else {
        var components = Components(doc);
        foreach (var item in state.Items.Where(i => i.DocumentPath == first.DocumentPath && i.Configuration == first.Configuration).Reverse()) {
          if (item.Kind == "component") {
            if (!components.TryGetValue(item.Name, out IComponent2 component)) throw new InvalidOperationException("Replay component is missing.");
            component.Visible = item.Sequence < first.Sequence
              ? (int)swComponentVisibilityState_e.swComponentVisible
              : (int)swComponentVisibilityState_e.swComponentHidden;
          } else if (!VideoFeature(doc, item).SetSuppression2(item.Sequence < first.Sequence
              ? (int)swFeatureSuppressionAction_e.swUnSuppressFeature : (int)swFeatureSuppressionAction_e.swSuppressFeature,
              (int)swInConfigurationOpts_e.swThisConfiguration, null))
            throw new InvalidOperationException("Could not prepare assembly feature " + item.Name);
        }
      }
      doc.GraphicsRedraw2();
    }

    /// <summary>
    /// Leaves any active sketch and clears the selection, then applies one step. A component is
    /// shown. A sketch is rolled to, selected and opened for editing, and stays in edit mode until
    /// the next step or the chapter end. A feature is rolled to in a part or unsuppressed in an
    /// assembly, is checked for rebuild errors (warnings pass), and has its profile sketches
    /// hidden.
    /// </summary>
    static void ApplyVideoItem(IModelDoc2 doc, ReplayItem item) {
      if (doc.GetActiveSketch2() != null) ExitVideoSketch(doc);
      doc.ClearSelection2(true);
      if (item.Kind == "component") {
        Dictionary<string, IComponent2> components = Components(doc);
        if (!components.TryGetValue(item.Name, out IComponent2 component)) throw new InvalidOperationException("Replay component is missing.");
        component.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
      } else if (item.Kind == "sketch") {
        if (!doc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature, item.Name))
          throw new InvalidOperationException("Could not advance to the construction sketch: " + item.Name);
        IFeature sketch = VideoFeature(doc, item);
        if (!sketch.Select2(false, 0)) throw new InvalidOperationException("Could not show the construction sketch.");
        doc.EditSketch();
        if (doc.GetActiveSketch2() == null)
          throw new InvalidOperationException("The construction sketch did not enter edit mode.");
        doc.ClearSelection2(true);
      } else {
        if (doc.GetType() == (int)swDocumentTypes_e.swDocPART) {
          if (!doc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToAfterFeature, item.Name))
            throw new InvalidOperationException("Could not advance the part through " + item.Name);
        } else if (!VideoFeature(doc, item).SetSuppression2((int)swFeatureSuppressionAction_e.swUnSuppressFeature,
            (int)swInConfigurationOpts_e.swThisConfiguration, null)) {
          throw new InvalidOperationException("Could not restore assembly feature " + item.Name);
        }
        IFeature feature = VideoFeature(doc, item);
        bool isWarning; int errorCode = feature.GetErrorCode2(out isWarning);
        if (errorCode != (int)swFeatureError_e.swFeatureErrorNone && !isWarning)
          throw new InvalidOperationException("Replay feature has a rebuild error: " + item.Name + " (" + errorCode + ")");
        // Hide the profile sketches consumed by the feature.
        for (IFeature child = feature.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
          if (child.GetTypeName2() == "ProfileFeature" || child.GetTypeName2() == "3DProfileFeature") {
            child.Select2(false, 0); doc.BlankSketch();
          }
        doc.ClearSelection2(true);
      }
      doc.GraphicsRedraw2();
    }

    /// <summary>
    /// Items with the same document path and configuration belong to one chapter.
    /// </summary>
    static string VideoChapterKey(ReplayItem item) { return item.DocumentPath + "|" + item.Configuration; }

    /// <summary>
    /// Ends a chunk before a chapter it would cut, unless that chapter starts at the offset or is
    /// longer than the chunk. With chapters [A,A,B,B,B,C], offset 0 and count 4: end is 4 and cuts
    /// B, start walks back to 2 and newEnd reaches 5, and since 5 − 2 ≤ 4 it returns 2. With offset
    /// 2 and count 2, start reaches the offset, so it returns 4.
    /// </summary>
    internal static int VideoChunkEnd(IList<string> chapters, int offset, int count) {
      int end = Math.Min(chapters.Count, offset + count);
      // When the chunk reaches the last item, or its last item and the next item differ in
      // chapter, no chapter is cut.
      if (end == chapters.Count || chapters[end - 1] != chapters[end]) return end;
      int start = end - 1;
      while (start > offset && chapters[start - 1] == chapters[end]) start--;
      // End the chunk before a chapter it would cut, unless that chapter
      // begins at the offset or is longer than one chunk by itself.
      int newEnd = end;
      while (newEnd < chapters.Count && chapters[newEnd] == chapters[end]) newEnd++;
      if (start <= offset || newEnd - start > count) return end;
      return start;
    }

    /// <summary>
    /// Leaves sketch edit mode by toggling the matching insert command, 3D or 2D; it does nothing
    /// when no sketch is active.
    /// </summary>
    static void ExitVideoSketch(IModelDoc2 doc) {
      ISketch sketch = doc.GetActiveSketch2() as ISketch;
      if (sketch == null) return;
      if (sketch.Is3D()) doc.Insert3DSketch2(true);
      else doc.SketchManager.InsertSketch(true);
    }

    /// <summary>
    /// Handles four phases. plan makes the copy and the ordered step list. record captures up to
    /// twenty steps into one local clip. finish requires every step done. cancel ends the replay at
    /// any offset. As in Execute, the finally restores documents, directories and the window
    /// placement, and deletes state on failure or at finish and cancel.
    /// </summary>
    public static object VideoExecute(ISldWorks sw, Settings settings, Dictionary<string, object> args, CancellationToken cancel) {
      if (sw == null) throw new InvalidOperationException("Open SolidWorks before creating a build video.");
      string phase = Json.Str(args, "phase", "");
      if (!new[] { "plan", "record", "finish", "cancel" }.Contains(phase)) throw new ArgumentException("Invalid build video phase.");
      var request = Parse(settings, args);
      // plan must be a starting request, with offset 0 and no replay_id, and every other phase
      // must carry a replay_id.
      if (phase == "plan" != request.Starting) throw new ArgumentException("A build video must begin with a new protected plan.");
      // With no locator there is nothing left to delete, so cancel reports success without loading
      // any state.
      if (phase == "cancel" && !File.Exists(LocatorPath(request.ReplayId))) return new { canceled = true };
      // Record chunks are limited to twenty, below the general limit of 40.
      if (phase == "record" && request.Count > 20) throw new ArgumentException("Record at most twenty features per video chunk.");
      LocalVideoCapture capture = null;
      ReplayState state = null;
      // Here "discardState" means the prepared state should be deleted. It starts true so that any
      // exception removes the protected copy. Each successful phase clears it, and finish or
      // cancel force deletion through endsReplay.
      bool discardState = true;
      bool endsReplay = phase == "finish" || phase == "cancel";
      var working = sw.ActiveDoc as IModelDoc2;
      string workingIdentity = Identity(working);
      string previousWorkingDirectory = sw.GetCurrentWorkingDirectory();
      string previousBridgeDirectory = Directory.GetCurrentDirectory();
      if (!Directory.Exists(previousWorkingDirectory)) previousWorkingDirectory = Path.GetDirectoryName(request.SourcePath);
      var openDocumentsBefore = OpenDocumentStates(sw);
      IntPtr foreground = GetForegroundWindow();

      // The main window's placement is saved before any work so the finally can put it back.
      var sldWindow = sw.Frame() as IFrame;
      var mainWindow = sldWindow == null ? IntPtr.Zero : new IntPtr(sldWindow.GetHWndx64());
      var placement = new VideoPlacement { Length = Marshal.SizeOf(typeof(VideoPlacement)) };
      bool placementStored = mainWindow != IntPtr.Zero && GetWindowPlacement(mainWindow, ref placement);
      try {
        // cancel passes false for offset checking, so it is accepted at any next_offset.
        state = request.Starting ? Start(sw, settings, request, cancel, true) : Continue(settings, request, phase != "cancel");
        if (phase != "plan" && !state.Video) throw new InvalidOperationException("This replay was not prepared for continuous video.");
        if (phase == "plan") {
          state.Video = true;
          var planned = VideoDocument(sw, state, state.CopyPath, state.DocumentType, state.Configuration);
          state.Items.Clear();
          PlanVideoDocument(sw, state, planned, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase), cancel);
          ValidateItemCount(state.Items.Count);
          // Digests are computed for every inventory file here, so each later VerifySourceFiles
          // compares the contents of every reference as well as its size and time.
          foreach (var file in state.SourceFiles) file.Digest = SharedDigest(file.Path);
          // Activating the view and measuring its viewport here fails early if the window cannot
          // be recorded, and yields the monitor index to report.
          ActivateVideo(sw, planned); int plannedMonitor; VideoViewport(planned, out plannedMonitor);
          Json.Atomic(ManifestPath(state.ReplayDirectory), state);
          VerifySourceFiles(state); discardState = false;
          // Hashes sorted lowercase path=digest lines plus the configuration. When references were
          // unsaved, the replay id is added too, so such a plan never shares a hash with another.
          string inventory = Json.Hash(string.Join("\n", state.SourceFiles.OrderBy(s => s.Path, StringComparer.OrdinalIgnoreCase).Select(s => s.Path.ToLowerInvariant() + "=" + s.Digest).ToArray()) + "\n" + state.Configuration + (state.UnsavedReferences ? "\nunsaved=" + state.ReplayId : ""));
          return new { replay_id = state.ReplayId, total = state.Items.Count, next_offset = 0,
            chapter_count = state.Items.Select(i => i.DocumentPath + "|" + i.Configuration).Distinct().Count(),
            monitor = plannedMonitor, local_streaming = true, inventory_hash = inventory, max_chunk = 20, unsaved_references = state.UnsavedReferences };
        }
        // finish needs every item recorded, while cancel is accepted at any point. Both end the
        // replay through endsReplay.
        if (phase == "finish" || phase == "cancel") {
          if (phase == "finish" && state.NextOffset != state.Items.Count) throw new InvalidOperationException("The build video has not reached its final feature.");
          VerifySourceFiles(state); discardState = false;
          return new { complete = state.NextOffset == state.Items.Count, canceled = phase == "cancel" };
        }
        // Earlier clips are removed so only this chunk's capture is in the folder. The name holds
        // the offset in four digits, for example capture-0007.avi for offset 7.
        string workingDirectory = Path.Combine(state.ReplayDirectory, "video-clips");
        Directory.CreateDirectory(workingDirectory);
        foreach (string path in Directory.GetFiles(workingDirectory, "*.avi")) File.Delete(path);
        string videoPath = Path.Combine(workingDirectory, "capture-" + request.Offset.ToString("D4") + ".avi");
        var steps = new List<object>();
        IModelDoc2 open = null;
        string chapterKey = ""; int monitor = 0;
        var chapterKeys = state.Items.Select(VideoChapterKey).ToList();
        // chunkEnd may be earlier than Offset plus Count so the chunk does not split a chapter.
        int chunkEnd = VideoChunkEnd(chapterKeys, request.Offset, request.Count);
        for (int index = request.Offset; index < chunkEnd; index++) {
          cancel.ThrowIfCancellationRequested();
          var item = state.Items[index];
          // If recording runs past its time budget, return the progress already
          // captured and resume from the next persisted item.
          if (capture != null && capture.Elapsed > 150.0) { chunkEnd = index; break; }
          string key = item.DocumentPath + "|" + item.Configuration;
          // On a chapter change, the previous document leaves sketch editing and a part is rolled
          // to its end. The new document is then opened, activated and prepared, and held 300 ms
          // before its first step.
          if (chapterKey != key) {
            if (open != null) ExitVideoSketch(open);
            if (open != null && open.GetType() == (int)swDocumentTypes_e.swDocPART) open.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, "");
            open = VideoDocument(sw, state, item.DocumentPath, item.DocumentType, item.Configuration);
            ActivateVideo(sw, open);
            PrepareVideoChapter(open, state, item);
            VideoHold(open, cancel, 300, false);
            chapterKey = key;
          }
          Rectangle region = VideoApplicationRegion(open, out monitor);
          // The capture starts lazily at the first item, using that item's monitor and region.
          // Every later item passes its own region to ValidateRegion.
          if (capture == null) { capture = new LocalVideoCapture(videoPath, monitor, region, cancel); capture.Start(); }
          capture.ValidateRegion(monitor, region);
          var viewport = new { x = 0.0, y = 0.0, width = 1.0, height = 1.0 };
          // firstInChapter and lastInChapter set the hold lengths. A chapter of three features
          // holds 850 + 800, 250 + 800 and 250 + 1200 ms, and orbits during the final hold unless
          // the last item is a sketch.
          bool firstInChapter = index == 0 || state.Items[index - 1].DocumentPath != item.DocumentPath || state.Items[index - 1].Configuration != item.Configuration;
          double start = VideoTime();
          VideoHold(open, cancel, firstInChapter ? 850 : 250, false);
          ApplyVideoItem(open, item);
          bool lastInChapter = index + 1 == state.Items.Count || state.Items[index + 1].DocumentPath != item.DocumentPath || state.Items[index + 1].Configuration != item.Configuration;
          VideoHold(open, cancel, lastInChapter ? 1200 : 800, lastInChapter && item.Kind != "sketch");
          // start and end are seconds since the Unix epoch. edit_session is true when a sketch is
          // left open in edit mode for the step.
          steps.Add(new { sequence = item.Sequence, chapter = item.Chapter, label = VideoName(item.Name, state), kind = item.Kind, start, end = VideoTime(), viewport, monitor = monitor, edit_session = open.GetActiveSketch2() != null });
        }
        // The last document leaves sketch editing and a part is rolled to its end, so closing it
        // in Restore starts from the full model.
        if (open != null) ExitVideoSketch(open);
        if (open != null && open.GetType() == (int)swDocumentTypes_e.swDocPART) open.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, "");
        // Capture is null only when the chunk is empty (a record at the final offset).
        object video = capture == null ? null : capture.Finish();
        // The manifest is written before the source check. If the check throws, the discardState flag
        // stays true and the whole state is deleted anyway.
        state.NextOffset = chunkEnd; Json.Atomic(ManifestPath(state.ReplayDirectory), state);
        // Recording finished and the source is unchanged, so the state is kept for the next chunk.
        VerifySourceFiles(state); discardState = false;
        return new { replay_id = state.ReplayId, total = state.Items.Count, next_offset = chunkEnd, complete = chunkEnd == state.Items.Count, steps = steps.ToArray(), video };
      } finally {
        // Nested finally blocks make each stage run even if an earlier one throws: dispose the
        // capture, restore the documents and check them, restore the window, then delete the
        // state.
        try {
          if (capture != null) capture.Dispose();
        } finally {
          try {
            Restore(sw, working, workingIdentity, foreground, state == null ? request.ReplayDirectory : state.ReplayDirectory, previousWorkingDirectory, previousBridgeDirectory);
            VerifyOpenDocuments(sw, openDocumentsBefore);
          } finally {
            try {
              // Restore SolidWorks' pre-run window placement and give it back
              // the foreground.
              if (placement.ShowCommand == 2 || placement.ShowCommand == 6 || placement.ShowCommand == 7)
                placement.ShowCommand = 9; // restore if the app was minimized
              // Placement is restored only when it was read successfully at the start.
              if (placementStored && !SetWindowPlacement(mainWindow, ref placement))
                throw new InvalidOperationException("Could not restore the SolidWorks window placement.");
              sw.Visible = true;
              if (mainWindow != IntPtr.Zero && IsWindow(mainWindow)) FocusWindow(mainWindow);
            } finally {
              if (discardState || endsReplay) DeleteState(state ?? new ReplayState { ReplayId = request.ReplayDirectory == "" ? null : request.ReplayId, ReplayDirectory = request.ReplayDirectory });
            }
          }
        }
      }
    }
  }
}
