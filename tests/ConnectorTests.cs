using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTo;
using Xunit;

// The job side of the central service, kept in memory; bodies and replies pass through Json.
sealed class ConnectorServer : IConnectorTransport
{
    /// <summary>
    /// Poll takes from Jobs and waits 100 ms before answering with an empty reply.
    /// </summary>
    public readonly BlockingCollection<Dictionary<string, object>> Jobs = new BlockingCollection<Dictionary<string, object>>();
    public readonly ConcurrentQueue<Dictionary<string, object>> Completions = new ConcurrentQueue<Dictionary<string, object>>();
    public readonly ConcurrentQueue<Dictionary<string, object>> Heartbeats = new ConcurrentQueue<Dictionary<string, object>>();
    public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
    /// <summary>
    /// Returns the error to fail a call with for a given path, or null to let it through.
    /// </summary>
    public Func<string, Exception> Fail = path => null;
    public int UploadFailures, Uploads;

    public Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel)
    {
        Calls.Enqueue(method + " " + path);
        Exception error = Fail(path);
        if (error != null) return Task.FromException<Dictionary<string, object>>(error);
        // Bodies pass through Json, so tests see them in the form they would have on the wire.
        var map = Json.Obj(Json.Read<Dictionary<string, object>>(Json.Write(body)));
        if (path.StartsWith("/v1/agent/poll"))
            return Task.Run(() =>
            {
                Dictionary<string, object> job;
                return Jobs.TryTake(out job, 100, cancel) ? Reply(new { job }) : new Dictionary<string, object>();
            });
        object reply = new { };
        if (path == "/v1/agent/register") reply = new { machine_id = "solidworks-pc", protocol = 1 };
        else if (path == "/v1/agent/heartbeat") Heartbeats.Enqueue(Json.Obj(map["status"]));
        else if (path.EndsWith("/renew")) reply = new { cancel_requested = false };
        else if (path.EndsWith("/complete")) Completions.Enqueue(map);
        return Task.FromResult(Reply(reply));
    }

    static Dictionary<string, object> Reply(object value) { return Json.Read<Dictionary<string, object>>(Json.Write(value)); }

    public Task<Dictionary<string, object>> Upload(string file, string kind, string jobId, string lease, CancellationToken cancel)
    {
        // Uploads counts attempts. The first UploadFailures attempts fail with 503, and the
        // artifact id carries the attempt number.
        int attempt = Interlocked.Increment(ref Uploads);
        if (attempt <= UploadFailures) return Task.FromException<Dictionary<string, object>>(new ConnectorError(503, "busy"));
        return Task.FromResult(Reply(new { id = "art-" + attempt, sha256 = FilePolicy.Digest(file) }));
    }

    public Task Download(string artifactId, string destination, string sha256, long expectedSize, CancellationToken cancel) { throw new NotSupportedException(); }
    public void Dispose() { }
}

[Collection("bridge data folder")]
public class ConnectorTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "connector-" + Guid.NewGuid().ToString("N"));
    readonly string frame;
    int executed;

    public ConnectorTests()
    {
        Directory.CreateDirectory(root);
        Paths.Data = Path.Combine(root, "data");
        frame = Path.Combine(root, "frame.png");
        File.WriteAllBytes(frame, new byte[] { 1, 2, 3 });
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    static Dictionary<string, object> Job(string id, string lease, int attempt, object arguments)
    {
        return Json.Read<Dictionary<string, object>>(Json.Write(new { id, kind = "solidworks_action", lease_token = lease, attempt, arguments }));
    }

    Task<RemoteOutcome> Frames(int stepIndex)
    {
        // executed counts handler runs, so redelivery tests can prove the handler did not run
        // again.
        Interlocked.Increment(ref executed);
        var outcome = new RemoteOutcome { Status = "succeeded" };
        // Two history steps. stepIndex chooses which step the frame belongs to, and 5 is out of
        // range.
        outcome.Result["history"] = new { steps = new object[] { new { label = "first" }, new { label = "second" } } };
        outcome.Files.Add(new ArtifactOutput { Path = frame, Kind = "frame", StepIndex = stepIndex });
        return Task.FromResult(outcome);
    }

    ConnectorWorker Worker(ConnectorServer server, List<string> audit = null)
    {
        // Every job gets one frame for step 1, and cpu = 3 is the status sent with heartbeats.
        return new ConnectorWorker(server, (job, cancel) => Frames(1), () => new { cpu = 3 },
            (kind, detail) => { if (audit != null) lock (audit) audit.Add(kind); }, new[] { "solidworks_action" }, 50, 50);
    }

    static void WaitFor(Func<bool> done)
    {
        // Waits up to 400 x 25 ms = 10 s.
        for (int i = 0; i < 400 && !done(); i++) Thread.Sleep(25);
        Assert.True(done());
    }

    [Fact]
    public void ConnectorRunsAJobUploadsItsFrameAndRepeatsTheCompletionOnRedelivery()
    {
        // One failed upload forces a retry, so the linked artifact is art-2.
        var server = new ConnectorServer { UploadFailures = 1 };
        var audit = new List<string>();
        var worker = Worker(server, audit);
        server.Jobs.Add(Job("job-1", "L1", 1, new { document = "a.sldprt", depth = 2 }));
        worker.Start();
        WaitFor(() => server.Completions.Count == 1);

        var completion = server.Completions.First();
        Assert.Equal("L1", completion["lease_token"]);
        Assert.Equal("succeeded", completion["status"]);
        var result = Json.Obj(completion["result"]);
        var steps = ((IEnumerable)Json.Obj(result["history"])["steps"]).Cast<Dictionary<string, object>>().ToArray();
        // The first upload failed with 503 and was retried; the second copy's id links to step 1.
        Assert.Equal(2, server.Uploads);
        Assert.False(steps[0].ContainsKey("frame_artifact_id"));
        Assert.Equal("art-2", steps[1]["frame_artifact_id"]);
        Assert.Equal(new object[] { "art-2" }, ((IEnumerable)result["artifact_ids"]).Cast<object>().ToArray());
        // The ledger records the completion once the server has answered it.
        WaitFor(() => new RemoteLedger().Load("job-1").State == "completed");
        WaitFor(() => server.Heartbeats.Any(h => Json.Str(h, "connector_state", "").StartsWith("Connected")));
        Assert.Equal(3.0, Json.Number(server.Heartbeats.First(), "cpu", 0));

        // Redelivered under a new lease (keys in another order): the same completion with the new
        // lease, and the handler does not run again.
        server.Jobs.Add(Json.Read<Dictionary<string, object>>("{\"attempt\":2,\"lease_token\":\"L2\",\"arguments\":{\"depth\":2,\"document\":\"a.sldprt\"},\"kind\":\"solidworks_action\",\"id\":\"job-1\"}"));
        WaitFor(() => server.Completions.Count == 2);
        Assert.Equal("L2", server.Completions.Last()["lease_token"]);
        Assert.Equal(Json.Write(completion["result"]), Json.Write(server.Completions.Last()["result"]));
        // Redelivery answers from the ledger, so the handler ran once and the audit shows two
        // completions.
        Assert.Equal(1, executed);
        Assert.Equal(2, audit.Count(a => a == "remote-job-complete"));

        worker.Stop();
        Assert.True(worker.RunningTask.Wait(5000));
        Assert.Equal("Disconnected", worker.State);
        Assert.True(server.Calls.Any(c => c.StartsWith("POST /v1/agent/jobs/job-1/renew")));
    }

    [Theory]
    [InlineData("changed input")]
    [InlineData("interrupted")]
    public void AnUncertainJobNeedsReconciliation(string kind)
    {
        var server = new ConnectorServer();
        var worker = Worker(server);
        var job = Job("job-2", "L1", 1, new { document = "a.sldprt" });
        // "changed input" completes job-2 and then resends it with other arguments. "interrupted"
        // leaves an executing record, so it is unknown whether the job ran.
        if (kind == "changed input") worker.Handle(job).Wait();
        else new RemoteLedger().Save(new RemoteRecord { Id = "job-2", InputHash = RemoteLedger.Fingerprint(job), State = "executing" });
        int before = executed;
        var again = kind == "changed input" ? Job("job-2", "L2", 2, new { document = "b.sldprt" }) : job;
        var error = Assert.Throws<AggregateException>(() => worker.Handle(again).Wait());
        Assert.IsType<NeedsReconciliation>(error.InnerException);
        Assert.Equal(before, executed);
    }

    [Fact]
    public void AnInvalidFrameIndexFailsTheJob()
    {
        var server = new ConnectorServer();
        var worker = new ConnectorWorker(server, (job, cancel) => Frames(5), () => new { }, (kind, detail) => { }, new string[0], 50, 50);
        worker.Handle(Job("job-3", "L1", 1, new { })).Wait();
        var completion = server.Completions.Single();
        Assert.Equal("failed", completion["status"]);
        Assert.Equal("Feature frame index is invalid", completion["error"]);
        // A failed outcome is still recorded as completed.
        Assert.Equal("completed", new RemoteLedger().Load("job-3").State);
    }

    [Theory]
    [InlineData("/v1/agent/register", 503, "Connected • waiting for jobs")]
    [InlineData("/v1/agent/register", 429, "Connected • waiting for jobs")]
    [InlineData("/v1/agent/register", 501, "Connection error")]
    [InlineData("/v1/agent/register", 401, "Connection error")]
    [InlineData("/v1/agent/heartbeat", 401, "Authentication error")]
    [InlineData("/v1/agent/heartbeat", 507, "Connection error")]
    public void FailuresAreRetriedOrStopTheWorker(string path, int status, string state)
    {
        var server = new ConnectorServer();
        int failures = 0;
        // 401, 501 and 507 fail every call. 503 and 429 fail only the first register, which is
        // retried, giving two register calls.
        bool always = status == 401 || status == 501 || status == 507;
        server.Fail = p => p == path && (always || failures++ == 0) ? new ConnectorError(status, "status " + status) : null;
        var worker = Worker(server);
        worker.Start();
        if (state.StartsWith("Connected"))
        {
            WaitFor(() => worker.Connected && worker.State == state);
            Assert.Equal(2, server.Calls.Count(c => c == "POST /v1/agent/register"));
            worker.Stop();
        }
        Assert.True(worker.RunningTask.Wait(10000));
        if (!state.StartsWith("Connected")) Assert.Equal(state, worker.State);
        Assert.False(worker.Connected);
    }
}
