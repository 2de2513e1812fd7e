/*
 * Registers this machine with a remote job server, long-polls it for jobs, runs each job through
 * an injected handler, uploads the handler's output files and posts a completion, while a parallel
 * heartbeat loop reports status. Run drives registration and polling and hands each job to Handle.
 * Handle records every step in a local ledger before acting, so a redelivered or interrupted job
 * is resumed from its stored outcome or refused instead of being executed twice. Three shared
 * cancellation sources split shutdown: polling aborts register and poll calls, lifetime ends the
 * heartbeat, and currentAction lets Stop interrupt the job in progress. Start is called once, and
 * Dispose releases the token sources and transport only after Run has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTo
{
    public sealed class ConnectorWorker : IDisposable
    {
        private readonly IConnectorTransport api;
        /// <summary>
        /// Receives the job dictionary and the per-job action token; its RemoteOutcome is stored in
        /// the ledger record before any upload or completion call.
        /// </summary>
        private readonly Func<Dictionary<string, object>, CancellationToken, Task<RemoteOutcome>> execute;
        /// <summary>
        /// Snapshot serialised into every heartbeat; it is round-tripped through JSON so extra keys
        /// can be added to a mutable dictionary.
        /// </summary>
        private readonly Func<object> telemetry;
        private readonly Action<string, object> audit;
        /// <summary>
        /// Persists one RemoteRecord per job id; Handle saves it after each state change so a
        /// restart sees how far the job got.
        /// </summary>
        private readonly RemoteLedger ledger = new RemoteLedger();
        /// <summary>
        /// Cancelled only in Run's finally block, which ends the heartbeat loop and any heartbeat
        /// retry.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Cancelled by Stop; it aborts register and poll retries but not a job already in Handle.
        /// </summary>
        private readonly CancellationTokenSource polling = new CancellationTokenSource();
        /// <summary>
        /// Set only while Handle is processing a job, so Stop can cancel that job's action token.
        /// </summary>
        private CancellationTokenSource currentAction;
        private readonly string[] capabilities;
        private readonly int heartbeatMs;
        private readonly int renewalMs;
        /// <summary>
        /// Checked before each poll, so a job already being handled is finished first.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Once set by the heartbeat on 401, 403 or 507, later heartbeat successes no longer mark
        /// the worker Connected.
        /// </summary>
        private volatile bool authFailed;
        public volatile bool Connected;
        public volatile string State = "Disconnected";
        public volatile string CurrentJob;
        public volatile string LastError;
        public volatile string LastHeartbeatUtc;
        public volatile string LastPollUtc;
        public Task RunningTask { get; private set; }
        public bool IsRunning { get { return RunningTask != null && !RunningTask.IsCompleted; } }
        public ConnectorWorker(IConnectorTransport transport, Func<Dictionary<string, object>, CancellationToken, Task<RemoteOutcome>> handler, Func<object> status, Action<string, object> log, string[] supported, int heartbeatInterval = 15000, int renewalInterval = 30000)
        { api = transport; execute = handler; telemetry = status; audit = log; capabilities = supported; heartbeatMs = heartbeatInterval; renewalMs = renewalInterval; }
        /// <summary>
        /// A second call throws even after the first run has completed, so a stopped worker is not
        /// restarted.
        /// </summary>
        public void Start() { if (this.RunningTask != null) { throw new InvalidOperationException("Worker already started."); } RunningTask = Task.Run(Run); }
        /// <summary>
        /// Leaves lifetime alone, so the heartbeat keeps reporting until Run's finally block
        /// cancels it.
        /// </summary>
        public void Stop() { stopping = true; State = CurrentJob == null ? "Disconnecting" : "Stopping after the active operation returns"; polling.Cancel(); var a = currentAction; if (a != null) { a.Cancel(); } }
        private static string JobPath(string id, string suffix) { return "/v1/agent/jobs/" + Paths.SafeId(id) + "/" + suffix; }
        /// <summary>
        /// Repeats one request until it succeeds, the token is cancelled, or a non-transient error
        /// occurs; transient failures never end the loop on their own.
        /// </summary>
        async Task<Dictionary<string, object>> Retry(string method, string path, object body, CancellationToken cancel)
        {
            int failures = 0;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                try { return await api.Request(method, path, body, cancel); } catch (Exception exception)
                {
                    // Cancellation and permanent authentication/protocol errors must not be reported
                    // as temporary network failures.
                    if (cancel.IsCancellationRequested) { throw; }
                    var status = exception as ConnectorError;
                    if (status != null && !status.Transient) { throw; }
                    // Any other exception type is a programming or data error and is rethrown
                    // instead of retried.
                    if (!(exception is HttpRequestException || exception is IOException || exception is OperationCanceledException || status != null)) { throw; }
                    LastError = status == null ? "Network unavailable; retrying the same request." : status.Message;
                    Connected = false;
                    // Backoff doubles per failure and is capped at 30 s: failures 0, 1, 2, 3, 4
                    // give 1, 2, 4, 8, 16 s, and every later failure gives min(30, 32) = 30 s.
                    int cap = Math.Min(30, 1 << Math.Min(failures++, 5));
                    // A server-supplied retry delay replaces the computed cap, even when it
                    // exceeds 30 s.
                    if (status != null && status.RetrySeconds > 0) { cap = status.RetrySeconds; }
                    // Clamped so that adding up to 399 ms of jitter cannot overflow int.
                    int delay = (int)Math.Min((long)cap * 1000, int.MaxValue - 400);
                    await Task.Delay(delay + new Random().Next(0, 400), cancel);
                }
            }
        }
        // Upload failure can mean the server never received the file, is still
        // storing it, or stored it but the response was lost. Such failures are
        // retried up to three attempts in total. The local artifact is retained
        // in every case.
        async Task<Dictionary<string, object>> UploadRetained(ArtifactOutput file, string digest, string jobId, string lease, CancellationToken cancel)
        {
            // Attempts are numbered 0, 1 and 2; the check on attempt >= 2 makes three tries the
            // maximum.
            for (int attempt = 0; ; attempt++)
            {
                cancel.ThrowIfCancellationRequested();
                // The file is rehashed before every attempt, so a file edited between retries is
                // never sent under the old digest.
                if (FilePolicy.Digest(file.Path) != digest) { throw new IOException("Output changed before upload; it was not sent."); }
                try { State = "Uploading artifact (attempt " + (attempt + 1) + " of 3)"; return await api.Upload(file.Path, file.Kind, jobId, lease, cancel); }
                catch (Exception error)
                {
                    cancel.ThrowIfCancellationRequested();
                    var status = error as ConnectorError;
                    // Only outcomes where the server may or may not have the file are retried:
                    // transport errors, timeouts, 408, 429 and 5xx other than 507.
                    bool unknown = error is HttpRequestException || error is OperationCanceledException || error is TimeoutException || (status != null && (status.Status == 408 || status.Status == 429 || (status.Status >= 500 && status.Status < 600 && status.Status != 507)));
                    if (!unknown || attempt >= 2) { throw; }
                    // Waits attempt + 1 seconds, raised to the server's retry hint capped at 10 s;
                    // attempt 0 with a hint of 30 waits max(1, 10) = 10 s.
                    int delay = attempt + 1;
                    if (status != null && status.RetrySeconds > 0) { delay = Math.Max(delay, Math.Min(10, status.RetrySeconds)); }
                    int wait = delay * 1000;
                    LastError = "Artifact upload interrupted; retrying the retained local output.";
                    audit("remote-upload-retry", new { job_id = jobId, attempt = attempt + 2, delay_ms = wait, status = status == null ? 0 : status.Status });
                    await Task.Delay(wait, cancel);
                }
            }
        }
        /// <summary>
        /// Posts status every heartbeatMs until lifetime is cancelled; permanent auth errors also
        /// stop the whole worker.
        /// </summary>
        async Task Heartbeat()
        {
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    // Serialising and reading back turns whatever telemetry returns into a mutable
                    // dictionary that the connector fields can be added to.
                    var payload = Json.Read<Dictionary<string, object>>(Json.Write(telemetry()));
                    payload["current_job_id"] = CurrentJob; payload["connector_state"] = State; payload["last_error"] = LastError;
                    payload["poll_progress_version"] = 1;
                    payload["last_poll_utc"] = LastPollUtc; payload["last_heartbeat_utc"] = LastHeartbeatUtc;
                    if (!payload.ContainsKey("local_agent")) { payload["local_agent"] = new { auto_start_enabled = false, running = false }; }
                    // Uses lifetime rather than polling, so heartbeats continue while Stop waits
                    // for an active job.
                    await Retry("POST", "/v1/agent/heartbeat", new { status = payload }, lifetime.Token);
                    // The timestamp is taken after the request succeeds, so it records the last
                    // acknowledged heartbeat.
                    LastHeartbeatUtc = DateTime.UtcNow.ToString("o"); if (!authFailed) { Connected = true; }
                }
                catch (ConnectorError authError) { LastError = authError.Message; Connected = false; if (authError.Status == 401 || authError.Status == 403 || authError.Status == 507) { authFailed = true; Stop(); State = authError.Status == 507 ? "Connection error" : "Authentication error"; break; } }
                catch (OperationCanceledException) { if (lifetime.IsCancellationRequested) { break; } Connected = false; }
                catch { Connected = false; LastError = "Heartbeat failed; connection may be offline."; }
                // Cancelling lifetime interrupts the wait, so the loop ends promptly when Run
                // finishes.
                try { await Task.Delay(heartbeatMs, lifetime.Token); } catch (OperationCanceledException) { break; }
            }
        }
        /// <summary>
        /// Registers, then polls and handles jobs one at a time until Stop or an error; the
        /// heartbeat starts only after registration is validated.
        /// </summary>
        async Task Run()
        {
            Task heartbeat = null;
            try
            {
                State = "Registering";
                var register = await Retry("POST", "/v1/agent/register", new { machine_name = Environment.MachineName, agent_version = "windows-bridge-1.12.7", capabilities }, polling.Token);
                // Rejects any server that does not report the expected machine id and protocol 1,
                // before any job is accepted.
                if (Json.Str(register, "machine_id", "") != "solidworks-pc" || Json.Number(register, "protocol", 0) != 1) { throw new InvalidDataException("Unexpected connector machine or protocol. No jobs were accepted."); }
                Connected = true; State = "Connected • waiting for jobs"; LastError = null; audit("connector-connected", new { machine_id = "solidworks-pc", protocol = 1 });
                heartbeat = Heartbeat();
                while (!stopping)
                {
                    // Long poll: the server may hold the request for up to 25 s and return an
                    // empty job.
                    var response = await Retry("GET", "/v1/agent/poll?wait_seconds=25", null, polling.Token);
                    LastPollUtc = DateTime.UtcNow.ToString("o");
                    var job = Json.Obj(response.ContainsKey("job") ? response["job"] : null);
                    // An empty or missing job object means the poll timed out with nothing to do.
                    if (job.Count == 0) { continue; }
                    // An exception from Handle ends the loop; a NeedsReconciliation error leaves
                    // State set to "Needs reconciliation".
                    await Handle(job); if (!stopping) { State = "Connected • waiting for jobs"; }
                }
            }
            catch (OperationCanceledException) { if (!stopping) { LastError = "Connection cancelled unexpectedly."; } }
            catch (Exception error) { LastError = error.Message; State = error is NeedsReconciliation ? "Needs reconciliation" : "Connection error"; audit("connector-error", new { message = LastError, job = CurrentJob }); }
            finally
            {
                // Cancelling lifetime here is what ends the heartbeat loop.
                Connected = false; lifetime.Cancel();
                // Error states are kept so the last failure stays visible after shutdown.
                if (State != "Needs reconciliation" && State != "Connection error" && State != "Authentication error") { State = "Disconnected"; }
            }
            if (heartbeat != null)
            {
                // Awaited so Run completes only after the heartbeat has stopped; its errors were
                // already recorded in LastError.
                try { await heartbeat; } catch { }
            }
        }
        /// <summary>
        /// Moves a job's ledger record through accepted, executing, executed, completion-ready and
        /// completed, or to needs-reconciliation on any unresolved step; a stored outcome is reused
        /// so the handler never runs twice for one job.
        /// </summary>
        public async Task Handle(Dictionary<string, object> job)
        {
            string id = Paths.SafeId(Json.Str(job, "id", ""));
            string fingerprint = RemoteLedger.Fingerprint(job);
            string lease = Json.Str(job, "lease_token", "");
            int attempt = (int)Json.Number(job, "attempt", 0);
            // A job needs a non-empty lease token of at most 200 characters and an attempt of at
            // least 1.
            if (string.IsNullOrEmpty(lease) || lease.Length > 200 || attempt < 1) { throw new InvalidDataException("Malformed job lease."); }
            CurrentJob = id;
            RemoteRecord record = ledger.Load(id);
            // Same id with a different input fingerprint is refused rather than treated as a
            // redelivery.
            if (record != null && record.InputHash != fingerprint) { throw new NeedsReconciliation("A job ID was delivered with different input. No action was repeated."); }
            // An "executing" record means a previous run stopped mid-handler, so CAD state is
            // unknown and the job is not run again.
            if (record != null && (record.State == "executing" || (record.State == "needs-reconciliation" && record.Outcome == null))) { throw new NeedsReconciliation("A previous operation was interrupted or lost its lease. Inspect SolidWorks and the local ledger before resolving this job remotely."); }
            if (record == null) { record = new RemoteRecord { Id = id, Kind = Json.Str(job, "kind", ""), InputHash = fingerprint, State = "accepted" }; }
            // A completion built under an older lease carries the old lease token, so it is
            // discarded and rebuilt; the stored outcome is still reused.
            bool sameLease = record.Lease == lease && record.Attempt == attempt;
            record.Lease = lease; record.Attempt = attempt; if (!sameLease) { record.Completion = null; }
            ledger.Save(record);
            bool leaseLost = false; bool remoteCancelled = Json.Bool(job, "cancel_requested", false);
            // renewalStop ends the renewal loop, completionStop bounds the completion POST, and
            // action cancels the handler and uploads.
            using (var renewalStop = new CancellationTokenSource()) using (var completionStop = new CancellationTokenSource()) using (var action = new CancellationTokenSource())
            {
                // Renews the lease every renewalMs; a server cancel request cancels the action,
                // and any renewal failure marks the lease lost and also aborts the completion
                // call.
                Func<Task> renew = async delegate
                {
                    while (!renewalStop.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(renewalMs, renewalStop.Token);
                            var reply = await api.Request("POST", JobPath(id, "renew"), new { lease_token = lease }, renewalStop.Token);
                            if (Json.Bool(reply, "cancel_requested", false)) { remoteCancelled = true; action.Cancel(); State = "Cancellation requested; waiting for handler to stop"; }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation from renewalStop is a normal end; any other
                            // cancellation is a request timeout and counts as lease loss.
                            if (renewalStop.Token.IsCancellationRequested) { break; }
                            leaseLost = true; action.Cancel(); completionStop.Cancel(); LastError = "Lease renewal timed out; reconciliation is required.";
                            break;
                        }
                        catch (Exception error) { leaseLost = true; action.Cancel(); completionStop.Cancel(); LastError = error is ConnectorError ? error.Message : "Lease renewal failed; reconciliation is required."; break; }
                    }
                };
                currentAction = action;
                // Stop/Shutdown may arrive after the poll but before this action
                // becomes the registered cancellation target.
                if (remoteCancelled || stopping) { action.Cancel(); }
                Task renewalTask = Task.Run(renew);
                Exception reconciliationError = null;
                try
                {
                    // A null outcome means the handler has not yet returned for this job; a
                    // redelivered job with a stored outcome skips straight to upload or
                    // completion.
                    if (record.Outcome == null)
                    {
                        // Saved before the handler is called, so a crash during execution leaves
                        // "executing" and the job is refused on redelivery.
                        record.State = "executing"; ledger.Save(record); State = "Running " + record.Kind;
                        try
                        {
                            action.Token.ThrowIfCancellationRequested();
                            // The start event is best effort, but 401, 403 and 409 fall through to
                            // the outer catch, recording a failed outcome without running the
                            // handler.
                            try { await api.Request("POST", JobPath(id, "events"), new { lease_token = lease, message = "Local handler starting", details = new { record.Kind } }, action.Token); }
                            catch (ConnectorError reportError) { if (reportError.Status == 401 || reportError.Status == 403 || reportError.Status == 409) { throw; } }
                            catch (OperationCanceledException) { action.Token.ThrowIfCancellationRequested(); }
                            catch (HttpRequestException) { }
                            record.Outcome = await execute(job, action.Token);
                            if (record.Outcome == null) { throw new InvalidOperationException("Handler returned no result."); }
                        }
                        catch (NeedsReconciliation) { throw; }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is reported as "cancelled" only when the server asked
                            // for it; local stops are reported as failures.
                            record.Outcome = new RemoteOutcome { Status = remoteCancelled ? "cancelled" : "failed", Error = remoteCancelled ? "Stopped after cancellation was requested." : "Stopped locally before the handler completed." };
                        }
                        catch (Exception error)
                        {
                            record.Outcome = new RemoteOutcome { Status = "failed", Error = error.Message };
                        }
                        // From here on the outcome is persisted, so the handler is never called
                        // again for this job.
                        record.State = "executed"; ledger.Save(record);
                    }
                    // The error text is cut to 16000 characters before it goes into the
                    // completion.
                    if (record.Outcome.Error != null && record.Outcome.Error.Length > 16000) { record.Outcome.Error = record.Outcome.Error.Substring(0, 16000); }
                    if (leaseLost) { throw new NeedsReconciliation("Lease renewal failed. The handler has returned; local output is retained. No later job will start."); }
                    // A remote cancel overrides the status even when the handler succeeded, and
                    // the note warns that its CAD changes may remain.
                    if (remoteCancelled) { record.Outcome.Status = "cancelled"; record.Outcome.Result["cancellation_note"] = "Handler has returned; earlier CAD changes may still be present."; }
                    if (record.Completion == null)
                    {
                        try
                        {
                            // Files that already have a server id are skipped, so a resumed
                            // transfer sends only what is still missing.
                            foreach (var file in record.Outcome.Files)
                            {
                                action.Token.ThrowIfCancellationRequested();
                                if (!string.IsNullOrEmpty(file.Id)) { continue; }
                                string newDigest = FilePolicy.Digest(file.Path);
                                // A stored digest must still match the file on disk, otherwise the
                                // output changed after it was recorded.
                                if (file.Sha256 != null && newDigest != file.Sha256) { throw new IOException("Output changed before upload; it was not sent."); }
                                var reply = await UploadRetained(file, newDigest, id, lease, action.Token);
                                if (Json.Str(reply, "sha256", "") != newDigest) { throw new IOException("Uploaded artifact checksum did not match the local output."); }
                                // Saved after each file so a restart does not upload an already
                                // acknowledged file again.
                                file.Id = Paths.SafeId(Json.Str(reply, "id", "")); file.Sha256 = newDigest; ledger.Save(record);
                            }
                        }
                        catch (OperationCanceledException) { record.Outcome.Status = remoteCancelled ? "cancelled" : "failed"; record.Outcome.Error = "Transfer stopped; local output was retained."; }
                        catch (Exception error) { record.Outcome.Status = "failed"; record.Outcome.Error = error is ConnectorError ? error.Message : "Artifact transfer failed; local output retained. A lost upload response can leave an unacknowledged server copy."; }
                        // Checked after the transfer, because the renewal loop may have cancelled
                        // it while marking the lease lost.
                        if (leaseLost) { throw new NeedsReconciliation("Lease lost during transfer. Local output retained; no later job will start."); }
                        // Links each uploaded frame image to its history step by StepIndex; for
                        // example StepIndex 2 with three steps sets steps[2]["frame_artifact_id"],
                        // and an out-of-range index fails the job.
                        try { object h; if (record.Outcome.Result.TryGetValue("history", out h)) { var history = Json.Obj(h); object s; if (history.TryGetValue("steps", out s)) { var steps = ((System.Collections.IEnumerable)s).Cast<object>().Select(value => Json.Read<Dictionary<string, object>>(Json.Write(value))).ToArray(); foreach (var image in record.Outcome.Files.Where(f => f.StepIndex.HasValue && !string.IsNullOrEmpty(f.Id))) { if (image.StepIndex.Value < 0 || image.StepIndex.Value >= steps.Length) { throw new IOException("Feature frame index is invalid"); } steps[image.StepIndex.Value]["frame_artifact_id"] = image.Id; } history["steps"] = steps; record.Outcome.Result["history"] = history; } } }
                        catch (IOException error) { record.Outcome.Status = "failed"; record.Outcome.Error = error.Message; }
                        // Lists only files that received a server id, so a partial transfer
                        // reports just the uploaded artifacts.
                        record.Outcome.Result["artifact_ids"] = record.Outcome.Files.Where(f => !string.IsNullOrEmpty(f.Id)).Select(f => f.Id).ToArray();
                        // The completion is frozen with its lease token and persisted, so a retry
                        // resends exactly the same body.
                        record.Completion = new Dictionary<string, object> { { "lease_token", lease }, { "status", record.Outcome.Status }, { "result", record.Outcome.Result }, { "error", record.Outcome.Error } };
                        record.State = "completion-ready"; ledger.Save(record);
                    }
                    // Bounds the completion retries to 90 s; a timeout reaches the catch below and
                    // marks the job for reconciliation.
                    completionStop.CancelAfter(TimeSpan.FromSeconds(90));
                    await Retry("POST", JobPath(id, "complete"), record.Completion, completionStop.Token);
                    record.State = "completed"; ledger.Save(record); audit("remote-job-complete", new { id, kind = record.Kind, status = record.Outcome.Status }); CurrentJob = null; LastError = null;
                }
                catch (Exception error)
                {
                    // Any failure after acceptance leaves the record in needs-reconciliation,
                    // which blocks automatic re-execution on redelivery.
                    record.State = "needs-reconciliation"; ledger.Save(record);
                    reconciliationError = error is NeedsReconciliation ? error : new NeedsReconciliation("Job output was retained, but acknowledgement/lease is unresolved. Review job " + id + " before resuming.");
                }
                finally
                {
                    // The renewal loop is stopped before it is awaited, so the await below cannot
                    // hang.
                    renewalStop.Cancel();
                    currentAction = null;
                }
                // Renewal errors were already reflected in leaseLost and LastError.
                try { await renewalTask; } catch { }
                // Rethrown after cleanup so Run stops polling and shows the reconciliation state.
                if (reconciliationError != null) { throw reconciliationError; }
            }
        }
        public void Dispose()
        {
            // Cancels polling and any active job before deciding whether the shared resources can
            // be released now.
            Stop();
            // Shared token sources and the transport are disposed only once Run has finished,
            // because a running loop still uses them; a running loop has them disposed when it ends.
            if (!IsRunning)
            {
                lifetime.Dispose();
                polling.Dispose();
                api.Dispose();
            }
            else RunningTask.ContinueWith(delegate { lifetime.Dispose(); polling.Dispose(); api.Dispose(); });
        }
    }
}
