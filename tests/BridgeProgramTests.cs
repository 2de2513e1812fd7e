using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SybeTo;
using Xunit;

// The central service stand-in (stubs/server/server.js) on free ports with its own data folder.
sealed class StandInServer : IDisposable
{
    public readonly string Url;
    readonly Process node;
    readonly HttpClient admin = new HttpClient();

    public StandInServer(string data)
    {
        string script = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location);
        while (!File.Exists(Path.Combine(script, "stubs", "server", "server.js"))) script = Path.GetDirectoryName(script);
        var start = new ProcessStartInfo("node", "\"" + Path.Combine(script, "stubs", "server", "server.js") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        int port = FreePort();
        start.EnvironmentVariables["STUB_SERVER_PORT"] = port.ToString();
        start.EnvironmentVariables["STUB_SERVER_TLS_PORT"] = FreePort().ToString();
        start.EnvironmentVariables["STUB_SERVER_DATA"] = data;
        // This must equal the token that Enroll writes.
        start.EnvironmentVariables["STUB_SERVER_TOKEN"] = "test-token";
        node = Process.Start(start);
        // Blocks on the first output line, so no admin request is sent before the server has
        // printed it.
        Assert.StartsWith("stand-in server", node.StandardOutput.ReadLine());
        Url = "http://127.0.0.1:" + port;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public object Admin(string method, string path, object body = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
        if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
        // Read with JavaScriptSerializer instead of Json, so objects arrive as dictionaries and
        // arrays as object[].
        return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(admin.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
    }

    // The enrollment as the stand-in's `enroll` command leaves it.
    public void Enroll(string data)
    {
        Directory.CreateDirectory(Path.Combine(data, "connector"));
        // CurrentUser protection means only the same Windows user can read this back through
        // Enrollment.Load. The folder is created first because WriteAllBytes does not create it.
        File.WriteAllBytes(Enrollment.FileOf(data), ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(new { server_url = Url, token = "test-token" })), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Kill throws InvalidOperationException when node has already exited.
    /// </summary>
    public void Dispose() { try { node.Kill(); } catch (InvalidOperationException) { } admin.Dispose(); }
}

// A CAD session answering the job handler's commands with files it writes.
sealed class FakeCad : ICadSession
{
    readonly string folder;
    public FakeCad(string output) { folder = output; Directory.CreateDirectory(output); }
    public bool Connected { get { return true; } }
    public int ProcessId { get { return 0; } }
    public bool ControlEnabled { get; set; }
    public bool IsWorking { get { return false; } }
    public bool Foreground { get { return false; } }
    public string LastError { get { return null; } }
    public void Tick() { }
    public object MonitorSnapshot() { return new { connected = true, last_event = "sample", last_error = (string)null }; }

    /// <summary>
    /// The GUID prefix keeps repeated names from colliding in one folder.
    /// </summary>
    string Output(string name) { string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + name); File.WriteAllText(path, name); return path; }

    public object Execute(string command, Dictionary<string, object> args, CancellationToken cancel)
    {
        if (command == "feature_replay") return new { replay_id = "r1", steps = new[] { new { label = "Boss", image_path = Output(".png") }, new { label = "Cut", image_path = Output(".png") } } };
        if (command == "feature_video") return new { replay_id = "r2", steps = new[] { new { label = "Boss" } }, video = new { path = Output(".avi") } };
        if (command == "sketch_entities") return new { sketch = new { name = Json.Str(args, "name", "") }, circle_count = 1 };
        // Any other command fails with this text, which the window test checks verbatim.
        throw new InvalidOperationException("No feature named " + Json.Str(args, "name", "") + ".");
    }
    public void Dispose() { }
}

/// <summary>
/// The tests set the static Paths.Data, so they share a collection and never run in parallel.
/// </summary>
[Collection("bridge data folder")]
public class BridgeProgramTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
    readonly string data;

    public BridgeProgramTests()
    {
        data = Path.Combine(root, "data");
        Directory.CreateDirectory(data);
        Paths.Data = data;
    }

    /// <summary>
    /// IOException is ignored because files may still be held open at this point.
    /// </summary>
    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    static void WaitFor(Func<bool> done, int seconds = 40)
    {
        // Polls every 50 ms. The final assert evaluates once more, so success on the last tick
        // still passes.
        for (int i = 0; i < seconds * 20 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    static Dictionary<string, object> Map(object value) { return Json.Obj(value); }
    static object[] List(object value) { return ((IEnumerable)value).Cast<object>().ToArray(); }

    static Process Bridge(string arguments)
    {
        // Runs the built assembly in its own mono process, limited to 60 s.
        var start = new ProcessStartInfo("mono", "\"" + typeof(MainWindow).Assembly.Location + "\" " + arguments) { UseShellExecute = false };
        var process = Process.Start(start);
        Assert.True(process.WaitForExit(60000));
        return process;
    }

    [Fact]
    public void AFailedQuietStartExitsOneWithItsMessageLogged()
    {
        using (var process = Bridge("--managed --data \"" + data + "\""))
        {
            Assert.Equal(1, process.ExitCode);
            Assert.Contains("This computer is not enrolled", File.ReadAllText(Path.Combine(data, "background-error.txt")));
        }
    }

    [Fact]
    public void TheWindowRunsServerJobsAndASecondStartBringsItToTheFront()
    {
        using (var server = new StandInServer(Path.Combine(root, "server")))
        {
            server.Enroll(data);
            MainWindow window = null;
            var ui = new Thread(() =>
            {
                window = new MainWindow(true, false) { OpenCad = () => new FakeCad(Path.Combine(root, "frames")) };
                Application.Run(window);
            });
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                // Registered with its capabilities; the heartbeat carries the lane's sample and the backup status.
                WaitFor(() => Map(Map(server.Admin("GET", "/admin/show?what=agent"))["heartbeat"]).ContainsKey("status"));
                var agent = Map(server.Admin("GET", "/admin/show?what=agent"));
                Assert.Equal(new object[] { "solidworks_action" }, List(Map(agent["agent"])["capabilities"]));
                var telemetry = Map(Map(agent["heartbeat"])["status"]);
                Assert.Equal("healthy", telemetry["cad_lane_state"]);
                Assert.Equal("disabled", Map(telemetry["backup"])["state"]);

                string replay = (string)Map(server.Admin("POST", "/admin/jobs", new { kind = "solidworks_action", payload = new { command = "feature_replay", arguments = new { source_path = "a.sldprt" } } }))["id"];
                // FakeCad knows no such command and throws, so the job still ends as completed but
                // with the status failed.
                string failing = (string)Map(server.Admin("POST", "/admin/jobs", new { kind = "solidworks_action", payload = new { command = "sketch_entities_missing", arguments = new { name = "Sketch9" } } }))["id"];
                Func<string, Dictionary<string, object>> job = id => List(server.Admin("GET", "/admin/show?what=jobs")).Select(Map).Single(j => (string)j["id"] == id);
                // Only the second job is awaited, and the reads below take the first job's
                // completion as already present.
                WaitFor(() => (string)job(failing)["state"] == "completed");

                var steps = List(Map(Map(Map(job(replay)["completion"])["result"])["history"])["steps"]).Select(Map).ToArray();
                var artifacts = List(server.Admin("GET", "/admin/show?what=artifacts")).Select(Map).ToArray();
                Assert.Equal(2, artifacts.Length);
                Assert.All(artifacts, a => Assert.Equal(replay, a["job_id"]));
                // Each step's frame_artifact_id names one uploaded artifact, and both lists are
                // sorted so that upload order does not matter.
                Assert.Equal(artifacts.Select(a => a["id"]).OrderBy(i => i), steps.Select(s => s["frame_artifact_id"]).OrderBy(i => i));
                Assert.Equal("failed", job(failing)["status"]);
                Assert.Equal("No feature named Sketch9.", Map(job(failing)["completion"])["error"]);

                // The status file holds the heartbeat's fields for the host.
                Func<Dictionary<string, object>> status = () => Json.Read<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "status.json")));
                // The state text must match exactly, bullet character included, and a poll must
                // already have been recorded.
                WaitFor(() => Json.Str(status(), "state", "") == "Connected • waiting for jobs" && Json.Str(status(), "last_poll_utc", "") != "");
                Assert.Null(status()["current_job_id"]);
                Assert.Equal("healthy", status()["cad_lane_state"]);

                // A second, visible start finds this copy on the pipe, shows its window and ends.
                Assert.False((bool)window.Invoke(new Func<bool>(() => window.Visible)));
                using (var second = Bridge("--data \"" + data + "\""))
                    Assert.Equal(0, second.ExitCode);
                WaitFor(() => (bool)window.Invoke(new Func<bool>(() => window.Visible)), 15);
            }
            finally { WaitFor(() => window != null && window.IsHandleCreated); window.Invoke(new Action(window.Close)); }
            Assert.True(ui.Join(15000));
            // Closing the window rewrites status.json.
            Assert.Equal("Disconnected", Json.Read<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "status.json")))["state"]);
        }
    }

    [Fact]
    public void ABackupRunUploadsAMappedFolderThenOnlyItsChanges()
    {
        string drive = Path.Combine(root, "drive");
        Directory.CreateDirectory(Path.Combine(drive, "proj"));
        // The plan below and the uploaded paths use X:\proj while the files live under drive, and
        // this variable links the two.
        Environment.SetEnvironmentVariable("WIN32_DRIVE_X", drive);
        File.WriteAllText(Path.Combine(drive, "proj", "a.dwg"), "first");
        File.WriteAllText(Path.Combine(drive, "proj", "b.dwg"), "second");
        using (var server = new StandInServer(Path.Combine(root, "server")))
        {
            server.Enroll(data);
            server.Admin("POST", "/admin/plan", new { enabled = true, run_now_id = "now-1", include = new[] { @"X:\proj" }, poll_seconds = 30 });
            DateTime now = DateTime.Now;
            var enrollment = Enrollment.Load(data);
            // Now reads the captured local, so advancing now at the second step moves the
            // service's clock. An interval of 0 lets each Step run a check straight away.
            var backup = new BackupService(enrollment.Connect, new BackupSignals { Now = () => now }, Path.Combine(data, "backup"), null) { CheckIntervalMilliseconds = 0 };

            backup.Step();
            var files = List(server.Admin("GET", "/admin/show?what=files")).Select(Map).ToArray();
            Assert.Equal(new[] { @"X:\proj\a.dwg", @"X:\proj\b.dwg" }, files.Select(f => (string)f["path"]).OrderBy(p => p));
            Assert.Null(backup.Status()["last_error"]);

            File.WriteAllText(Path.Combine(drive, "proj", "b.dwg"), "changed");
            File.Delete(Path.Combine(drive, "proj", "a.dwg"));
            // Changing run_now_id from now-1 to now-2 comes before the second Step.
            server.Admin("POST", "/admin/plan", new { run_now_id = "now-2" });
            now = now.AddMinutes(1);
            backup.Step();
            var last = List(server.Admin("GET", "/admin/show?what=runs")).Select(Map).OrderBy(r => (string)r["opened_at"]).Last();
            Assert.Equal("complete", Map(last["finish"])["state"]);
            // Only b.dwg changed, so one upload, and the removed a.dwg is counted as deleted.
            Assert.Equal(1, Convert.ToInt32(Map(last["finish"])["files_uploaded"]));
            Assert.Equal(1, Convert.ToInt32(last["deleted"]));
            backup.Dispose();
        }
    }

    // A transport whose every reply is the given status, headers and body.
    sealed class Replies : HttpMessageHandler
    {
        readonly HttpResponseMessage reply;
        public Replies(HttpResponseMessage response) { reply = response; }
        /// <summary>
        /// Every request gets the same response instance.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) { return Task.FromResult(reply); }
    }

    /// <summary>
    /// Only 429 and 503 are transient and carry their Retry-After. 408, 501 and 507 are final.
    /// </summary>
    [Theory]
    [InlineData(401, null, false, 0)]
    [InlineData(403, null, false, 0)]
    [InlineData(404, null, false, 0)]
    [InlineData(408, null, false, 0)]
    [InlineData(413, null, false, 0)]
    [InlineData(429, "17", true, 17)]
    [InlineData(503, "2", true, 2)]
    [InlineData(501, null, false, 0)]
    [InlineData(507, null, false, 0)]
    public void ARefusedRequestBecomesAConnectorErrorWithItsRetryAfter(int status, string retryAfter, bool transient, int seconds)
    {
        var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent("{\"error\":\"refused here\"}") };
        if (retryAfter != null) response.Headers.TryAddWithoutValidation("Retry-After", retryAfter);
        // The URL is never contacted, because Replies answers every request.
        using (var transport = new HttpTransport("http://127.0.0.1:9", "secret-token", new Replies(response)))
        {
            // Wait wraps the failure in an AggregateException, so the inner exception is checked.
            var error = Assert.IsType<ConnectorError>(Assert.Throws<AggregateException>(() => transport.Request("GET", "/v1/agent/poll", null, CancellationToken.None).Wait()).InnerException);
            Assert.Equal(status, error.Status);
            Assert.Equal(transient, error.Transient);
            Assert.Equal(seconds, error.RetrySeconds);
            Assert.Contains("refused here", error.Message);
            // The bearer token must never leak into an error message.
            Assert.DoesNotContain("secret-token", error.Message);
        }
    }

    [Fact]
    public void ARetryAfterDateCountsFromNowAndAPastDateIsZero()
    {
        var now = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        // A fixed now is passed, so a date 90 s ahead gives 90 and a past date gives 0,
        // independent of the clock.
        Assert.Equal(90, HttpTransport.Refused(503, null, new System.Net.Http.Headers.RetryConditionHeaderValue(now.AddSeconds(90)), now).RetrySeconds);
        Assert.Equal(0, HttpTransport.Refused(503, null, new System.Net.Http.Headers.RetryConditionHeaderValue(now.AddSeconds(-5)), now).RetrySeconds);
    }

    [Fact]
    public void AReplyThatIsNotJsonIsInvalidData()
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") };
        using (var transport = new HttpTransport("http://127.0.0.1:9", "t", new Replies(response)))
            Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => transport.Request("GET", "/x", null, CancellationToken.None).Wait()).InnerException);
    }

    [Theory]
    [InlineData("feature_replay", 2, 0)]
    [InlineData("feature_video", 0, 1)]
    [InlineData("sketch_entities", 0, 0)]
    public void TheHandlerRunsACommandAndTurnsFramesAndVideosIntoArtifacts(string command, int frames, int videos)
    {
        var jobs = new CadJobs(new FakeCad(Path.Combine(root, "out")));
        var outcome = jobs.Execute(Json.Obj(new { kind = "solidworks_action", payload = new { command, arguments = new { name = "Sketch1" }, foreground = false } }), CancellationToken.None);
        Assert.Equal("succeeded", outcome.Status);
        // Frames are numbered 0 to n-1 by step. A video has no step index, and its file must
        // exist.
        Assert.Equal(Enumerable.Range(0, frames).Select(i => (int?)i), outcome.Files.Where(f => f.Kind == "frame").Select(f => f.StepIndex));
        Assert.Equal(videos, outcome.Files.Count(f => f.Kind == "video" && f.StepIndex == null && File.Exists(f.Path)));
        // When there are frames, the result holds history in place of steps.
        Assert.Equal(frames > 0, outcome.Result.ContainsKey("history") && !outcome.Result.ContainsKey("steps"));
    }

    [Theory]
    [InlineData("solidworks_action", "", typeof(ArgumentException))]
    [InlineData("screenshot", "feature_replay", typeof(NotSupportedException))]
    [InlineData("solidworks_action", "rebuild", typeof(InvalidOperationException))]
    public void TheHandlerRefusesWhatItDoesNotRun(string kind, string command, Type error)
    {
        var jobs = new CadJobs(new FakeCad(Path.Combine(root, "out")));
        Assert.IsType(error, Record.Exception(() => jobs.Execute(Json.Obj(new { kind, payload = new { command, foreground = false } }), CancellationToken.None)));
    }

    [Fact]
    public void ThePipeAnswersARequestAndRefusesAnUnknownOne()
    {
        using (new StatusPipe(request =>
        {
            // An InvalidDataException thrown here reaches the caller with the same type and
            // message.
            if (Json.Str(request, "command", "") != "status") throw new InvalidDataException("Unknown command");
            return new Dictionary<string, object> { { "ok", true }, { "state", "idle" } };
        }))
        {
            Assert.Equal("idle", Wire.Call(new Dictionary<string, object> { { "command", "status" } }, 5000)["state"]);
            Assert.Equal("Unknown command", Assert.Throws<InvalidDataException>(() => Wire.Call(new Dictionary<string, object> { { "command", "x" } }, 5000)).Message);
        }
        // Once the pipe is disposed, a call fails within its 300 ms timeout.
        Assert.ThrowsAny<Exception>(() => Wire.Call(new Dictionary<string, object> { { "command", "status" } }, 300));
    }
}
