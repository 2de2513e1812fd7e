/*
 * Lists the circles and closed line-and-arc contours of one exactly named 2D sketch in a
 * SolidWorks document, and deletes whole inner contours from it with verification and rollback.
 * Inventory resolves the sketch, reports full circles and runs Contours. Contours groups
 * closed-contour segments by shared endpoints, samples them into polygons in one common plane, and
 * marks a contour inner when an odd number of larger polygons enclose it. Delete checks arguments,
 * document state, persistent references and contour completeness, then takes a caller checkpoint.
 * Inside one undo record it enters the sketch, re-checks, selects, deletes, leaves and rebuilds.
 * It then compares the result with the pre-edit inventory and feature errors; on failure it undoes
 * a finished record and reports whether the rollback verified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace SybeTo
{
    /// <summary>
    /// Holds only constants, nested data classes and static methods, so each call works from values
    /// it reads from the document at that moment. Persistent references, as base64 strings, are the
    /// entity handles that cross calls; COM identities are used only for comparisons inside one
    /// call.
    /// </summary>
    public static class SketchEditing
    {
        // Public enumerations: swSketchSEGMENTS_e and swPersistReferencedEntityStatus_e.
        private const int SketchArc = 1;
        private const int SketchLine = 0;
        private const int PersistReferenceOk = 0;
        private const int PersistReferenceDeleted = 4;
        private const int ShowErrorsEveryRebuildPreference = 77;
        /// <summary>
        /// A walk that collects this many features throws instead of returning, so name lookup and
        /// error comparison only run on a complete list; a document with exactly this many features
        /// also throws.
        /// </summary>
        private const int MaxFeatures = 4000;
        /// <summary>
        /// Sub-features nested deeper than this are skipped without error, unlike the feature-count
        /// limit.
        /// </summary>
        private const int MaxDepth = 64;
        /// <summary>
        /// Document type codes accepted by Delete; every other document type is rejected before any
        /// change.
        /// </summary>
        private const int PartDocument = 1;
        private const int AssemblyDocument = 2;
        /// <summary>
        /// Passed to ActivateDoc3 both when switching to the edited document and when switching
        /// back.
        /// </summary>
        private const int DontRebuildOnActivation = 1;
        private const int ActivationNoError = 0;
        /// <summary>
        /// Option value given to DeleteSelection2.
        /// </summary>
        private const int DeleteSelectionDefault = 0;
        /// <summary>
        /// The one sketch feature matched by name; Id is the feature ID compared after rebuilds to
        /// detect that the name now refers to a different feature.
        /// </summary>
        private sealed class SketchTarget
        {
            public IFeature Feature;
            public ISketch Sketch;
            public string Name;
            public int Id;
        }
        /// <summary>
        /// Per-segment snapshot: Reference is the base64 persistent reference exchanged with
        /// callers, Id the two-part sketch ID reported back, and ComIdentity the IUnknown value
        /// used to compare segment objects within this process.
        /// </summary>
        private sealed class SegmentState
        {
            public ISketchSegment Segment;
            public string Reference;
            public int[] Id;
            public long ComIdentity;
        }
        /// <summary>
        /// A closed-contour segment sampled as a polyline; Endpoints holds its first and last
        /// sample and drives the connectivity grouping.
        /// </summary>
        private sealed class SegmentGeometry
        {
            public ISketchSegment Segment;
            public List<Point3> Points;
            public Point3[] Endpoints;
        }
        private sealed class Point3
        {
            public double X, Y, Z;
            public Point3(double x, double y, double z) { X = x; Y = y; Z = z; }
        }
        private sealed class Point2
        {
            public double X, Y;
            public Point2(double x, double y) { X = x; Y = y; }
        }
        /// <summary>
        /// Result of contour analysis. SpacePoints is the ordered closed polygon in sketch
        /// coordinates without a repeated last point, and PlanePoints is the same polygon in the
        /// shared 2D frame. Min/Max form its bounding box in that frame, Depth counts the larger
        /// supported contours that enclose it, and Inner is true when that count is odd.
        /// </summary>
        private sealed class ContourState
        {
            public List<SegmentState> Segments;
            public List<Point3> SpacePoints;
            public List<Point2> PlanePoints;
            public bool Supported, Inner;
            public int Depth;
            public double Area, CentroidX, CentroidY;
            public Point3 Center;
            public double MinX, MinY, MaxX, MaxY;
        }

        /// <summary>
        /// Foreground window handle, captured before editing and compared after each step that
        /// could move focus.
        /// </summary>
        [DllImport("user32.dll")]
 private static extern IntPtr GetForegroundWindow();

 /// <summary>
 /// Tells whether the SolidWorks main window is minimized, which Delete requires.
 /// </summary>
 [DllImport("user32.dll")]
 private static extern bool IsIconic(IntPtr window);

 /// <summary>
 /// Returns the IUnknown pointer value for a COM object, or 0 for null. COM identity rules give one
 /// IUnknown per object, so two wrappers of the same object compare equal. The reference added by
 /// GetIUnknownForObject is released at once, and the number is only compared, never used as a
 /// pointer.
 /// </summary>
 private static long Identity(object value)
        {
            if (value == null) return 0;
            IntPtr unknown = Marshal.GetIUnknownForObject(value);
            try { return unknown.ToInt64(); } finally { Marshal.Release(unknown); }
        }

        /// <summary>
        /// False when either side is null, including when both are null, so a missing active sketch
        /// or document does not count as a match.
        /// </summary>
        private static bool Same(object left, object right)
        {
            return left != null && right != null && Identity(left) == Identity(right);
        }

        /// <summary>
        /// Collects top-level features and their nested sub-features depth first. The seen set
        /// skips a feature reached again through another path, and cancellation is checked at each
        /// visit. Once the count reaches MaxFeatures, further features are ignored and the method
        /// throws.
        /// </summary>
        private static List<IFeature> Features(IModelDoc2 doc, CancellationToken cancel)
        {
            var values = new List<IFeature>();
            var seen = new HashSet<long>();
            // Assigned null first so the lambda can call itself for sub-features.
            Action<IFeature, int> visit = null;
            visit = (feature, depth) =>
            {
                cancel.ThrowIfCancellationRequested();
                if (feature == null || depth > MaxDepth || values.Count >= MaxFeatures) return;
                if (!seen.Add(Identity(feature))) return;
                values.Add(feature);
                for (IFeature child = feature.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
                    visit(child, depth + 1);
            };
            // Top-level features start at depth 0; each sub-feature level adds one.
            for (IFeature feature = doc.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
                visit(feature, 0);
            if (values.Count >= MaxFeatures)
                throw new InvalidOperationException("Feature inventory is truncated; exact sketch editing is unavailable.");
            return values;
        }

        /// <summary>
        /// Matches feature names with ordinal comparison, so Sketch1 and sketch1 differ, and keeps
        /// only features whose specific feature is a sketch. Exactly one match is required. 3D
        /// sketches are rejected, and so are sketches with a nonzero error code.
        /// </summary>
        private static SketchTarget ResolveSketch(IModelDoc2 doc, string name, CancellationToken cancel)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name must be an exact nonempty sketch name.");
            var matches = new List<SketchTarget>();
            foreach (var feature in Features(doc, cancel))
            {
                if (!string.Equals(feature.Name, name, StringComparison.Ordinal)) continue;
                var sketch = feature.GetSpecificFeature2() as ISketch;
                if (sketch == null) continue;
                matches.Add(new SketchTarget { Feature = feature, Sketch = sketch, Name = feature.Name, Id = feature.GetID() });
            }
            if (matches.Count != 1) throw new ArgumentException(matches.Count == 0 ? "Sketch does not exist: " + name : "Sketch name is ambiguous: " + name);
            var target = matches[0];
            if (target.Sketch.Is3D()) throw new ArgumentException("3D sketches are not supported for exact contour editing.");
            bool isWarning;
            // Any nonzero code stops the command, whether or not isWarning is set.
            if (target.Feature.GetErrorCode2(out isWarning) != 0)
                throw new InvalidOperationException("Sketch has a SolidWorks rebuild error or warning and cannot be edited safely: " + name);
            return target;
        }

        /// <summary>
        /// Turns a COM variant array into object[]. A null or non-enumerable value gives an empty
        /// array, and strings are excluded because a string enumerates its characters.
        /// </summary>
        private static object[] Objects(object value)
        {
            if (value == null) return new object[0];
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string)) return enumerable.Cast<object>().ToArray();
            return new object[0];
        }

        private static List<ISketchSegment> Segments(ISketch sketch)
        {
            return Objects(sketch.GetSketchSegments()).OfType<ISketchSegment>().ToList();
        }

        /// <summary>
        /// Accepts a byte[] directly or converts each element of another array; Convert.ToByte
        /// throws for elements outside 0 to 255.
        /// </summary>
        private static byte[] Bytes(object value)
        {
            var bytes = value as byte[];
            if (bytes != null) return bytes;
            var enumerable = value as IEnumerable;
            if (enumerable == null || value is string) return new byte[0];
            return enumerable.Cast<object>().Select(Convert.ToByte).ToArray();
        }

        /// <summary>
        /// Same conversion for integer arrays such as the two-part segment ID.
        /// </summary>
        private static int[] Integers(object value)
        {
            var integers = value as int[];
            if (integers != null) return integers;
            var enumerable = value as IEnumerable;
            if (enumerable == null || value is string) return new int[0];
            return enumerable.Cast<object>().Select(Convert.ToInt32).ToArray();
        }

        /// <summary>
        /// Encodes the persistent reference as base64; this string is the entity_ref handed to
        /// callers and the key used in every reference set. An empty reference throws, so a segment
        /// never gets a blank key.
        /// </summary>
        private static string Reference(IModelDoc2 doc, object entity)
        {
            byte[] bytes = Bytes(doc.Extension.GetPersistReference3(entity));
            if (bytes.Length == 0) throw new InvalidOperationException("SolidWorks did not provide a persistent reference for a sketch entity.");
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Decodes and resolves a caller's entity_ref. The 8192-character cap is a cheap pre-check;
        /// the binding limit is 4096 decoded bytes, which base64 encodes in 5464 characters. The
        /// lookup must report status OK and yield a sketch segment, so a reference to a face or to
        /// a deleted entity fails with the same message.
        /// </summary>
        private static ISketchSegment ResolveReference(IModelDoc2 doc, string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 8192)
                throw new ArgumentException("Each entity_ref must be a persistent reference returned by sketch_entities.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(encoded); }
            catch (FormatException) { throw new ArgumentException("Each entity_ref must be valid base64 returned by sketch_entities."); }
            if (bytes.Length == 0 || bytes.Length > 4096)
                throw new ArgumentException("Each entity_ref must be a persistent reference returned by sketch_entities.");
            int status = -1;
            var segment = doc.Extension.GetObjectByPersistReference3(bytes, out status) as ISketchSegment;
            if (status != PersistReferenceOk || segment == null)
                throw new ArgumentException("A sketch entity reference is stale or does not exist in this document.");
            return segment;
        }

        /// <summary>
        /// Accepts only arc-type segments whose IsCircle reports 1. Everything else throws
        /// ArgumentException, which Inventory uses as its filter for full circles.
        /// </summary>
        private static ISketchArc Circle(ISketchSegment segment)
        {
            var arc = segment.GetType() == SketchArc ? segment as ISketchArc : null;
            if (arc == null || arc.IsCircle() != 1)
                throw new ArgumentException("Only complete circle sketch entities can be deleted by this command.");
            return arc;
        }

        /// <summary>
        /// Snapshots one segment. The ID must have exactly two parts, and Reference throws if
        /// SolidWorks gives no persistent reference.
        /// </summary>
        private static SegmentState State(IModelDoc2 doc, ISketchSegment segment)
        {
            int[] id = Integers(segment.GetID());
            if (id.Length != 2) throw new InvalidOperationException("SolidWorks did not provide the two-part sketch entity ID.");
            return new SegmentState { Segment = segment, Reference = Reference(doc, segment), Id = id, ComIdentity = Identity(segment) };
        }

        /// <summary>
        /// A null endpoint throws, so no sampling runs from a missing point.
        /// </summary>
        private static Point3 Point(ISketchPoint value)
        {
            if (value == null) throw new InvalidOperationException("SolidWorks did not provide a sketch segment endpoint.");
            return new Point3(value.X, value.Y, value.Z);
        }

        private static Point3 Add(Point3 left, Point3 right)
        { return new Point3(left.X + right.X, left.Y + right.Y, left.Z + right.Z); }

        private static Point3 Subtract(Point3 left, Point3 right)
        { return new Point3(left.X - right.X, left.Y - right.Y, left.Z - right.Z); }

        private static Point3 Scale(Point3 value, double scale)
        { return new Point3(value.X * scale, value.Y * scale, value.Z * scale); }

        private static double Dot(Point3 left, Point3 right)
        { return left.X * right.X + left.Y * right.Y + left.Z * right.Z; }

        private static Point3 Cross(Point3 left, Point3 right)
        {
            return new Point3(left.Y * right.Z - left.Z * right.Y,
                left.Z * right.X - left.X * right.Z,
                left.X * right.Y - left.Y * right.X);
        }

        private static double Length(Point3 value)
        { return Math.Sqrt(Dot(value, value)); }

        private static double Distance(Point3 left, Point3 right)
        { return Length(Subtract(left, right)); }

        /// <summary>
        /// Normalizes a vector; lengths under 1e-12 throw instead of dividing by a near-zero
        /// length.
        /// </summary>
        private static Point3 Unit(Point3 value)
        {
            double length = Length(value);
            if (length < 1e-12) throw new InvalidOperationException("Sketch contour geometry has a zero-length direction.");
            return Scale(value, 1 / length);
        }

        /// <summary>
        /// Label written into contour output; only line and arc get their own names.
        /// </summary>
        private static string SegmentKind(ISketchSegment segment)
        {
            switch (segment.GetType())
            {
                case SketchArc: return "arc";
                case SketchLine: return "line";
                default: return "unsupported";
            }
        }

        /// <summary>
        /// Returns sample points along a segment: a line gives its two endpoints, an arc a polyline
        /// from its start to its end point. Arcs use a frame with fixed normal +Z, an x axis from
        /// the center to the start point and a y axis equal to normal cross x. Positive angles
        /// therefore turn counterclockwise as seen from +Z.
        /// </summary>
        private static List<Point3> SegmentPoints(ISketchSegment segment)
        {
            int type = segment.GetType();
            if (type == SketchLine)
            {
                var line = segment as ISketchLine;
                if (line == null) throw new InvalidOperationException("SolidWorks did not expose a sketch line as ISketchLine.");
                return new List<Point3> { Point(line.GetStartPoint2() as ISketchPoint), Point(line.GetEndPoint2() as ISketchPoint) };
            }
            if (type != SketchArc) throw new ArgumentException("Only line and arc segments are supported in editable closed contours.");

            var arc = segment as ISketchArc;
            if (arc == null) throw new InvalidOperationException("SolidWorks did not expose a sketch arc as ISketchArc.");
            var center = Point(arc.GetCenterPoint2() as ISketchPoint);
            var start = Point(arc.GetStartPoint2() as ISketchPoint);
            var end = Point(arc.GetEndPoint2() as ISketchPoint);
            var normal = new Point3(0, 0, 1);
            var xAxis = Subtract(start, center);
            double radius = Length(xAxis);
            if (radius < 1e-12) throw new InvalidOperationException("Sketch arc radius is zero.");
            xAxis = Unit(xAxis);
            var yAxis = Unit(Cross(normal, xAxis));
            double sweep;
            // A full circle sweeps 2π from its start point, so its first and last samples
            // coincide.
            if (arc.IsCircle() == 1) sweep = 2 * Math.PI;
            else
            {
                var endUnit = Unit(Subtract(end, center));
                // The cross product along the normal gives the sine and the dot product gives the
                // cosine, so atan2 returns the signed angle from start to end in the range -π to
                // π.
                double counter = Math.Atan2(Dot(normal, Cross(xAxis, endUnit)), Math.Max(-1, Math.Min(1, Dot(xAxis, endUnit))));
                // candidate is the counterclockwise sweep in 0 to 2π, and alternative is the
                // matching clockwise sweep. The one whose size is closer to arc length over radius
                // wins. Example: radius 2 from (2,0) to (0,2) gives candidate π/2 and alternative
                // -3π/2. A length of π gives expected π/2, so the counterclockwise quarter wins; a
                // length of 3π would pick -3π/2.
                double candidate = counter < 0 ? counter + 2 * Math.PI : counter;
                double alternative = candidate - 2 * Math.PI;
                double expected = segment.GetLength() / radius;
                sweep = Math.Abs(Math.Abs(candidate) - expected) <= Math.Abs(Math.Abs(alternative) - expected) ? candidate : alternative;
            }
            // One step per π/32 radians of sweep, with at least 8 steps. A quarter arc gets 16
            // steps and 17 points, and a full circle gets 64 steps and 65 points.
            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32)));
            var result = new List<Point3>();
            for (int index = 0; index <= steps; index++)
            {
                double angle = sweep * index / steps;
                result.Add(Add(center, Add(Scale(xAxis, radius * Math.Cos(angle)), Scale(yAxis, radius * Math.Sin(angle)))));
            }
            return result;
        }

        /// <summary>
        /// Chains segment polylines into one closed loop. Starting from the first path, each step
        /// takes the remaining path whose start or end lies nearest the current tail. It reverses
        /// that path when its end is nearer and drops its first point, which duplicates the tail. A
        /// gap above 1e-6 throws.
        /// </summary>
        private static List<Point3> OrderedContourPoints(IEnumerable<List<Point3>> paths)
        {
            var remaining = paths.Select(points => new List<Point3>(points)).ToList();
            if (remaining.Count == 0) return new List<Point3>();
            var ordered = new List<Point3>(remaining[0]);
            remaining.RemoveAt(0);
            while (remaining.Count > 0)
            {
                var tail = ordered[ordered.Count - 1];
                int best = -1; bool reverse = false; double bestDistance = double.MaxValue;
                for (int index = 0; index < remaining.Count; index++)
                {
                    double start = Distance(tail, remaining[index][0]);
                    double end = Distance(tail, remaining[index][remaining[index].Count - 1]);
                    // Strict comparisons mean a tie between start and end keeps the path in its
                    // forward direction.
                    if (start < bestDistance) { best = index; reverse = false; bestDistance = start; }
                    if (end < bestDistance) { best = index; reverse = true; bestDistance = end; }
                }
                if (best < 0 || bestDistance > 1e-6)
                    throw new InvalidOperationException("A sketch contour is not an endpoint-connected loop.");
                var next = remaining[best];
                remaining.RemoveAt(best);
                if (reverse) next.Reverse();
                ordered.AddRange(next.Skip(1));
            }
            // The repeated closing point is removed, so a full circle's 65 samples become 64
            // polygon vertices. Fewer than three vertices, or an open chain, throws.
            bool closed = ordered.Count > 1 && Distance(ordered[0], ordered[ordered.Count - 1]) <= 1e-6;
            if (closed) ordered.RemoveAt(ordered.Count - 1);
            if (ordered.Count < 3 || !closed)
                throw new InvalidOperationException("A sketch contour does not form a closed geometric loop.");
            return ordered;
        }

        /// <summary>
        /// Even-odd ray casting toward +X. Each edge that straddles the point's horizontal line,
        /// with its crossing to the right of the point, flips the result. The division only runs
        /// after the straddle test, so b.Y and a.Y differ there. A point lying exactly on an edge
        /// may fall either way.
        /// </summary>
        private static bool PointInside(Point2 point, IList<Point2> polygon)
        {
            bool inside = false;
            for (int index = 0, previous = polygon.Count - 1; index < polygon.Count; previous = index++)
            {
                var a = polygon[index]; var b = polygon[previous];
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Twice the signed area of triangle abc: positive when a, b, c turn counterclockwise,
        /// negative when clockwise, and near zero when collinear.
        /// </summary>
        private static double Turn(Point2 a, Point2 b, Point2 c)
        { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }

        /// <summary>
        /// Tests every pair of non-adjacent polygon edges for a proper crossing, meaning each
        /// edge's endpoints lie strictly on opposite sides of the other edge beyond 1e-14. Touching
        /// or collinear overlaps are not counted. The work grows with the square of the vertex
        /// count; a 64-vertex circle checks 2016 pairs.
        /// </summary>
        private static bool SelfIntersects(IList<Point2> polygon)
        {
            int count = polygon.Count;
            for (int first = 0; first < count; first++)
            {
                var a = polygon[first];
                var b = polygon[(first + 1) % count];
                for (int second = first + 1; second < count; second++)
                {
                    // Skips the edge that follows the first edge, and skips the last edge when the
                    // first edge is edge 0, because adjacent edges share a vertex and always
                    // touch.
                    if (second == first || second == (first + 1) % count || (second + 1) % count == first) continue;
                    var c = polygon[second];
                    var d = polygon[(second + 1) % count];
                    double o1 = Turn(a, b, c), o2 = Turn(a, b, d), o3 = Turn(c, d, a), o4 = Turn(c, d, b);
                    if (((o1 > 1e-14 && o2 < -1e-14) || (o1 < -1e-14 && o2 > 1e-14)) &&
                        ((o3 > 1e-14 && o4 < -1e-14) || (o3 < -1e-14 && o4 > 1e-14)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a full circle, both returned endpoints are the same point.
        /// </summary>
        private static Point3[] Endpoints(IList<Point3> samples)
        {
            if (samples == null || samples.Count < 2)
                throw new InvalidOperationException("A sketch segment does not have two usable endpoints.");
            return new[] { samples[0], samples[samples.Count - 1] };
        }

        /// <summary>
        /// True when any endpoint of one segment lies within 1e-7 of any endpoint of the other.
        /// </summary>
        private static bool Touches(Point3[] left, Point3[] right)
        {
            return left.Any(a => right.Any(b => Distance(a, b) <= 1e-7));
        }

        /// <summary>
        /// Merges endpoints within 1e-7 into vertices, with the first close vertex winning, and
        /// requires every vertex to be used exactly twice. A rectangle's 8 line endpoints give 4
        /// vertices of degree 2 and pass. A full circle gives one vertex of degree 2 and passes. An
        /// extra line starting at a rectangle corner makes that vertex degree 3 and fails.
        /// </summary>
        private static bool DegreeTwoLoop(IEnumerable<Point3[]> endpoints)
        {
            var vertices = new List<Point3>();
            var degrees = new List<int>();
            foreach (var endpoint in endpoints.SelectMany(value => value))
            {
                int existing = -1;
                for (int index = 0; index < vertices.Count; index++)
                    if (Distance(vertices[index], endpoint) <= 1e-7) { existing = index; break; }
                if (existing < 0) { vertices.Add(endpoint); degrees.Add(1); }
                else degrees[existing]++;
            }
            return vertices.Count > 0 && degrees.All(degree => degree == 2);
        }

        /// <summary>
        /// Builds contour data for the sketch. Only segments that SolidWorks lists in a closed
        /// contour, and that are not construction geometry, are used. They are sampled and split
        /// into groups connected through shared endpoints. Each group that forms a degree-two loop
        /// and chains into a closed polygon becomes a contour, which is then projected into one
        /// plane frame and given area, centroid, bounds and nesting depth.
        /// </summary>
        private static List<ContourState> Contours(IModelDoc2 doc, SketchTarget target)
        {
            var contours = new List<ContourState>();
            var closedIdentities = new HashSet<long>();
            // The closed-contour set is keyed by COM identity so it can be matched against the
            // sketch's own segment list below.
            foreach (var contour in Objects(target.Sketch.GetSketchContours()).OfType<ISketchContour>())
            {
                if (!contour.IsClosed()) continue;
                foreach (var segment in Objects(contour.GetSketchSegments()).OfType<ISketchSegment>())
                    closedIdentities.Add(Identity(segment));
            }

            var geometries = new List<SegmentGeometry>();
            // A profile with a spline or a malformed segment has no polygon to count depth against,
            // so it leaves every contour of the sketch unsupported.
            bool measured = true;
            foreach (var segment in Segments(target.Sketch))
            {
                long identity = Identity(segment);
                int type = segment.GetType();
                // Segments outside any closed contour, and construction geometry, are skipped
                // before the type check, so they cannot clear the measured flag.
                if (!closedIdentities.Contains(identity) || segment.ConstructionGeometry) continue;
                if (type != SketchLine && type != SketchArc) { measured = false; continue; }
                try
                {
                    var points = SegmentPoints(segment);
                    geometries.Add(new SegmentGeometry { Segment = segment, Points = points, Endpoints = Endpoints(points) });
                }
                catch { measured = false; }
            }

            // Grows each group breadth first: every member added is later scanned for further
            // touching segments. Walking remaining backward keeps indexes valid while removing.
            var remaining = new List<SegmentGeometry>(geometries);
            while (remaining.Count > 0)
            {
                var group = new List<SegmentGeometry> { remaining[0] };
                remaining.RemoveAt(0);
                for (int groupIndex = 0; groupIndex < group.Count; groupIndex++)
                {
                    var endpoints = group[groupIndex].Endpoints;
                    for (int index = remaining.Count - 1; index >= 0; index--)
                    {
                        if (!Touches(endpoints, remaining[index].Endpoints)) continue;
                        group.Add(remaining[index]);
                        remaining.RemoveAt(index);
                    }
                }
                var endpointsByLine = group.Select(segment => segment.Endpoints).ToArray();
                // A group that branches or has a loose end is dropped and does not appear in the
                // result at all.
                if (!DegreeTwoLoop(endpointsByLine)) continue;
                // State runs before ordering and is not inside the try, so a segment without a
                // two-part ID or persistent reference makes the whole call throw.
                var contour = new ContourState { Segments = group.Select(segment => State(doc, segment.Segment)).ToList(), Supported = true };
                try
                {
                    contour.SpacePoints = OrderedContourPoints(group.Select(segment => segment.Points));
                }
                catch { contour.Supported = false; contour.SpacePoints = new List<Point3>(); }
                // Only groups that chained into a closed polygon are kept, so every contour is
                // supported at this point; the plane checks below can clear that flag.
                if (contour.Supported) contours.Add(contour);
            }

            // A single plane basis is built from all contour points so that every contour is
            // projected into the same 2D frame. If the points are not coplanar within 1e-7, or a
            // profile could not be measured, every contour becomes unsupported.
            var allPoints = contours.Where(contour => contour.Supported).SelectMany(contour => contour.SpacePoints).ToList();
            if (allPoints.Count == 0) return contours;
            // The origin is the first point; the x axis points to the first point lying more than
            // 1e-9 away from it.
            Point3 origin = allPoints[0], axisX = null;
            foreach (var point in allPoints)
                if (Distance(origin, point) > 1e-9) { axisX = Unit(Subtract(point, origin)); break; }
            // If every point coincides, or in the next check all points lie on one line, the
            // contours are returned as they stand, without plane points, area, center or depth.
            if (axisX == null) return contours;
            Point3 normal = null;
            // The normal comes from the first point lying more than 1e-9 off the line through the
            // origin along axisX.
            foreach (var point in allPoints)
            {
                var vector = Cross(axisX, Subtract(point, origin));
                if (Length(vector) > 1e-9) { normal = Unit(vector); break; }
            }
            if (normal == null) return contours;
            var axisY = Unit(Cross(normal, axisX));
            if (!measured || allPoints.Any(point => Math.Abs(Dot(Subtract(point, origin), normal)) > 1e-7))
            {
                foreach (var contour in contours) contour.Supported = false;
                return contours;
            }
            foreach (var contour in contours.Where(value => value.Supported))
            {
                // Coordinates along axisX and axisY from the shared origin, so all contours share
                // one 2D frame and can be compared for nesting.
                contour.PlanePoints = contour.SpacePoints.Select(point =>
                {
                    var delta = Subtract(point, origin);
                    return new Point2(Dot(delta, axisX), Dot(delta, axisY));
                }).ToList();
                // A crossing polygon has no single inside, so it is marked unsupported and
                // skipped.
                if (SelfIntersects(contour.PlanePoints)) { contour.Supported = false; continue; }
                // Shoelace sums: twiceArea is the signed double area, and the numerators give the
                // centroid. Example: the unit square (0,0),(1,0),(1,1),(0,1) gives twiceArea 2,
                // area 1, and both numerators 3, so the centroid is 3/(3·2) = 0.5 on each axis.
                // Dividing by the signed twiceArea makes the centroid the same for either winding.
                double twiceArea = 0; double centroidXNumerator = 0; double centroidYNumerator = 0;
                for (int index = 0; index < contour.PlanePoints.Count; index++)
                {
                    var a = contour.PlanePoints[index];
                    var b = contour.PlanePoints[(index + 1) % contour.PlanePoints.Count];
                    double cross = a.X * b.Y - b.X * a.Y;
                    twiceArea += cross; centroidXNumerator += (a.X + b.X) * cross; centroidYNumerator += (a.Y + b.Y) * cross;
                }
                // A near-zero area means a degenerate loop, which is marked unsupported.
                if (Math.Abs(twiceArea) < 1e-15) { contour.Supported = false; continue; }
                contour.Area = Math.Abs(twiceArea) / 2;
                contour.CentroidX = centroidXNumerator / (3 * twiceArea);
                contour.CentroidY = centroidYNumerator / (3 * twiceArea);
                // Maps the 2D centroid back into sketch coordinates.
                contour.Center = Add(origin, Add(Scale(axisX, contour.CentroidX), Scale(axisY, contour.CentroidY)));
                contour.MinX = contour.PlanePoints.Min(point => point.X); contour.MaxX = contour.PlanePoints.Max(point => point.X);
                contour.MinY = contour.PlanePoints.Min(point => point.Y); contour.MaxY = contour.PlanePoints.Max(point => point.Y);
            }
            // Depth counts the supported contours with larger area whose plane bounding box
            // strictly contains this contour's first vertex and whose polygon contains it. Only
            // that one vertex is tested.
            var supported = contours.Where(contour => contour.Supported).ToArray();
            foreach (var contour in supported)
            {
                var sample = contour.PlanePoints[0];
                contour.Depth = supported.Count(parent => !ReferenceEquals(parent, contour) && parent.Area > contour.Area &&
                    sample.X > parent.MinX && sample.X < parent.MaxX && sample.Y > parent.MinY && sample.Y < parent.MaxY &&
                    PointInside(sample, parent.PlanePoints));
                // An odd depth is inner. Example: a plate outline has depth 0, a hole in it depth
                // 1 and is inner, and a boss inside that hole has depth 2 and is not inner.
                contour.Inner = contour.Depth % 2 == 1;
            }
            return contours;
        }

        /// <summary>
        /// Builds the output record for one contour. supported is always true here, while
        /// geometry_supported carries the plane analysis result. center is null and area 0 when no
        /// plane data was computed. bounds come from SpacePoints in sketch coordinates, not the
        /// plane frame. equivalent_radius is the radius of a circle with the same area: an area of
        /// 4π gives 2.
        /// </summary>
        private static object ContourValue(ContourState contour, int index)
        {
            return new
            {
                index,
                plane = "sketch",
                supported = true,
                inner = contour.Inner,
                depth = contour.Depth,
                geometry_supported = contour.Supported,
                segment_count = contour.Segments.Count,
                kinds = contour.Segments.Select(state => SegmentKind(state.Segment)).ToArray(),
                entity_refs = contour.Segments.Select(state => state.Reference).ToArray(),
                entity_ids = contour.Segments.Select(state => state.Id).ToArray(),
                center = contour.Center == null ? null : new
                {
                    x = contour.Center.X,
                    y = contour.Center.Y,
                    z = contour.Center.Z
                },
                bounds = contour.SpacePoints == null || contour.SpacePoints.Count == 0 ? null : new
                {
                    min_x = contour.SpacePoints.Min(point => point.X),
                    min_y = contour.SpacePoints.Min(point => point.Y),
                    min_z = contour.SpacePoints.Min(point => point.Z),
                    max_x = contour.SpacePoints.Max(point => point.X),
                    max_y = contour.SpacePoints.Max(point => point.Y),
                    max_z = contour.SpacePoints.Max(point => point.Z)
                },
                area = contour.Area,
                equivalent_radius = contour.Area <= 0 ? 0 : Math.Sqrt(contour.Area / Math.PI)
            };
        }

        /// <summary>
        /// Output record for one full circle. Circle throws for anything else, and State supplies
        /// the reference and two-part ID that Delete later accepts.
        /// </summary>
        private static object CircleValue(IModelDoc2 doc, ISketchSegment segment)
        {
            var arc = Circle(segment);
            var center = arc.GetCenterPoint2() as ISketchPoint;
            if (center == null) throw new InvalidOperationException("SolidWorks did not provide the center of a sketch circle.");
            var state = State(doc, segment);
            return new
            {
                kind = "circle",
                plane = "sketch",
                entity_ref = state.Reference,
                id = state.Id,
                center = new
                {
                    x = center.X,
                    y = center.Y,
                    z = center.Z
                },
                radius = arc.GetRadius(),
                construction = segment.ConstructionGeometry
            };
        }

        /// <summary>
        /// Compares the segment's owning sketch with the target by COM identity, rejecting
        /// references that resolve into another sketch of the document.
        /// </summary>
        private static void RequireOwner(ISketchSegment segment, SketchTarget target)
        {
            var owner = segment.GetSketch();
            if (!Same(owner, target.Sketch))
                throw new ArgumentException("Every entity_ref must belong to the exact named sketch.");
        }

        /// <summary>
        /// Validates the entity_refs argument: a non-string enumerable of 1 to 256 nonblank
        /// strings, all different under ordinal comparison. Distinct strings may still resolve to
        /// one entity; that is checked after resolution.
        /// </summary>
        private static string[] RequestedReferences(Dictionary<string, object> args)
        {
            object value;
            if (args == null || !args.TryGetValue("entity_refs", out value) || value is string || !(value is IEnumerable))
                throw new ArgumentException("entity_refs must contain 1 to 256 references returned by sketch_entities.");
            var raw = ((IEnumerable)value).Cast<object>().ToArray();
            if (raw.Length < 1 || raw.Length > 256 || raw.Any(item => !(item is string) || string.IsNullOrWhiteSpace((string)item)))
                throw new ArgumentException("entity_refs must contain 1 to 256 nonempty references returned by sketch_entities.");
            var references = raw.Cast<string>().ToArray();
            if (references.Distinct(StringComparer.Ordinal).Count() != references.Length)
                throw new ArgumentException("entity_refs must identify different sketch entities.");
            return references;
        }

        /// <summary>
        /// Enforces the deletion rule on resolved segments: no duplicates, only non-construction
        /// lines and arcs, and the request must equal the union of the segments of the inner
        /// supported contours it touches. For an inner rectangle of four lines, all four pass and
        /// three fail as partial. The four plus one outline segment fail because the outline
        /// contour is not inner. Contours are recomputed from the current sketch on every call.
        /// </summary>
        private static List<ContourState> RequireCompleteInnerContours(IModelDoc2 doc, SketchTarget target, IList<ISketchSegment> requested)
        {
            var requestedIdentities = new HashSet<long>(requested.Select(Identity));
            if (requestedIdentities.Count != requested.Count)
                throw new ArgumentException("entity_refs must resolve to different sketch entities.");
            foreach (var segment in requested)
            {
                int type = segment.GetType();
                if ((type != SketchLine && type != SketchArc) || segment.ConstructionGeometry)
                    throw new ArgumentException("Only non-construction line and arc segments in complete inner closed contours can be deleted.");
            }
            var contours = Contours(doc, target);
            var selected = contours.Where(contour => contour.Segments.Any(state => requestedIdentities.Contains(state.ComIdentity))).ToList();
            if (selected.Count == 0)
                throw new ArgumentException("Every entity_ref must belong to a complete inner closed contour.");
            foreach (var contour in selected)
            {
                if (!contour.Supported || !contour.Inner)
                    throw new ArgumentException("The outer backing contour and unsupported contours cannot be deleted.");
                if (contour.Segments.Any(state => !requestedIdentities.Contains(state.ComIdentity)))
                    throw new ArgumentException("Select every segment of each requested inner closed contour; partial contour deletion is not allowed.");
            }
            var selectedIdentities = new HashSet<long>(selected.SelectMany(contour => contour.Segments).Select(state => state.ComIdentity));
            // Catches requested segments that lie outside every contour, such as a loose line sent
            // together with a complete hole.
            if (!selectedIdentities.SetEquals(requestedIdentities))
                throw new ArgumentException("Only complete inner closed contours can be deleted.");
            return selected;
        }

        /// <summary>
        /// Maps each feature ID to an empty string when error-free, or to its code and warning flag
        /// otherwise. This map is the baseline for spotting errors that the edit introduces.
        /// </summary>
        private static Dictionary<int, string> FeatureErrors(IModelDoc2 doc, CancellationToken cancel)
        {
            var errors = new Dictionary<int, string>();
            foreach (var feature in Features(doc, cancel))
            {
                bool isWarning;
                int code = feature.GetErrorCode2(out isWarning);
                errors[feature.GetID()] = code == 0 ? "" : code + ":" + isWarning;
            }
            return errors;
        }

        /// <summary>
        /// Fails only on a feature whose error is nonempty and either absent from the baseline or
        /// different from it; errors that existed before unchanged, or that cleared, pass.
        /// CancellationToken.None keeps this check from being cut short after an edit has run.
        /// </summary>
        private static void VerifyFeatureErrors(IModelDoc2 doc, Dictionary<int, string> before)
        {
            foreach (var error in FeatureErrors(doc, CancellationToken.None))
                if (error.Value != "" && (!before.ContainsKey(error.Key) || before[error.Key] != error.Value))
                    throw new InvalidOperationException("The sketch edit introduced a SolidWorks feature error or warning.");
        }

        /// <summary>
        /// Main-window handle from the SolidWorks frame, or zero when no frame is available.
        /// </summary>
        private static IntPtr SolidWorksWindow(ISldWorks sw)
        {
            var frame = sw.Frame() as IFrame;
            return frame == null ? IntPtr.Zero : new IntPtr(frame.GetHWndx64());
        }

        /// <summary>
        /// Forces a rebuild with the feature error dialog and the rebuild-error preference switched
        /// off while it runs. The previous settings are put back in finally, even when the rebuild
        /// fails or throws.
        /// </summary>
        private static void Rebuild(ISldWorks sw, IModelDoc2 doc)
        {
            bool dialog = doc.ShowFeatureErrorDialog;
            bool rebuildDialog = sw.GetUserPreferenceToggle(ShowErrorsEveryRebuildPreference);
            try
            {
                doc.ShowFeatureErrorDialog = false;
                sw.SetUserPreferenceToggle(ShowErrorsEveryRebuildPreference, false);
                if (!doc.ForceRebuild3(false))
                    throw new InvalidOperationException("SolidWorks reported a rebuild failure after deleting sketch contours.");
            }
            finally
            {
                doc.ShowFeatureErrorDialog = dialog;
                sw.SetUserPreferenceToggle(ShowErrorsEveryRebuildPreference, rebuildDialog);
            }
        }

        /// <summary>
        /// Leaves sketch edit mode only when the target sketch is the active one. No active sketch
        /// is a no-op, and another active sketch throws. InsertSketch(true) on the open sketch
        /// closes it, and a sketch still active afterwards throws.
        /// </summary>
        private static void ExitTargetSketch(IModelDoc2 doc, SketchTarget target)
        {
            var active = doc.SketchManager.ActiveSketch;
            if (active == null) return;
            if (!Same(active, target.Sketch)) throw new InvalidOperationException("A different sketch became active during the edit.");
            doc.SketchManager.InsertSketch(true);
            if (doc.SketchManager.ActiveSketch != null) throw new InvalidOperationException("SolidWorks did not leave sketch edit mode.");
        }

        /// <summary>
        /// Checks the live selection. The count over all marks (-1) must equal the expected count,
        /// every item (indexes start at 1) must be a sketch segment, and their references must form
        /// exactly the expected set. Because the expected references are distinct and the counts
        /// match, any extra or missing entity fails.
        /// </summary>
        private static void VerifySelection(IModelDoc2 doc, HashSet<string> expected)
        {
            var manager = doc.SelectionManager as ISelectionMgr;
            if (manager == null || manager.GetSelectedObjectCount2(-1) != expected.Count)
                throw new InvalidOperationException("Exact sketch entity selection could not be verified.");
            var selected = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 1; index <= expected.Count; index++)
            {
                var segment = manager.GetSelectedObject6(index, -1) as ISketchSegment;
                if (segment == null) throw new InvalidOperationException("An unexpected object was included in the sketch deletion selection.");
                selected.Add(Reference(doc, segment));
            }
            if (!selected.SetEquals(expected))
                throw new InvalidOperationException("The selected sketch entities do not match the requested persistent references.");
        }

        /// <summary>
        /// After an undo, confirms the sketch matches its pre-edit state. It leaves the sketch,
        /// rebuilds, and resolves the same name to the same feature ID with the same segment count.
        /// Each original reference must resolve into that sketch, to distinct objects covering
        /// every current segment, with no new feature errors. Any exception yields false; the
        /// result only decides the wording of Delete's final error.
        /// </summary>
        private static bool VerifyRestored(ISldWorks sw, IModelDoc2 doc, SketchTarget target, ICollection<string> before, Dictionary<int, string> errorsBefore)
        {
            try
            {
                ExitTargetSketch(doc, target);
                Rebuild(sw, doc);
                var current = ResolveSketch(doc, target.Name, CancellationToken.None);
                var segments = Segments(current.Sketch);
                if (current.Id != target.Id || segments.Count != before.Count) return false;
                var identities = new HashSet<long>();
                foreach (var reference in before)
                {
                    var segment = ResolveReference(doc, reference);
                    RequireOwner(segment, current);
                    identities.Add(Identity(segment));
                }
                if (identities.Count != before.Count || segments.Any(segment => !identities.Contains(Identity(segment)))) return false;
                VerifyFeatureErrors(doc, errorsBefore);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads one sketch without editing it. The name comes from args through Json.Str with an
        /// empty default, which ResolveSketch rejects. circles are found by letting Circle throw
        /// for non-circles. inner_contours repeats the inner entries of contours with their
        /// original indexes, and saved is the inverse of the document's save flag.
        /// </summary>
        public static object Inventory(IModelDoc2 doc, Dictionary<string, object> args)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            string name = args == null ? "" : Json.Str(args, "name", "");
            var target = ResolveSketch(doc, name, CancellationToken.None);
            var segments = Segments(target.Sketch);
            var circles = segments.Where(segment => { try { Circle(segment); return true; } catch (ArgumentException) { return false; } })
                .Select(segment => CircleValue(doc, segment)).ToArray();
            var contours = Contours(doc, target);
            var contourValues = contours.Select((contour, index) => ContourValue(contour, index)).ToArray();
            var innerContours = contours.Select((contour, index) => new { contour, index })
                .Where(item => item.contour.Inner).Select(item => ContourValue(item.contour, item.index)).ToArray();
            return new
            {
                document = doc.GetPathName(),
                sketch = new { name = target.Name, id = target.Id },
                plane = "sketch",
                segment_count = segments.Count,
                circle_count = circles.Length,
                contour_count = contourValues.Length,
                circles,
                contours = contourValues,
                inner_contours = innerContours,
                saved = !doc.GetSaveFlag()
            };
        }

        /// <summary>
        /// Public entry point without the post-mutation hook.
        /// </summary>
        public static object Delete(
            ISldWorks sw, IModelDoc2 doc, Dictionary<string, object> args,
            Func<object> checkpoint, CancellationToken cancel)
        {
            return Delete(sw, doc, args, checkpoint, cancel, null);
        }

        /// <summary>
        /// Deletes the complete inner contours named by entity_refs. Every check that can run
        /// without changing anything comes first, and the checkpoint is taken only after they pass.
        /// The edit then runs inside one undo record and is verified against the pre-edit
        /// inventory. afterMutation, when given, runs after the rebuild and before verification; an
        /// exception from it triggers the rollback path.
        /// </summary>
        internal static object Delete(
            ISldWorks sw, IModelDoc2 doc, Dictionary<string, object> args,
            Func<object> checkpoint, CancellationToken cancel, Action afterMutation)
        {
            if (sw == null) throw new ArgumentNullException("sw");
            if (doc == null) throw new ArgumentNullException("doc");
            if (checkpoint == null) throw new ArgumentNullException("checkpoint");
            object objectValue;
            // Only a boxed bool true passes; a string true or a missing key is rejected.
            if (args == null || !args.TryGetValue("confirmDelete", out objectValue) || !(objectValue is bool) || !(bool)objectValue)
                throw new ArgumentException("Sketch entity deletion requires confirmDelete:true.");
            if (doc.GetType() != PartDocument && doc.GetType() != AssemblyDocument)
                throw new ArgumentException("Sketch entity deletion supports SolidWorks parts and assemblies.");
            // A saved path and a clean save flag are required. The checkpoint then records a saved
            // state, and a set save flag afterwards shows that this edit changed the document.
            string path = doc.GetPathName();
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("Save the SolidWorks document before deleting sketch entities.");
            if (doc.GetSaveFlag())
                throw new InvalidOperationException("Save or discard existing document changes before destructive sketch editing.");
            string name = Json.Str(args, "name", "");
            var references = RequestedReferences(args);
            var target = ResolveSketch(doc, name, cancel);
            // Pre-edit inventory of every segment in the sketch, used as the record of what must
            // remain after deletion. Duplicated references or identities abort, because the later
            // set comparisons would then be ambiguous.
            var before = Segments(target.Sketch);
            var initial = before.Select(segment => State(doc, segment)).ToList();
            if (initial.Select(state => state.Reference).Distinct(StringComparer.Ordinal).Count() != initial.Count)
                throw new InvalidOperationException("SolidWorks returned duplicate sketch entity references; exact editing is unavailable.");
            var initialReferences = new HashSet<string>(initial.Select(state => state.Reference), StringComparer.Ordinal);
            var initialIdentities = new HashSet<long>(initial.Select(state => state.ComIdentity));
            if (initialIdentities.Count != initial.Count)
                throw new InvalidOperationException("SolidWorks returned duplicate sketch entity identities; exact editing is unavailable.");
            var requestedState = new List<SegmentState>();
            var requestedSegments = new List<ISketchSegment>();
            // Each reference must resolve to a segment of this sketch that is already in the
            // inventory.
            foreach (var reference in references)
            {
                cancel.ThrowIfCancellationRequested();
                var segment = ResolveReference(doc, reference);
                RequireOwner(segment, target);
                var state = State(doc, segment);
                if (!initialIdentities.Contains(state.ComIdentity))
                    throw new ArgumentException("A requested entity is not present in the named sketch inventory.");
                requestedState.Add(state);
                requestedSegments.Add(segment);
            }
            // Two different strings that resolve to the same object are rejected here.
            var requestedIdentities = new HashSet<long>(requestedState.Select(state => state.ComIdentity));
            if (requestedIdentities.Count != requestedState.Count)
                throw new ArgumentException("entity_refs must resolve to different sketch entities.");
            var contours = RequireCompleteInnerContours(doc, target, requestedSegments);
            // Baseline of feature errors taken before any change.
            var errorsBefore = FeatureErrors(doc, cancel);
            // Neither the target document nor the currently active document may be in sketch edit
            // mode before the edit starts.
            var activeSketch = doc.SketchManager.ActiveSketch;
            var activeDocument = sw.ActiveDoc as IModelDoc2;
            if (activeDocument == null) throw new InvalidOperationException("Open a SolidWorks document before background sketch editing.");
            if (activeSketch != null) throw new InvalidOperationException("Leave sketch edit mode before deleting sketch entities.");
            if (!Same(activeDocument, doc) && activeDocument.SketchManager.ActiveSketch != null)
                throw new InvalidOperationException("Leave sketch edit mode in the active document before background editing.");
            // The SolidWorks main window must be minimized. The foreground window captured next is
            // compared after activation, before deletion, after verification and in finally.
            var window = SolidWorksWindow(sw);
            if (window == IntPtr.Zero || !IsIconic(window))
                throw new InvalidOperationException("Background sketch editing requires the SolidWorks window to be minimized.");
            var foreground = GetForegroundWindow();
            cancel.ThrowIfCancellationRequested();
            // The caller's checkpoint runs once, after all read-only checks and before any change.
            // A null result aborts, and a save flag set during it means the document moved away
            // from the checkpointed state.
            object recoveryCheckpoint = checkpoint();
            if (recoveryCheckpoint == null) throw new InvalidOperationException("The recovery checkpoint did not complete.");
            if (doc.GetSaveFlag()) throw new InvalidOperationException("The document changed while its recovery checkpoint was being created.");

            // Flags that steer cleanup: activated when the target is not the active document,
            // recordingStarted while an undo record is open, mutationStarted once deletion has
            // been attempted, and completed once the undo record is finished.
            bool activated = !Same(activeDocument, doc), recordingStarted = false, mutationStarted = false, completed = false;
            Exception failure = null; object result = null; bool restored = false;
            try
            {
                if (activated)
                {
                    int activationErrors = 0;
                    // Activates the target without rebuilding. The check after it requires no
                    // activation error, the target now active, and an unchanged foreground window.
                    sw.ActivateDoc3(doc.GetTitle(), false, DontRebuildOnActivation, ref activationErrors);
                    if (activationErrors != ActivationNoError || !Same(sw.ActiveDoc as IModelDoc2, doc))
                        throw new InvalidOperationException("SolidWorks could not activate the reserved document for minimized background editing.");
                    if (GetForegroundWindow() != foreground) throw new InvalidOperationException("SolidWorks changed the foreground window before sketch editing.");
                }
                // Recording starts before the sketch is entered, so entering, deleting and leaving
                // form one undo record, which the failure path reverses with a single undo step.
                doc.Extension.StartRecordingUndoObject(); recordingStarted = true;
                doc.ClearSelection2(true);
                // Clears the selection, selects only the sketch feature and opens it for editing;
                // the active sketch must then be that exact sketch.
                if (!target.Feature.Select2(false, 0))
                    throw new InvalidOperationException("SolidWorks could not select the exact named sketch.");
                doc.EditSketch();
                if (!Same(doc.SketchManager.ActiveSketch, target.Sketch))
                    throw new InvalidOperationException("SolidWorks did not enter the exact named sketch.");
                doc.ClearSelection2(true);

                // References are resolved again now that the sketch is open, giving the segment
                // objects that are selected below.
                var freshStates = new List<SegmentState>();
                for (int index = 0; index < references.Length; index++)
                {
                    var segment = ResolveReference(doc, references[index]);
                    RequireOwner(segment, target);
                    freshStates.Add(State(doc, segment));
                }
                // This revalidation happens inside minimized background editing, immediately before destructive mutation.
                RequireCompleteInnerContours(doc, target, freshStates.Select(state => state.Segment).ToList());
                // The first Select4 replaces the selection and later calls append, so the
                // selection holds exactly the requested segments before VerifySelection checks it.
                for (int index = 0; index < freshStates.Count; index++)
                {
                    var segment = freshStates[index].Segment;
                    if (!segment.Select4(index != 0, null))
                        throw new InvalidOperationException("SolidWorks could not select an exact sketch entity.");
                }
                var selectedReferences = new HashSet<string>(freshStates.Select(state => state.Reference), StringComparer.Ordinal);
                VerifySelection(doc, selectedReferences);
                cancel.ThrowIfCancellationRequested();
                if (GetForegroundWindow() != foreground)
                    throw new InvalidOperationException("SolidWorks changed the foreground window before sketch deletion.");
                // Set before the call, so a delete that throws is still treated as a possible
                // change.
                mutationStarted = true;
                if (!doc.Extension.DeleteSelection2(DeleteSelectionDefault))
                    throw new InvalidOperationException("SolidWorks rejected deletion of the selected sketch contours.");
                doc.ClearSelection2(true);
                // The sketch is closed before the record is finished. Clearing recordingStarted
                // keeps cleanup from finishing the record twice, and completed lets a later
                // failure undo it.
                ExitTargetSketch(doc, target);
                if (!doc.Extension.FinishRecordingUndoObject2("Delete selected inner sketch contours", false))
                    throw new InvalidOperationException("SolidWorks could not finish the sketch-deletion undo record.");
                recordingStarted = false;
                completed = true;
                // Failures from here on, including from afterMutation or any verification, lead to
                // an undo of the finished record.
                Rebuild(sw, doc);
                if (afterMutation != null) afterMutation();

                // Verification requires the same sketch feature ID and a segment count equal to
                // the inventory minus the request. The current segment identities must also equal
                // those resolved from the surviving original references. Example: 10 segments
                // minus a 4-line hole must leave exactly the other 6.
                var after = ResolveSketch(doc, name, CancellationToken.None);
                if (after.Id != target.Id) throw new InvalidOperationException("The named sketch changed identity during deletion.");
                var remaining = Segments(after.Sketch);
                var expectedAfter = initial.Where(state => !requestedIdentities.Contains(state.ComIdentity)).ToArray();
                if (remaining.Count != expectedAfter.Length)
                    throw new InvalidOperationException("Sketch verification found an unexpected added, removed or retained entity.");
                var afterIdentities = new HashSet<long>(remaining.Select(Identity));
                if (afterIdentities.Count != remaining.Count) throw new InvalidOperationException("Sketch verification found duplicate current entity identities.");
                var expectedIdentities = new HashSet<long>();
                foreach (var expected in expectedAfter)
                {
                    var segment = ResolveReference(doc, expected.Reference);
                    RequireOwner(segment, after);
                    expectedIdentities.Add(Identity(segment));
                }
                if (expectedIdentities.Count != expectedAfter.Length || !expectedIdentities.SetEquals(afterIdentities))
                    throw new InvalidOperationException("Sketch verification found an unexpected added, removed or retained entity.");
                // Each requested reference must now report the deleted status; if it still
                // resolves to an object, that object must not be a current segment.
                foreach (var reference in references)
                {
                    int status = -1;
                    var surviving = doc.Extension.GetObjectByPersistReference3(Convert.FromBase64String(reference), out status) as ISketchSegment;
                    if (status != PersistReferenceDeleted || (surviving != null && afterIdentities.Contains(Identity(surviving))))
                        throw new InvalidOperationException("A requested sketch entity still exists after deletion.");
                }
                // The edit must add no feature errors and must have set the save flag.
                VerifyFeatureErrors(doc, errorsBefore);
                if (!doc.GetSaveFlag()) throw new InvalidOperationException("SolidWorks did not mark the edited document as unsaved.");
                if (GetForegroundWindow() != foreground)
                    throw new InvalidOperationException("SolidWorks changed the foreground window during sketch deletion.");
                // Success record; the deleted IDs come from the snapshots taken before deletion.
                result = new
                {
                    document = path,
                    sketch = name,
                    deleted = references,
                    deleted_ids = requestedState.Select(state => state.Id).ToArray(),
                    contour_count = contours.Count,
                    checkpoint = recoveryCheckpoint,
                    modified = true,
                    recovery_available = true,
                    saved = false,
                    selection_restored = false,
                    foreground_changed = false,
                    background_editing = true
                };
            }
            catch (Exception exception)
            {
                // Each cleanup step has its own try, so one failing call does not stop the rest.
                failure = exception;
                try { doc.ClearSelection2(true); } catch { }
                try { ExitTargetSketch(doc, target); } catch { }
                // Closes the open undo record. completed records whether that worked, and
                // recordingStarted stays true on failure so finally tries once more.
                if (recordingStarted)
                {
                    try
                    {
                        completed = doc.Extension.FinishRecordingUndoObject2(
                            "Delete selected inner sketch contours",
                            !mutationStarted);
                        recordingStarted = !completed;
                    }
                    catch { }
                }
                // Undo is attempted only when deletion was attempted and the record was finished;
                // a mutation with an unfinished record leaves restored false.
                if (mutationStarted)
                {
                    if (completed)
                    {
                        try
                        {
                            // One undo step reverses the recorded edit; VerifyRestored then
                            // decides whether restored is true.
                            doc.EditUndo2(1);
                            restored = VerifyRestored(sw, doc, target, initialReferences, errorsBefore);
                        }
                        catch { restored = false; }
                    }
                }
            }
            finally
            {
                // Runs on success and failure: clears the selection and closes any record that is
                // still open.
                try { doc.ClearSelection2(true); } catch { }
                if (recordingStarted)
                {
                    try { doc.Extension.FinishRecordingUndoObject2("Delete selected inner sketch contours", true); }
                    catch { }
                }
                // Switches back to the previously active document when the target had been
                // activated. A failure here is added to any earlier failure rather than replacing
                // it.
                if (activated)
                {
                    try
                    {
                        int deactivationErrors = 0;
                        sw.ActivateDoc3(activeDocument.GetTitle(), false, DontRebuildOnActivation, ref deactivationErrors);
                        if (deactivationErrors != ActivationNoError || !Same(sw.ActiveDoc as IModelDoc2, activeDocument))
                            throw new InvalidOperationException("SolidWorks did not restore the previous active document.");
                    }
                    catch (Exception restoreFailure)
                    {
                        if (failure == null) failure = restoreFailure;
                        else failure = new InvalidOperationException(failure.Message + " " + restoreFailure.Message, failure);
                    }
                }
                // A changed foreground window fails the call even after a verified deletion.
                // mutationStarted is then true and restored false, so the message says the
                // document may have changed and gives the checkpoint.
                if (GetForegroundWindow() != foreground)
                {
                    var foregroundFailure = new InvalidOperationException("SolidWorks did not preserve the foreground window.");
                    failure = failure == null ? foregroundFailure : new InvalidOperationException(failure.Message + " " + foregroundFailure.Message, failure);
                }
            }
            // Every failure is rethrown with a suffix chosen by progress: no mutation attempted,
            // rollback verified, or a possible change with the checkpoint serialized by
            // Json.Write.
            if (failure != null)
                throw new InvalidOperationException(failure.Message + (!mutationStarted ? " No sketch entities were changed." :
                    restored ? " The sketch deletion was rolled back and no file was saved." :
                    " The unsaved document may have changed; inspect it before saving. Recovery checkpoint: " + Json.Write(recoveryCheckpoint) + "."), failure);
            return result;
        }
    }
}
