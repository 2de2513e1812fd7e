using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SybeTo;
using Xunit;

// The CAD jobs through CadApartment and CadSession over the stand-in SLDWORKS process (started per test
// and ended after it) and stand-in documents written into a temporary folder.
[Collection("bridge data folder")]
public class CadTests : IDisposable
{
    // The test assembly has no dllmap: the user32 stand-in is called in libwin32.so itself.
    [DllImport("libwin32.so")] static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("libwin32.so")] static extern bool IsIconic(IntPtr window);

    /// <summary>
    /// Sketch1 has 13 segments: a 100 x 60 outer rectangle (area 6000), a circle of radius 8, a 40
    /// x 40 square and a 10 x 10 island inside that square. Their depths are 0, 1, 1 and 2. The
    /// suppressed Chamfer is not counted, so a replay of this part has 5 steps.
    /// </summary>
    const string Part = @"part
configuration Default
feature Extrusion Base
  sketch Sketch1
    line 0 0 100 0
    line 100 0 100 60
    line 100 60 0 60
    line 0 60 0 0
    circle 80 30 8
    line 10 10 50 10
    line 50 10 50 50
    line 50 50 10 50
    line 10 50 10 10
    line 20 20 30 20
    line 30 20 30 30
    line 30 30 20 30
    line 20 30 20 20
feature Cut Pocket
feature Fillet Round
feature Chamfer Edge suppressed
feature Shell Hollow
  sketch Sketch3
    line 0 0 100 0
    line 100 0 100 60
    line 100 60 0 60
    spline 0 60 0 0
    line 10 10 50 10
    line 50 10 50 50
    line 50 50 10 50
    line 10 50 10 10
    line 20 20 30 20
    line 30 20 30 30
    line 30 30 20 30
    line 20 30 20 20
feature Cut Trial
  sketch Sketch2
    line 10 0 0 0
    line 10 10 10 0
    line 0 0 0 10
    line 0 10 10 10
    line 20 0 30 10
    line 30 10 30 0
    line 30 0 20 10
    line 20 10 20 0
";
    /// <summary>
    /// A single sketch and its extrusion give the build video exactly 2 steps.
    /// </summary>
    const string Plate = @"part
feature Extrusion Slab
  sketch Outline
    circle 0 0 5
";
    /// <summary>
    /// Only Plate-1 and Bracket-1 are visible, unsuppressed leaf components. The hidden, the
    /// suppressed and the mate entries must not show up as replay steps.
    /// </summary>
    const string Assembly = @"assembly
component Plate-1 plate.sldprt
component Bracket-1 bracket.sldprt
component Spare-1 plate.sldprt hidden
component Old-1 plate.sldprt suppressed
feature MateGroup Mates
  feature MateCoincident Coincident1
";

    /// <summary>
    /// A fresh folder per test instance, so leftover replay state from one test cannot satisfy
    /// another's Empty checks.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "cad-tests-" + Guid.NewGuid().ToString("N"));
    readonly Process cad;
    readonly IntPtr frame;
    readonly Settings settings;
    readonly List<IDisposable> owned = new List<IDisposable>();

    public CadTests()
    {
        // Paths.Data is set per test. The shared xunit collection keeps these tests from running
        // in parallel while they reassign it.
        Directory.CreateDirectory(Path.Combine(root, "models"));
        Paths.Data = Path.Combine(root, "data");
        settings = new Settings { AccessRoots = new[] { root } };
        File.WriteAllText(Model("bracket.sldprt"), Part);
        File.WriteAllText(Model("plate.sldprt"), Plate);
        File.WriteAllText(Model("frame.sldasm"), Assembly);
        cad = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SLDWORKS")) { UseShellExecute = false, RedirectStandardOutput = true });
        frame = new IntPtr(long.Parse(cad.StandardOutput.ReadLine().Split(' ')[1]));
    }

    public void Dispose()
    {
        // Lanes are disposed before the process is killed. Kill and folder removal ignore failures
        // so that teardown never masks the test's own result.
        foreach (var value in owned) value.Dispose();
        try { cad.Kill(); cad.WaitForExit(5000); } catch { }
        try { Directory.Delete(root, true); } catch { }
    }

    string Model(string name) { return Path.Combine(root, "models", name); }

    CadApartment Lane(int timeoutMs = 60000, int graceMs = 2000)
    {
        // Sampled once a second, as in the bridge: under Mono a disposed lane's thread samples on (README).
        var lane = new CadApartment(() => new CadSession(settings, () => new Archive(Path.Combine(root, "frames"))), timeoutMs, graceMs, 1000);
        owned.Add(lane);
        // Waits up to 400 x 50 ms = 20 s for the session to connect.
        for (int i = 0; i < 400 && !lane.Connected; i++) Thread.Sleep(50);
        Assert.True(lane.Connected, "not connected: " + lane.LastError);
        return lane;
    }

    static List<Dictionary<string, object>> Items(object value) { return ((IEnumerable)value).Cast<Dictionary<string, object>>().ToList(); }
    /// <summary>
    /// A round trip through Json turns anonymous result objects into dictionaries, so tests index
    /// results by key.
    /// </summary>
    static Dictionary<string, object> Map(object value) { return Json.Read<Dictionary<string, object>>(Json.Write(value)); }
    static Dictionary<string, object> Args(params object[] pairs)
    {
        var args = new Dictionary<string, object>();
        // Arguments alternate key and value. An odd count throws on the missing value.
        for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
        return args;
    }


    Dictionary<string, object> Replay(CadApartment lane, string model, int count, string id = null, int offset = 0)
    {
        var args = Args("source_path", Model(model), "count", count, "offset", offset);
        // A first call names a new replay directory, and continuations pass only the id. Sending
        // both is rejected.
        if (id == null) args["replay_directory"] = Path.Combine(root, "replay-" + Guid.NewGuid().ToString("N"));
        else args["replay_id"] = id;
        return Map(lane.Execute("feature_replay", args));
    }

    Dictionary<string, object> Video(CadApartment lane, string phase, string id = null, int offset = 0, CancellationToken cancel = default(CancellationToken))
    {
        var args = Args("phase", phase, "source_path", Model("plate.sldprt"), "offset", offset, "count", 20);
        // The first call always uses the same "video" folder. A finished video must remove it.
        if (id == null) args["replay_directory"] = Path.Combine(root, "video");
        else args["replay_id"] = id;
        return Map(lane.Execute("feature_video", args, cancel));
    }

    Dictionary<string, object> Inventory(CadApartment lane, string sketch)
    {
        return Map(lane.Execute("sketch_entities", Args("document", Model("bracket.sldprt"), "name", sketch)));
    }

    /// <summary>
    /// Each unfinished replay leaves one file in data/feature-replays. An empty folder means no
    /// state is left.
    /// </summary>
    string[] Locators() { var folder = Path.Combine(Paths.Data, "feature-replays"); return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0]; }

    [Fact]
    public void FeatureReplayOfAPartRunsInChunksAndRemovesItsState()
    {
        var lane = Lane();
        var first = Replay(lane, "bracket.sldprt", 3);
        // 6 features minus the suppressed Chamfer gives 5. next_offset is offset 0 + count 3.
        Assert.Equal(5, Convert.ToInt32(first["total"]));
        Assert.Equal(3, Convert.ToInt32(first["next_offset"]));
        Assert.False((bool)first["complete"]);
        var id = (string)first["replay_id"];
        Assert.Single(Locators());
        // Offset 3 with count 3 covers the remaining 2 steps and completes the replay.
        var last = Replay(lane, "bracket.sldprt", 3, id, 3);
        Assert.True((bool)last["complete"]);
        var steps = Items(first["steps"]).Concat(Items(last["steps"])).ToList();
        Assert.Equal(new[] { "Base", "Pocket", "Round", "Hollow", "Trial" }.Select(n => "Reconstructed feature: " + n), steps.Select(step => (string)step["label"]));
        Assert.All(steps, step => Assert.True(new FileInfo((string)step["image_path"]).Length > 0));
        // Completion removes both the locator file and the replay directory.
        Assert.Empty(Locators());
        Assert.Empty(Directory.GetDirectories(root, "replay-*"));
    }

    [Fact]
    public void FeatureReplayOfAnAssemblyShowsItsVisibleLeafComponentsInTreeOrder()
    {
        var lane = Lane();
        var result = Replay(lane, "frame.sldasm", 40);
        Assert.True((bool)result["complete"]);
        Assert.Equal(new[] { "Reconstructed component: Plate-1", "Reconstructed component: Bracket-1" }, Items(result["steps"]).Select(step => (string)step["label"]));
        Assert.Empty(Locators());
    }

    [Fact]
    public void AReplayWhoseSourceChangedIsRefusedAndDiscarded()
    {
        var lane = Lane();
        var id = (string)Replay(lane, "bracket.sldprt", 1)["replay_id"];
        // Adding a feature changes the source, so the continuation must be refused and its state
        // dropped.
        File.AppendAllText(Model("bracket.sldprt"), "feature Fillet Later\n");
        var error = Assert.Throws<InvalidOperationException>(() => Replay(lane, "bracket.sldprt", 1, id, 1));
        Assert.Contains("source changed", error.Message);
        Assert.Empty(Locators());
    }

    [Fact]
    public void AMismatchedRequestLeavesTheOtherReplayIntact()
    {
        var lane = Lane();
        var id = (string)Replay(lane, "bracket.sldprt", 1)["replay_id"];
        // A continuation naming another source fails without discarding the replay. The next valid
        // call still advances it from 1 to 2.
        Assert.Throws<InvalidDataException>(() => Replay(lane, "plate.sldprt", 1, id, 1));
        Assert.Equal(2, Convert.ToInt32(Replay(lane, "bracket.sldprt", 1, id, 1)["next_offset"]));
    }

    [Fact]
    public void BuildVideoPlansRecordsFinishesAndCancels()
    {
        var lane = Lane();
        var plan = Video(lane, "plan");
        var id = (string)plan["replay_id"];
        // Plate has one sketch and one feature, so the plan has 2 steps.
        Assert.Equal(2, Convert.ToInt32(plan["total"]));
        var record = Video(lane, "record", id);
        Assert.True((bool)record["complete"]);
        Assert.Equal(new[] { "sketch", "feature" }, Items(record["steps"]).Select(step => (string)step["kind"]));
        var clip = (string)Map(record["video"])["path"];
        Assert.Equal(Path.Combine(root, "video", "video-clips", "capture-0000.avi"), clip);
        // AVI files begin with the RIFF header.
        Assert.Equal("RIFF", new string(File.ReadAllBytes(clip).Take(4).Select(b => (char)b).ToArray()));
        // Recording again at the final offset records nothing and keeps the replay for finish.
        Assert.Empty(Items(Video(lane, "record", id, 2)["steps"]));
        var finish = Video(lane, "finish", id, 2);
        Assert.True((bool)finish["complete"]);
        Assert.False((bool)finish["canceled"]);
        // Finishing removes the replay directory, including the clip.
        Assert.False(Directory.Exists(Path.Combine(root, "video")));
        var other = (string)Video(lane, "plan")["replay_id"];
        Assert.True((bool)Video(lane, "cancel", other)["canceled"]);
        Assert.Empty(Locators());
    }

    [Fact]
    public void SketchInventoryReportsCirclesAndContoursWithInnerDepth()
    {
        var lane = Lane();
        var inventory = Inventory(lane, "Sketch1");
        // Segment count 4 + 1 + 4 + 4 = 13, and the largest contour is 100 x 60 = 6000.
        Assert.Equal(13, Convert.ToInt32(inventory["segment_count"]));
        var circle = Items(inventory["circles"]).Single();
        Assert.Equal(8.0, Convert.ToDouble(circle["radius"]), 6);
        var contours = Items(inventory["contours"]).OrderByDescending(c => Convert.ToDouble(c["area"])).ToList();
        Assert.Equal(new[] { 0, 1, 1, 2 }, contours.Select(c => Convert.ToInt32(c["depth"])).OrderBy(d => d));
        Assert.Equal(6000.0, Convert.ToDouble(contours[0]["area"]), 6);
        Assert.Equal(2, Items(inventory["inner_contours"]).Count);
        Assert.True((bool)inventory["saved"]);
        // The outer profile of Sketch3 has a spline, so the depth of the hole and its island is unknown.
        Assert.Empty(Items(Inventory(lane, "Sketch3")["inner_contours"]));
    }

    [Fact]
    public void ContourGeometryOrdersSegmentsAndRefusesSelfIntersection()
    {
        // Sketch2's square is drawn with its lines out of order and reversed: area 10 x 10 = 100,
        // centre x = 5. The other four lines cross as a bowtie, so their contour has no supported
        // geometry and is not treated as inner.
        var contours = Items(Inventory(Lane(), "Sketch2")["contours"]);
        var square = contours.Single(c => (bool)c["geometry_supported"]);
        Assert.Equal(100.0, Convert.ToDouble(square["area"]), 6);
        Assert.Equal(5.0, Convert.ToDouble(Map(square["center"])["x"]), 6);
        Assert.False((bool)contours.Single(c => !(bool)c["geometry_supported"])["inner"]);
    }

    Dictionary<string, object> DeleteArgs(CadApartment lane, Func<List<Dictionary<string, object>>, IEnumerable<object>> pick)
    {
        var inventory = Inventory(lane, "Sketch1");
        // The references come from a fresh inventory, and confirmDelete is already set. Each
        // refusal case then removes or alters one condition.
        return Args("document", Model("bracket.sldprt"), "name", "Sketch1", "confirmDelete", true, "entity_refs", pick(Items(inventory["contours"])).ToArray());
    }

    static IEnumerable<object> Refs(Dictionary<string, object> contour) { return ((IEnumerable)contour["entity_refs"]).Cast<object>(); }

    [Fact]
    public void SketchDeleteRemovesACompleteInnerContourWhileMinimized()
    {
        var lane = Lane();
        // Depth 1 with 4 segments picks the 40 x 40 square. The circle is also depth 1 but has 1
        // segment.
        var args = DeleteArgs(lane, contours => Refs(contours.Single(c => Convert.ToInt32(c["depth"]) == 1 && Convert.ToInt32(c["segment_count"]) == 4)));
        // Win32 show command 6 minimizes the window. Deletion is refused unless the CAD window is
        // minimized.
        ShowWindow(frame, 6);
        var result = Map(lane.Execute("delete_sketch_entities", args));
        // Deletion must not restore the window.
        Assert.True(IsIconic(frame));
        Assert.Equal(4, ((IEnumerable)result["deleted"]).Cast<object>().Count());
        Assert.True(File.Exists((string)Map(result["checkpoint"])["copy"]));
        var after = Inventory(lane, "Sketch1");
        // 13 - 4 = 9 segments remain. The part is left modified and unsaved, with a checkpoint
        // copy made beforehand.
        Assert.Equal(9, Convert.ToInt32(after["segment_count"]));
        Assert.False((bool)after["saved"]);
    }

    [Theory]
    [InlineData("unconfirmed", "requires confirmDelete:true")]
    [InlineData("restored", "requires the SolidWorks window to be minimized")]
    [InlineData("outer", "outer backing contour")]
    [InlineData("partial", "partial contour deletion")]
    [InlineData("unknown", "valid base64")]
    public void SketchDeleteRefusesBeforeAnyChange(string kind, string message)
    {
        var lane = Lane();
        // The cases are: "outer" selects the depth 0 rectangle, "partial" takes 2 of the square's
        // 4 references, "unknown" passes a reference that is not base64, and the rest use a whole
        // inner contour.
        var args = DeleteArgs(lane, contours => kind == "outer" ? Refs(contours.Single(c => Convert.ToInt32(c["depth"]) == 0))
            : kind == "partial" ? Refs(contours.Single(c => Convert.ToInt32(c["depth"]) == 1 && Convert.ToInt32(c["segment_count"]) == 4)).Take(2)
            : kind == "unknown" ? new object[] { "not a reference" } : Refs(contours.First(c => Convert.ToInt32(c["depth"]) == 1)));
        if (kind == "unconfirmed") args.Remove("confirmDelete");
        if (kind != "restored") ShowWindow(frame, 6);
        var error = Assert.ThrowsAny<Exception>(() => lane.Execute("delete_sketch_entities", args));
        Assert.Contains(message, error.Message);
        // The part still being saved shows that no refusal edited the sketch.
        Assert.True((bool)Inventory(lane, "Sketch1")["saved"]);
    }

    [Fact]
    public void AFailureAfterTheDeletionIsRolledBackByUndo()
    {
        var sw = SolidWorks.StandIn.StandInApplication.Attach(cad.Id);
        int errors = 0, warnings = 0;
        var doc = sw.OpenDoc6(Model("bracket.sldprt"), 1, 1, "", ref errors, ref warnings);
        var inventory = Map(SybeTo.SketchEditing.Inventory(doc, Args("name", "Sketch1")));
        var circle = Items(inventory["contours"]).Single(c => Convert.ToInt32(c["segment_count"]) == 1);
        ShowWindow(frame, 6);
        var args = Args("name", "Sketch1", "confirmDelete", true, "entity_refs", Refs(circle).ToArray());
        // The last delegate throws after the entities are gone. Delete must undo them and report
        // the rollback.
        var error = Assert.Throws<InvalidOperationException>(() => SybeTo.SketchEditing.Delete(sw, doc, args, () => new { copy = "kept" }, CancellationToken.None, () => { throw new IOException("checked after"); }));
        Assert.Contains("rolled back", error.Message);
        // All 13 segments are back after the undo.
        Assert.Equal(13, Convert.ToInt32(Map(SybeTo.SketchEditing.Inventory(doc, Args("name", "Sketch1")))["segment_count"]));
    }

    [Fact]
    public void TheLaneReportsLeasesDeadlinesAndCancellation()
    {
        // The 1 s deadline makes record time out. The 10 s grace lets it stop before the lane is
        // poisoned.
        var lane = Lane(timeoutMs: 1000, graceMs: 10000);
        var id = (string)Video(lane, "plan")["replay_id"];
        var snapshot = Map(lane.MonitorSnapshot());
        Assert.True((bool)snapshot["connected"]);
        Assert.Equal(cad.Id, Convert.ToInt32(snapshot["process_id"]));
        Assert.Equal("healthy", snapshot["cad_lane_state"]);
        Assert.NotNull(snapshot["last_event"]);
        // While an external lease is held, lane commands are refused and the monitor names the
        // lease.
        using (var lease = lane.BeginExternalAutomation("macro", CancellationToken.None))
        {
            Assert.Equal("external:macro", Map(lane.MonitorSnapshot())["cad_command"]);
            Assert.Throws<InvalidOperationException>(() => Video(lane, "record", id));
            Assert.True((bool)Map(lease.Refresh(CancellationToken.None))["connected"]);
        }
        // After the lease, record exceeds the deadline but stops within the grace, so the lane
        // stays unpoisoned.
        Assert.Throws<TimeoutException>(() => Video(lane, "record", id));
        Assert.False(lane.IsPoisoned);
        id = (string)Video(lane, "plan")["replay_id"];
        // Cancels after 300 ms. A command that stops on cancellation leaves the lane healthy.
        using (var cancel = new CancellationTokenSource(300))
            Assert.ThrowsAny<OperationCanceledException>(() => Video(lane, "record", id, 0, cancel.Token));
        Assert.Equal("healthy", Map(lane.MonitorSnapshot())["cad_lane_state"]);
    }

    [Theory]
    [InlineData("{}", "A local path is required")]
    [InlineData("{'source_path':'models/notes.txt'}", "saved part and assembly")]
    [InlineData("{'source_path':'models/bracket.sldprt','count':0,'replay_directory':'r'}", "count must be between 1 and 40")]
    [InlineData("{'source_path':'models/bracket.sldprt','count':41,'replay_directory':'r'}", "count must be between 1 and 40")]
    [InlineData("{'source_path':'models/bracket.sldprt','offset':1.5}", "offset must be a nonnegative integer")]
    [InlineData("{'source_path':'models/bracket.sldprt','offset':-1}", "offset must be a nonnegative integer")]
    [InlineData("{'source_path':'models/bracket.sldprt'}", "replay_directory is required")]
    [InlineData("{'source_path':'models/bracket.sldprt','replay_directory':'models'}", "must be a new path")]
    [InlineData("{'source_path':'models/bracket.sldprt','replay_directory':'no/such'}", "parent does not exist")]
    [InlineData("{'source_path':'models/bracket.sldprt','replay_id':'a/b'}", "invalid id")]
    [InlineData("{'source_path':'models/bracket.sldprt','replay_id':'x','replay_directory':'r'}", "only accepted for the first")]
    public void ReplayArgumentsAreChecked(string json, string message)
    {
        // notes.txt exists, so it is refused for its type rather than for being missing.
        File.WriteAllText(Model("notes.txt"), "part");
        var args = Json.Read<Dictionary<string, object>>(json.Replace('\'', '"'));
        // Relative paths are rooted at the test folder, the only access root.
        foreach (var key in new[] { "source_path", "replay_directory" }) if (args.ContainsKey(key)) args[key] = Path.Combine(root, (string)args[key]);
        var error = Assert.ThrowsAny<Exception>(() => Lane().Execute("feature_replay", args));
        Assert.Contains(message, error.Message);
        // A rejected request must leave no replay state behind.
        Assert.Empty(Locators());
    }

    /// <summary>
    /// Each chapter letter is one step. A chunk ends at the start of a chapter it would cut, if
    /// that chapter began after offset. A chapter starting at offset is cut at count, and the end
    /// is capped at the step count. For example, "AABBB" from 0 with count 3 ends at 2, and "AAB"
    /// from 0 with count 5 ends at 3.
    /// </summary>
    [Theory]
    [InlineData("AABBB", 0, 3, 2)]
    [InlineData("AABBB", 2, 2, 4)]
    [InlineData("ABBBBC", 1, 2, 3)]
    [InlineData("AAB", 0, 5, 3)]
    [InlineData("ABBBC", 0, 3, 1)]
    public void VideoChunksEndBeforeAChapterTheyWouldCut(string chapters, int offset, int count, int end)
    {
        Assert.Equal(end, FeatureReplay.VideoChunkEnd(chapters.Select(c => c.ToString()).ToList(), offset, count));
    }

    sealed class FakeSession : ICadSession
    {
        public readonly ManualResetEventSlim Released = new ManualResetEventSlim();
        public bool Disposed;
        public bool Connected { get { return true; } }
        public int ProcessId { get { return 7; } }
        public bool ControlEnabled { get; set; }
        public bool IsWorking { get { return false; } }
        public bool Foreground { get { return false; } }
        public string LastError { get { return null; } }
        public void Tick() { }
        public object MonitorSnapshot() { return new { connected = true, last_event = "tick", last_error = (string)null }; }
        public object Execute(string command, Dictionary<string, object> args, CancellationToken cancel)
        {
            // "stuck" ignores its token; "slow" stops when cancelled.
            if (command == "stuck") Released.Wait();
            if (command == "slow") Released.Wait(cancel);
            return command;
        }
        public void Dispose() { Disposed = true; Released.Set(); }
    }

    [Theory]
    [InlineData(false, "exceeded its deadline")]
    [InlineData(true, "did not stop after cancellation")]
    public void ALaneThatDoesNotStopIsPoisonedUntilItsProcessIsGone(bool cancelled, string message)
    {
        var sessions = new List<FakeSession>();
        bool alive = true; int pid = 7;
        // When cancelled is true, the 200 ms token fires first. Otherwise the 200 ms deadline
        // does. Either way the stuck command outlives the 100 ms grace.
        using (var lane = new CadApartment(() => { var s = new FakeSession(); sessions.Add(s); return s; }, () => pid, p => alive && p == 7, cancelled ? 60000 : 200, 100, 50))
        using (var cancel = new CancellationTokenSource(cancelled ? 200 : 60000))
        {
            var error = Assert.Throws<NeedsReconciliation>(() => lane.Execute("stuck", null, cancel.Token));
            Assert.Contains(message, error.Message);
            Assert.Equal("unresponsive", Map(lane.MonitorSnapshot())["cad_lane_state"]);
            // A poisoned lane refuses every command until the process it ran against is gone.
            Assert.Throws<NeedsReconciliation>(() => lane.Execute("quick", null));
            // The process no longer matches, so the lane may replace its session. A second session
            // is expected.
            alive = false; pid = 8; sessions[0].Released.Set();
            Assert.Equal("quick", lane.Execute("quick", null));
            Assert.Equal(2, sessions.Count);
        }
    }

    [Fact]
    public void ACancelledCommandThatStopsInItsGraceLeavesTheLaneHealthy()
    {
        // slow honours cancellation, so after the 200 ms deadline it stops well within the 2 s
        // grace.
        using (var lane = new CadApartment(() => new FakeSession(), () => 7, 200, 2000, 50))
        {
            Assert.Throws<TimeoutException>(() => lane.Execute("slow", null));
            Assert.False(lane.IsPoisoned);
            Assert.Equal("quick", lane.Execute("quick", null));
        }
    }

    [Fact]
    public void ALaneThatFailsToStartReportsTheFactoryErrorOrIsStopped()
    {
        // An exception from the factory reaches the constructor's caller unchanged.
        Assert.Throws<IOException>(() => new CadApartment(() => { throw new IOException("no CAD"); }, () => 7, 1000, 100, 50));
        var late = new FakeSession();
        // A factory slower than the lane waits for its start makes construction fail. The session
        // that arrives late must still be disposed.
        Assert.Throws<InvalidOperationException>(() => new CadApartment(() => { Thread.Sleep(10500); return late; }, () => 7, 1000, 100, 50));
        for (int i = 0; i < 100 && !late.Disposed; i++) Thread.Sleep(50);
        Assert.True(late.Disposed);
    }
}
