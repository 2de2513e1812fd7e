// Stand-in for SOLIDWORKS sketches, their line, arc and spline segments, points and contours (see Document.cs for
// the text format). A deleted segment keeps its object, so undo brings back the same entity.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn {
  sealed class Sketch : ISketch {
    internal Feature Feature;
    internal bool ThreeD;
    internal readonly List<Segment> All = new List<Segment>();

    internal void Add(Entry entry) {
      string kind = entry.Tokens[0];
      Segment segment;
      if (kind == "line") segment = new Line { Start = new SketchPoint(entry.Number(1), entry.Number(2)), End = new SketchPoint(entry.Number(3), entry.Number(4)) };
      else if (kind == "circle") {
        double radius = entry.Number(3);
        if (radius <= 0) throw new FormatException("Line " + entry.Line + ": a circle needs a positive radius.");
        var center = new SketchPoint(entry.Number(1), entry.Number(2));
        var start = new SketchPoint(center.X + radius, center.Y);
        segment = new Arc { Center = center, Start = start, End = start, Circle = true };
      } else if (kind == "spline") segment = new Spline { Start = new SketchPoint(entry.Number(1), entry.Number(2)), End = new SketchPoint(entry.Number(3), entry.Number(4)) };
      else segment = new Arc { Center = new SketchPoint(entry.Number(1), entry.Number(2)), Start = new SketchPoint(entry.Number(3), entry.Number(4)),
        End = new SketchPoint(entry.Number(5), entry.Number(6)) };
      segment.Sketch = this; segment.Number = All.Count + 1; segment.Construction = entry.Has("construction");
      All.Add(segment);
    }

    IEnumerable<Segment> Live() { return All.Where(s => !s.Deleted); }
    public bool Is3D() { return ThreeD; }
    public object GetSketchSegments() { return Live().ToArray<object>(); }

    /// <summary>Non-construction segments joined at shared endpoints (within 1e-8) form one contour; it is
    /// closed when every joint has exactly two segment ends (a circle closes on itself).</summary>
    public object GetSketchContours() {
      List<Segment> segments = Live().Where(s => !s.Construction).ToList();
      var joints = new List<SketchPoint>();
      var ends = segments.Select(s => new[] { s.Start, s.End }.Select(p => {
        int index = joints.FindIndex(j => Math.Abs(j.X - p.X) < 1e-8 && Math.Abs(j.Y - p.Y) < 1e-8);
        if (index < 0) { joints.Add(p); index = joints.Count - 1; }
        return index;
      }).ToArray()).ToList();
      var group = Enumerable.Range(0, segments.Count).ToArray();
      Func<int, int> find = null;
      find = i => group[i] == i ? i : (group[i] = find(group[i]));
      for (int a = 0; a < segments.Count; a++)
        for (int b = a + 1; b < segments.Count; b++)
          if (ends[a].Intersect(ends[b]).Any()) group[find(a)] = find(b);
      return Enumerable.Range(0, segments.Count).GroupBy(find).Select(members => {
        var degree = members.SelectMany(i => ends[i]).GroupBy(j => j).Select(j => j.Count());
        return new Contour { Segments = members.Select(i => segments[i]).ToArray(), Closed = degree.All(d => d == 2) };
      }).ToArray<object>();
    }
  }

  sealed class Contour : ISketchContour {
    internal Segment[] Segments;
    internal bool Closed;
    public bool IsClosed() { return Closed; }
    public object GetSketchSegments() { return Segments.ToArray<object>(); }
  }

  sealed class SketchPoint : ISketchPoint {
    public SketchPoint(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Z { get { return 0; } }
  }

  abstract class Segment : ISketchSegment {
    internal Sketch Sketch;
    internal int Number;
    internal bool Construction, Deleted;
    internal SketchPoint Start, End;

    public bool ConstructionGeometry { get { return Construction; } }
    /// <summary>0 line, 1 arc, 3 spline.</summary>
    int ISketchSegment.GetType() { return this is Line ? 0 : this is Arc ? 1 : 3; }
    public object GetID() { return new[] { Sketch.Feature.Id, Number }; }
    public ISketch GetSketch() { return Sketch; }
    public abstract double GetLength();
    /// <summary>The straight distance from start to end.</summary>
    protected double Chord() { return Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y)); }
    public bool Select4(bool append, object data) {
      if (Deleted) return false;
      List<object> selection = Sketch.Feature.Doc.Selection;
      if (!append) selection.Clear();
      if (!selection.Contains(this)) selection.Add(this);
      return true;
    }
    public object GetStartPoint2() { return new SketchPoint(Start.X, Start.Y); }
    public object GetEndPoint2() { return new SketchPoint(End.X, End.Y); }
  }

  sealed class Line : Segment, ISketchLine {
    public override double GetLength() { return Chord(); }
  }

  /// <summary>A spline known by its two ends only; its length is the chord's.</summary>
  sealed class Spline : Segment {
    public override double GetLength() { return Chord(); }
  }

  sealed class Arc : Segment, ISketchArc {
    internal SketchPoint Center;
    internal bool Circle;
    public int IsCircle() { return Circle ? 1 : 0; }
    public object GetCenterPoint2() { return new SketchPoint(Center.X, Center.Y); }
    public double GetRadius() { return Math.Sqrt((Start.X - Center.X) * (Start.X - Center.X) + (Start.Y - Center.Y) * (Start.Y - Center.Y)); }
    /// <summary>Radius times the angle swept counterclockwise from start to end.</summary>
    public override double GetLength() {
      if (Circle) return 2 * Math.PI * GetRadius();
      double sweep = Math.Atan2(End.Y - Center.Y, End.X - Center.X) - Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);
      if (sweep <= 0) sweep += 2 * Math.PI;
      return GetRadius() * sweep;
    }
  }
}
