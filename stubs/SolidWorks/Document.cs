// Stand-in for SOLIDWORKS part and assembly documents (.sldprt / .sldasm) in a plain text format of this
// stand-in's own (README, "stubs/SolidWorks"). One line per entity, nesting by indentation, '#' starts a
// comment, a token with spaces is written in double quotes:
//   part | assembly                                  first line: the document type
//   configuration <name>                             the first one is active
//   feature <type> <name> [suppressed] [ice] [error <code>] [warning]
//   sketch <name> [3d] [suppressed] [error <code>] [warning]     a ProfileFeature (3DProfileFeature)
//     line <x1> <y1> <x2> <y2> [construction]                    segments, in sketch coordinates
//     arc <cx> <cy> <sx> <sy> <ex> <ey> [construction]           counterclockwise from start to end
//     circle <cx> <cy> <r> [construction]
//   component <name> <file> [config <configuration>] [suppressed] [hidden]   assembly: a Reference feature
// A feature or sketch indented under a feature is its subfeature (a MateGroup holds Mate... features).
// Contours are found from the segments: segments joined at their endpoints form one contour, closed when
// every joint meets exactly two segment ends. The document holds rollback, suppression, visibility,
// configuration, selection, sketch edit mode and undo of sketch deletions in memory; nothing is saved
// back to a file except the Pack and Go copies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn {
  sealed class Entry {
    public int Indent, Line;
    public string[] Tokens;
    public string Flag(string name) { int i = Array.IndexOf(Tokens, name, 1); return i < 0 ? null : i + 1 < Tokens.Length ? Tokens[i + 1] : ""; }
    public bool Has(string name) { return Array.IndexOf(Tokens, name, 1) >= 0; }
    public double Number(int index) {
      double value;
      if (index >= Tokens.Length || !double.TryParse(Tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        throw new FormatException("Line " + Line + ": a number is expected.");
      return value;
    }
  }

  static class Format {
    internal static List<Entry> Read(string path) {
      var entries = new List<Entry>();
      string[] lines = File.ReadAllLines(path);
      for (int i = 0; i < lines.Length; i++) {
        string text = lines[i];
        var tokens = Tokens(text);
        if (tokens.Count == 0) continue;
        entries.Add(new Entry { Indent = text.Length - text.TrimStart().Length, Line = i + 1, Tokens = tokens.ToArray() });
      }
      return entries;
    }

    static List<string> Tokens(string text) {
      var tokens = new List<string>();
      for (int i = 0; i < text.Length;) {
        if (char.IsWhiteSpace(text[i])) { i++; continue; }
        if (text[i] == '#') break;
        if (text[i] == '"') {
          int end = text.IndexOf('"', i + 1);
          if (end < 0) throw new FormatException("Unterminated quote: " + text);
          tokens.Add(text.Substring(i + 1, end - i - 1)); i = end + 1;
        } else {
          int start = i;
          while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
          tokens.Add(text.Substring(start, i - start));
        }
      }
      return tokens;
    }

    internal static string Line(int indent, IEnumerable<string> tokens) {
      return new string(' ', indent) + string.Join(" ", tokens.Select(t => t.Length == 0 || t.Any(char.IsWhiteSpace) || t.Contains('#') ? "\"" + t + "\"" : t));
    }

    /// <summary>A component's file: relative to the folder of the document that names it.</summary>
    internal static string Resolve(string document, string file) {
      return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(document), file.Replace('\\', '/')));
    }
  }

  sealed class Configuration : IConfiguration {
    public string Name { get; internal set; }
  }

  class Document : IModelDoc2, IModelDocExtension, IConfigurationManager, IFeatureManager, ISketchManager, ISelectionMgr, IModelView {
    const int SegmentDeleted = 4, SegmentUnknown = 1;
    internal readonly StandInApplication App;
    internal readonly string FullPath;
    readonly int type;
    internal readonly List<Feature> Features = new List<Feature>();
    internal readonly List<Component> Components = new List<Component>();
    readonly List<Configuration> configurations = new List<Configuration>();
    internal readonly List<object> Selection = new List<object>();
    readonly Stack<List<Segment>> undo = new Stack<List<Segment>>();
    List<Segment> recording;
    Configuration configuration;
    Sketch activeSketch;
    int rollback = -1;
    internal bool Dirty;

    protected Document(StandInApplication app, string path, int documentType) { App = app; FullPath = path; type = documentType; }

    internal static Document Open(StandInApplication app, string path) {
      List<Entry> entries = Format.Read(path);
      string header = entries.Count == 0 ? "" : entries[0].Tokens[0];
      Document doc = header == "part" ? new Document(app, path, 1) : header == "assembly" ? new Assembly(app, path) : null;
      if (doc == null) throw new FormatException("The first line must be part or assembly.");
      var stack = new List<KeyValuePair<int, Feature>>();
      int id = 0;
      foreach (Entry entry in entries.Skip(1)) {
        string kind = entry.Tokens[0];
        while (stack.Count > 0 && stack[stack.Count - 1].Key >= entry.Indent) stack.RemoveAt(stack.Count - 1);
        Feature parent = stack.Count == 0 ? null : stack[stack.Count - 1].Value;
        if (kind == "configuration" && entry.Tokens.Length > 1) { doc.configurations.Add(new Configuration { Name = entry.Tokens[1] }); continue; }
        if (kind == "line" || kind == "arc" || kind == "circle" || kind == "spline") {
          if (parent == null || parent.Sketch == null) throw new FormatException("Line " + entry.Line + ": a segment belongs under a sketch.");
          parent.Sketch.Add(entry);
          continue;
        }
        var feature = new Feature { Doc = doc, Parent = parent, Id = ++id, Suppressed = entry.Has("suppressed"), Ice = entry.Has("ice"), Warning = entry.Has("warning") };
        int code; if (int.TryParse(entry.Flag("error"), out code)) feature.Error = code;
        if (kind == "feature" && entry.Tokens.Length > 2) { feature.Type = entry.Tokens[1]; feature.Name = entry.Tokens[2]; }
        else if (kind == "sketch" && entry.Tokens.Length > 1) {
          feature.Name = entry.Tokens[1];
          feature.Sketch = new Sketch { Feature = feature, ThreeD = entry.Has("3d") };
          feature.Type = feature.Sketch.ThreeD ? "3DProfileFeature" : "ProfileFeature";
        } else if (kind == "component" && entry.Tokens.Length > 2 && doc is Assembly && parent == null) {
          feature.Type = "Reference"; feature.Name = entry.Tokens[1];
          feature.Component = Component.From(doc, null, entry, path, 0);
          doc.Components.Add(feature.Component);
        } else throw new FormatException("Line " + entry.Line + ": unknown entry " + kind + ".");
        (parent == null ? doc.Features : parent.Children).Add(feature);
        stack.Add(new KeyValuePair<int, Feature>(entry.Indent, feature));
      }
      if (doc.configurations.Count == 0) doc.configurations.Add(new Configuration { Name = "Default" });
      doc.configuration = doc.configurations[0];
      return doc;
    }

    /// <summary>Every feature and subfeature in history order: a feature's subfeatures come before it.</summary>
    internal IEnumerable<Feature> History() {
      Func<Feature, IEnumerable<Feature>> walk = null;
      walk = feature => feature.Children.SelectMany(walk).Concat(new[] { feature });
      return Features.SelectMany(walk);
    }

    public IModelDocExtension Extension { get { return this; } }
    public IConfigurationManager ConfigurationManager { get { return this; } }
    public IFeatureManager FeatureManager { get { return this; } }
    public ISketchManager SketchManager { get { return this; } }
    public object SelectionManager { get { return this; } }
    public object ActiveView { get { return this; } }
    public IConfiguration ActiveConfiguration { get { return configuration; } }
    public bool ShowFeatureErrorDialog { get; set; } = true;
    public string GetPathName() { return FullPath; }
    public string GetTitle() { return Path.GetFileName(FullPath); }
    public bool GetSaveFlag() { App.Live(); return Dirty; }
    int IModelDoc2.GetType() { return type; }
    public object FirstFeature() { App.Live(); return Features.FirstOrDefault(); }
    /// <summary>
    /// These view calls change no view state in this stub, unlike SOLIDWORKS, which reorients,
    /// zooms or redraws the active view.
    /// </summary>
    public void ShowNamedView2(string name, int view) { App.Live(); }
    public void ViewZoomtofit2() { App.Live(); }
    public void GraphicsRedraw2() { App.Live(); }
    public bool SaveBMP(string file, int width, int height) { App.Live(); return StandInApplication.WriteBitmap(file, width, height); }
    /// <summary>
    /// Nothing is rebuilt and true is always returned, unlike SOLIDWORKS, which rebuilds the model
    /// and returns false when the rebuild fails.
    /// </summary>
    public bool ForceRebuild3(bool topOnly) { App.Live(); return true; }
    public bool ShowConfiguration2(string name) {
      App.Live();
      Configuration found = configurations.FirstOrDefault(c => c.Name == name);
      if (found != null) configuration = found;
      return found != null;
    }
    public void ClearSelection2(bool all) { Selection.Clear(); }
    public object GetActiveSketch2() { return activeSketch; }
    public ISketch ActiveSketch { get { return activeSketch; } }

    /// <summary>Enters edit mode of the selected sketch feature.</summary>
    public void EditSketch() {
      App.Live();
      Feature feature = Selection.OfType<Feature>().FirstOrDefault(f => f.Sketch != null);
      if (feature != null) activeSketch = feature.Sketch;
    }
    public void InsertSketch(bool updateEditRebuild) { App.Live(); if (activeSketch != null && !activeSketch.ThreeD) activeSketch = null; }
    public void Insert3DSketch2(bool exitWithoutRebuild) { App.Live(); if (activeSketch != null && activeSketch.ThreeD) activeSketch = null; }
    public void BlankSketch() { App.Live(); foreach (Feature feature in Selection.OfType<Feature>().Where(f => f.Sketch != null)) feature.Blanked = true; }

    /// <summary>The bar stays where it is when the feature is not found.</summary>
    public bool EditRollback(int position, string featureName) {
      App.Live();
      if (position == 1) { rollback = -1; return true; }
      int index = History().ToList().FindIndex(f => f.Name == featureName);
      if (index < 0 || (position != 2 && position != 3)) return false;
      rollback = position == 2 ? index + 1 : index;
      return true;
    }

    /// <summary>
    /// The mark argument is ignored here and in GetSelectedObject6, so every selected object
    /// counts, unlike SOLIDWORKS, which counts only objects with the given mark unless the mark is
    /// -1.
    /// </summary>
    public int GetSelectedObjectCount2(int mark) { return Selection.Count; }
    public object GetSelectedObject6(int index, int mark) { return index >= 1 && index <= Selection.Count ? Selection[index - 1] : null; }
    public long GetViewHWndx64() { return App.View.ToInt64(); }
    public void RotateAboutCenter(double xAngle, double yAngle) { App.Live(); }

    public PackAndGo GetPackAndGo() { App.Live(); return new PackAndGoSet(this); }
    public object SavePackAndGo(PackAndGo packAndGo) { App.Live(); return ((PackAndGoSet)packAndGo).Save(); }

    /// <summary>Sketch segments only: "segment:&lt;sketch feature id&gt;:&lt;segment number&gt;".</summary>
    public object GetPersistReference3(object entity) {
      var segment = entity as Segment;
      if (segment == null || segment.Sketch.Feature.Doc != this) return null;
      return Encoding.ASCII.GetBytes("segment:" + segment.Sketch.Feature.Id + ":" + segment.Number);
    }

    /// <summary>Status 0 for a live segment, 4 for a deleted one (and no object), 1 for anything else.</summary>
    public object GetObjectByPersistReference3(object persistId, out int status) {
      status = SegmentUnknown;
      var bytes = persistId as byte[];
      string[] parts = bytes == null ? new string[0] : Encoding.ASCII.GetString(bytes).Split(':');
      int id, number;
      if (parts.Length != 3 || parts[0] != "segment" || !int.TryParse(parts[1], out id) || !int.TryParse(parts[2], out number)) return null;
      Feature feature = History().FirstOrDefault(f => f.Id == id && f.Sketch != null);
      Segment segment = feature == null ? null : feature.Sketch.All.FirstOrDefault(s => s.Number == number);
      if (segment == null) return null;
      status = segment.Deleted ? SegmentDeleted : 0;
      return segment.Deleted ? null : segment;
    }

    public bool StartRecordingUndoObject() {
      if (recording != null) return false;
      recording = new List<Segment>();
      return true;
    }

    /// <summary>Closes the record: what was done since the start becomes one undo step, or, when
    /// discarded, stays a step per change.</summary>
    public bool FinishRecordingUndoObject2(string name, bool discard) {
      if (recording == null) return false;
      if (discard) foreach (Segment segment in recording) undo.Push(new List<Segment> { segment });
      else if (recording.Count > 0) undo.Push(recording);
      recording = null;
      return true;
    }

    /// <summary>Deletes the selected sketch segments; a selection holding anything else is refused.</summary>
    public bool DeleteSelection2(int options) {
      App.Live();
      List<Segment> doomed = Selection.OfType<Segment>().Where(s => !s.Deleted).ToList();
      if (doomed.Count == 0 || doomed.Count != Selection.Count) return false;
      foreach (Segment segment in doomed) segment.Deleted = true;
      Selection.Clear();
      Dirty = true;
      if (recording != null) recording.AddRange(doomed); else undo.Push(doomed);
      return true;
    }

    public bool EditUndo2(int steps) {
      App.Live();
      bool undone = false;
      for (int i = 0; i < steps && undo.Count > 0; i++, undone = true)
        foreach (Segment segment in undo.Pop()) segment.Deleted = false;
      return undone;
    }
  }

  sealed class Assembly : Document, IAssemblyDoc {
    internal Assembly(StandInApplication app, string path) : base(app, path, 2) {}

    public object GetComponents(bool topLevelOnly) {
      App.Live();
      Func<Component, IEnumerable<Component>> walk = null;
      walk = component => new[] { component }.Concat(component.Children.SelectMany(walk));
      return (topLevelOnly ? Components : Components.SelectMany(walk)).ToArray<object>();
    }

    /// <summary>
    /// Returns true without resolving anything, since components in this stub have no lightweight
    /// state, unlike SOLIDWORKS, which loads lightweight components fully.
    /// </summary>
    public bool ResolveAllLightWeightComponents(bool warnUser) { App.Live(); return true; }
  }

  sealed class Feature : IFeature {
    internal Document Doc;
    internal Feature Parent;
    internal readonly List<Feature> Children = new List<Feature>();
    internal string Type;
    internal int Id, Error;
    internal bool Suppressed, Ice, Warning, Blanked;
    internal Sketch Sketch;
    internal Component Component;

    public string Name { get; internal set; }
    public string GetTypeName2() { return Ice ? "ICE" : Type; }
    public string GetTypeName() { return Type; }
    public int GetID() { return Id; }
    public object GetNextFeature() { return Parent == null ? Next(Doc.Features) : null; }
    public object GetFirstSubFeature() { return Children.FirstOrDefault(); }
    public object GetNextSubFeature() { return Parent == null ? null : Next(Parent.Children); }
    Feature Next(List<Feature> siblings) { int i = siblings.IndexOf(this); return i + 1 < siblings.Count ? siblings[i + 1] : null; }
    public object GetSpecificFeature2() { return (object)Sketch ?? Component; }
    /// <summary>
    /// One value is returned whatever configurationOption and configurationNames ask for, unlike
    /// SOLIDWORKS, which returns one value per requested configuration.
    /// </summary>
    public object IsSuppressed2(int configurationOption, object configurationNames) {
      return new[] { Component != null ? Component.Suppressed : Suppressed };
    }
    /// <summary>Action 0 suppresses, 1 unsuppresses.</summary>
    public bool SetSuppression2(int action, int configurationOption, object configurationNames) {
      // The configuration option and names are ignored: suppression is one state for the whole
      // document here, where SOLIDWORKS applies it to the configurations asked for.
      Doc.App.Live();
      if (action != 0 && action != 1) return false;
      if (Suppressed != (action == 0)) { Suppressed = action == 0; Doc.Dirty = true; }
      return true;
    }
    public bool Select2(bool append, int mark) {
      if (!append) Doc.Selection.Clear();
      if (!Doc.Selection.Contains(this)) Doc.Selection.Add(this);
      return true;
    }
    public int GetErrorCode2(out bool isWarning) { isWarning = Warning; return Error; }
  }

  sealed class Component : IComponent2 {
    internal Document Owner;
    internal Component Parent;
    internal readonly List<Component> Children = new List<Component>();
    internal string File, Configuration;
    internal bool Suppressed;
    int visible;

    /// <summary>A component line of the document at path; a subassembly's own components become its
    /// children, read from its file.</summary>
    internal static Component From(Document owner, Component parent, Entry entry, string path, int depth) {
      var component = new Component { Owner = owner, Parent = parent, File = Format.Resolve(path, entry.Tokens[2]),
        Suppressed = entry.Has("suppressed"), visible = entry.Has("hidden") ? 0 : 1 };
      component.Name2 = parent == null ? entry.Tokens[1] : parent.Name2 + "/" + entry.Tokens[1];
      List<Entry> entries = System.IO.File.Exists(component.File) ? Format.Read(component.File) : new List<Entry>();
      Entry configuration = entries.FirstOrDefault(e => e.Tokens[0] == "configuration" && e.Tokens.Length > 1);
      component.Configuration = entry.Flag("config") ?? (configuration == null ? "Default" : configuration.Tokens[1]);
      if (depth < 16 && entries.Count > 0 && entries[0].Tokens[0] == "assembly")
        foreach (Entry child in entries.Where(e => e.Tokens[0] == "component" && e.Tokens.Length > 2))
          component.Children.Add(From(owner, component, child, component.File, depth + 1));
      return component;
    }

    public string Name2 { get; private set; }
    public string ReferencedConfiguration { get { return Configuration; } }
    public int Visible {
      get { return visible; }
      set { Owner.App.Live(); if (visible != value) { visible = value; Owner.Dirty = true; } }
    }
    public IComponent2 GetParent() { return Parent; }
    /// <summary>0 suppressed, 2 resolved.</summary>
    public int GetSuppression() { return Suppressed ? 0 : 2; }
    public object GetChildren() { return Children.ToArray<object>(); }
    public string GetPathName() { return File; }
  }

  sealed class PackAndGoSet : PackAndGo {
    readonly Document doc;
    string folder;
    public bool IncludeDrawings { get; set; }
    public bool IncludeSimulationResults { get; set; }
    public bool IncludeSuppressed { get; set; }
    public bool IncludeToolboxComponents { get; set; }
    public bool FlattenToSingleFolder { get; set; }
    public string AddSuffix { get; set; } = "";
    internal PackAndGoSet(Document document) { doc = document; }

    /// <summary>The document and every file its components reference, at any depth, the document first.</summary>
    List<string> Names() {
      var names = new List<string>();
      Action<string> visit = null;
      visit = path => {
        if (names.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
        names.Add(path);
        if (!path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) return;
        foreach (Entry entry in Format.Read(path).Where(e => e.Tokens[0] == "component" && e.Tokens.Length > 2 && (IncludeSuppressed || !e.Has("suppressed"))))
          visit(Format.Resolve(path, entry.Tokens[2]));
      };
      visit(doc.FullPath);
      return names;
    }

    /// <summary>Copies go flat into the folder, each named &lt;name&gt;&lt;suffix&gt;&lt;extension&gt;.</summary>
    string Target(string path) {
      return folder == null ? path : Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + AddSuffix + Path.GetExtension(path));
    }

    public bool GetDocumentNames(out object names) { names = Names().ToArray<object>(); return true; }
    public bool SetSaveToName(bool saveToOneFolder, string folder) {
      if (!saveToOneFolder || string.IsNullOrEmpty(folder)) return false;
      this.folder = Path.GetFullPath(folder);
      return true;
    }
    public bool GetDocumentSaveToNames(out object saveToNames, out object statuses) {
      List<string> names = Names();
      saveToNames = names.Select(Target).ToArray<object>();
      statuses = new int[names.Count];
      return true;
    }

    /// <summary>Writes each copy with its component references rewritten to the other copies. A copy
    /// that would land on its source or on an existing file is refused (status 1, 2 for a failed write);
    /// sources are only read.</summary>
    internal int[] Save() {
      List<string> names = Names();
      var targets = names.ToDictionary(n => n, Target, StringComparer.OrdinalIgnoreCase);
      var statuses = new int[names.Count];
      for (int i = 0; i < names.Count; i++) {
        string source = names[i], target = targets[source];
        if (folder == null || System.IO.File.Exists(target) || !System.IO.File.Exists(source)) { statuses[i] = 1; continue; }
        try {
          string[] lines = System.IO.File.ReadAllLines(source);
          foreach (Entry entry in Format.Read(source).Where(e => e.Tokens[0] == "component" && e.Tokens.Length > 2)) {
            string referenced;
            if (!targets.TryGetValue(Format.Resolve(source, entry.Tokens[2]), out referenced)) continue;
            entry.Tokens[2] = Path.GetFileName(referenced);
            lines[entry.Line - 1] = Format.Line(entry.Indent, entry.Tokens);
          }
          System.IO.File.WriteAllLines(target, lines);
        } catch (IOException) { statuses[i] = 2; }
      }
      return statuses;
    }
  }
}
