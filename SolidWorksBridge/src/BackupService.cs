using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace SybeTo {
// ---------------------------------------------------------------------------
// Scheduled file backup (Bridge 1.12 / backup contract 2026-07-22).
//
// Uploads a versioned mirror of whitelisted files so an administrator can
// roll a drawing or template back after a mistake.  The server owns the
// schedule and the rules; the agent only detects when it is safe to read,
// uploads, and reports what it did.  The full contract is docs/SYBETO.md
// "Scheduled file backup".
//
// Separation rules:
//   * No file here may be opened with write access, and nothing may be
//     locked against the user -- many DWGs are open right now.  Only ever
//     OpenRead + FileShare.ReadWrite.
//   * Credentials never reach the log, a journal, an error, or the status
//     file.  Error text shown to the administrator is redacted the same way
//     as the audit log.
//   * Backup work is counted separately (server journal) and never raises
//     the transfer watchdog: a backup that the administrator cancelled must
//     not retry.
// ---------------------------------------------------------------------------
public sealed class BackupService : IDisposable {
    public const string PlanEndpoint = "/v1/agent/backup/plan";

    readonly Func<IBackupTransport> connect;
    readonly BackupSignals signals;
    readonly Action<string, object> audit;
    readonly Func<BackupPlan, List<BackupRoot>> rootProvider;
    Thread thread;
    volatile bool stopping;
    IBackupTransport api;
    volatile BackupPlan plan;
    volatile bool unsupported;
    volatile bool authBlocked;
    volatile bool storageFull;
    int planFailures;
    int runFailures;
    readonly ManualResetEvent stopSignal = new ManualResetEvent(false);
    readonly object gate = new object();
    DateTime nextPlanUtc = DateTime.MinValue;
    DateTime retryAfterUtc = DateTime.MinValue;
    readonly BackupState saved;
    string state = "disabled";
    string runId, runReason, startedUtc, currentPath, lastError;
    long filesScanned, filesPending, bytesPending, bytesUploaded;
    public readonly string Folder;

    // Knobs (tests replace roots, pacing, and URLs).
    public string ProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string DataFolder = Paths.Data;
    public int RetryBaseMilliseconds = 2000;
    public int PausePollMilliseconds = 2000;
    public int IdlePollMilliseconds = 5000;
    public int GiveUpSeconds = 1800;       // one client run cannot retry forever
    public int FinishGiveUpSeconds = 120;  // commit is idempotent and cheap
    public int MaxFailures = 20;
    public int CheckIntervalMilliseconds = 250;

    public BackupService(Func<IBackupTransport> transport, BackupSignals probes, string folder,
                         Action<string, object> log, Func<BackupPlan, List<BackupRoot>> roots = null) {
        connect = transport;
        signals = probes ?? new BackupSignals();
        Folder = folder;
        audit = log ?? delegate { };
        rootProvider = roots ?? BackupRoots.Defaults;
        saved = LoadState();
        indexFiles = saved.IndexFiles;
    }

    string StatePath { get { return Path.Combine(Folder, "state.json"); } }

    BackupState LoadState() {
        try {
            if (File.Exists(StatePath)) {
                BackupState loaded = Json.Read<BackupState>(File.ReadAllText(StatePath));
                // Only schema 1 is accepted; any other or unreadable file yields a fresh state.
                if (loaded != null && loaded.Schema == 1) return loaded;
            }
        } catch (Exception ex) { audit("backup-state-error", new { message = ex.Message }); }
        // A fresh state may repeat a window already served (reinstall),
        // and runs upload only changed files, so repetition is cheap.
        return new BackupState();
    }

    void SaveState() {
        try { Json.Atomic(StatePath, saved); } catch (Exception ex) { audit("backup-state-error", new { message = ex.Message }); }
    }

    internal bool Stopping { get { return stopping; } }
    internal bool Blocked { get { return authBlocked || unsupported; } }
    internal BackupPlan CurrentPlan { get { return plan; } }
    internal Func<BackupPlan, List<BackupRoot>> RootProvider { get { return rootProvider; } }
    internal IBackupTransport Api { get { if (api == null) api = connect(); return api; } }
    internal DateTime UtcNow() { return BackupSchedule.ToUtc(signals.Now()); }
    internal void Audit(string kind, object detail) { try { audit(kind, detail); } catch {} }
    public DateTime NextPlanUtc { get { return nextPlanUtc; } }

    public string State { get { lock (gate) return state; } }
    public string LastError { get { lock (gate) return lastError; } }

    public void Start() {
        lock (gate) {
            // Start is idempotent; a second call never creates a second worker.
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "Bridge file backup", Priority = ThreadPriority.Lowest };
        }
        thread.Start();
    }

    public void Stop() {
        stopping = true;
        stopSignal.Set();
    }

    public void Dispose() {
        Stop();
        Thread joined = thread;
        // The join is skipped on the backup thread itself, which would otherwise wait on itself
        // for the full five seconds.
        if (joined != null && joined != Thread.CurrentThread) joined.Join(5000);
    }

    void Loop() {
        BackupNative.EnterBackgroundMode();
        // Leftover spools from an aborted run would leak on disk.
        foreach (string name in new[] { "run-pending.spool", "run-deleted.spool" })
            try { File.Delete(Path.Combine(Folder, name)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        while (!stopping) {
            int delay = IdlePollMilliseconds;
            try { Step(); }
            catch (OperationCanceledException) { if (stopping) break; }
            catch (Exception ex) {
                SetError("File backup stopped unexpectedly: " + ex.Message);
                SetState("error");
                Audit("backup-error", new { message = ex.Message });
                delay = 60000;
            }
            // The wait doubles as the stop check, so Stop interrupts a pass delay immediately;
            // after an unexpected error the loop waits a minute.
            if (stopSignal.WaitOne(delay)) break;
        }
        DropTransport();
    }

    internal void DropTransport() {
        IBackupTransport client = api;
        api = null;
        if (client != null) { try { client.Dispose(); } catch {} }
    }

    // ---------------------------------------------------------------- one pass
    // A pass refreshes the plan when due, then either runs a backup or stays
    // idle with a precise state and next planned moment (never a guess).

    public void Step() {
        if (!Probe(signals.Allowed)) { SetState("disabled"); return; }
        if (UtcNow() >= nextPlanUtc) RefreshPlan();
        BackupDecision verdict = BackupPolicy.Decide(Conditions());
        if (!verdict.Run) { SetState(verdict.State); return; }
        Execute(verdict.Reason);
    }

    public BackupConditions Conditions() {
        DateTime now = signals.Now();
        BackupPlan current = plan;
        BackupConditions c = new BackupConditions {
            Allowed = Probe(signals.Allowed),
            PlanKnown = current != null && !unsupported,
            Enabled = current != null && current.Enabled,
            AuthBlocked = authBlocked,
            StorageFull = storageFull,
            BackoffActive = UtcNow() < retryAfterUtc,
            JobActive = Probe(signals.JobActive),
            CadBusy = Probe(signals.CadBusy),
            OnBattery = Probe(signals.OnBattery),
            IdleMilliseconds = Idle(),
        };
        if (current != null) {
            c.IdleMinutes = current.IdleMinutes;
            c.ManualPending = ManualPending(current);
            c.InWindow = BackupSchedule.InWindow(current.WindowStart, current.WindowEnd, now);
            string key = BackupSchedule.WindowKey(current.WindowStart, current.WindowEnd, now);
            // A nightly run counts as done only when today's window key equals the one saved after
            // the last completed or storage-full nightly run.
            c.WindowDone = key != null && key == saved.LastNightlyWindow;
        }
        return c;
    }

    internal bool ManualPending(BackupPlan current) {
        // A manual request stays pending until it completes, however long it
        // takes to reach an idle machine.
        return current != null && current.RunNowId != null && current.RunNowId != saved.LastRunNowId;
    }

    static bool Probe(Func<bool> probe) {
        // A missing or throwing probe reads as false; for Allowed that means backups stay
        // disabled.
        try { return probe != null && probe(); } catch { return false; }
    }

    long Idle() {
        // Without an idle probe, or if it throws, the machine is treated as idle indefinitely so
        // the idle gate does not block forever.
        try { return signals.IdleMilliseconds == null ? long.MaxValue : signals.IdleMilliseconds(); }
        catch { return long.MaxValue; }
    }

    // ------------------------------------------------------------- plan fetch

    internal void RefreshPlan() {
        DateTime utc = UtcNow();
        try {
            BackupPlan fresh = BackupPlan.Parse(Invoke(ct => Api.Request("GET", PlanEndpoint, null, ct), null, true, 0));
            // The plan is logged only on the first success or after recovering from unsupported,
            // not on every poll.
            if (unsupported || plan == null)
                Audit("backup-plan", new {
                    enabled = fresh.Enabled,
                    window = fresh.WindowStart.ToString("hh\\:mm") + "-" + fresh.WindowEnd.ToString("hh\\:mm"),
                });
            plan = fresh;
            unsupported = false;
            authBlocked = false;
            planFailures = 0;
            nextPlanUtc = utc.AddSeconds(fresh.PollSeconds);
            lock (gate) {
                if (lastError != null && lastError.StartsWith("Backup plan", StringComparison.Ordinal)) lastError = null;
                // The stored resync marker is a hash of the server's resync id; when the server's
                // id no longer matches, the index count reported in status is cleared to zero.
                if (saved.IndexResync != null && saved.IndexResync != Json.Hash(fresh.ResyncId ?? "")) indexFiles = 0;
            }
        } catch (BackupAuthFailure ex) {
            authBlocked = true;
            DropTransport();
            SetError(ex.Message);
            nextPlanUtc = utc.AddSeconds(plan == null ? 300 : plan.PollSeconds);
        } catch (ConnectorError ex) {
            // These statuses mean the server has no backup endpoint; the agent stays quiet and
            // checks again hourly instead of backing off as for an outage.
            if (ex.Status == 404 || ex.Status == 405 || ex.Status == 501) {
                if (!unsupported) Audit("backup-unavailable", new { status = ex.Status });
                unsupported = true;
                plan = null;
                nextPlanUtc = utc.AddHours(1);
                return;
            }
            PlanRetry(utc, "Backup plan request failed: " + ex.Message);
        } catch (InvalidDataException ex) {
            // A plan that does not parse is handled like an unsupported server: no plan, hourly
            // recheck.
            unsupported = true;
            plan = null;
            nextPlanUtc = utc.AddHours(1);
            SetError("Backup plan rejected: " + ex.Message);
        } catch (BackupGiveUp ex) {
            PlanRetry(utc, "Backup plan unavailable: " + ex.Message);
        } catch (BackupStorageFull) {
            PlanRetry(utc, "Backup plan unavailable: server storage is full.");
        }
    }

    void PlanRetry(DateTime utc, string message) {
        planFailures++;
        // Plan retry backoff doubles from 15 s per failure (15, 30, 60 ... up to 960 s after the
        // shift cap of 6), never exceeding the plan's poll interval, or 300 s before any plan is
        // known.
        int wait = Math.Min(plan == null ? 300 : plan.PollSeconds, 15 << Math.Min(planFailures - 1, 6));
        nextPlanUtc = utc.AddSeconds(wait);
        // With a plan already in hand the previous plan keeps running, so the error is only
        // surfaced when the agent has nothing to act on.
        if (plan == null) SetError(message);
    }

    internal void ExpirePlan() {
        nextPlanUtc = DateTime.MinValue;   // force a fresh GET (used on resync)
    }

    // ------------------------------------------------------------ one backup

    void Execute(string reason) {
        BackupPlan current = plan;
        string window = reason == "nightly"
            ? BackupSchedule.WindowKey(current.WindowStart, current.WindowEnd, signals.Now()) : null;
        BackupRun run = new BackupRun(this, reason);
        string outcome = run.Execute();

        // Skipped and stopped outcomes leave failure counters and persisted state untouched, so
        // the next pass decides afresh.
        if (outcome == "skipped" || outcome == "stopped") return;   // decided nothing or the agent is going away

        if (outcome == "complete") {
            runFailures = 0;
            retryAfterUtc = DateTime.MinValue;
            storageFull = false;
            saved.LastCompleteUtc = BackupSchedule.Iso(UtcNow());
            // Only the window key computed before the run is recorded, so a run that crosses
            // midnight still marks the window it started in.
            if (reason == "nightly") saved.LastNightlyWindow = window;
            else saved.LastRunNowId = run.RunNowId;
            SetError(null);
        } else if (outcome == "storage_full") {
            // Recording the window or request as served stops the same run from restarting until
            // storage is freed.
            storageFull = true;
            // Upload state was persisted before the failing read, so the
            // corrected retry resumes without repeating the work (contract 3.6).
            if (reason == "nightly") saved.LastNightlyWindow = window;
            else saved.LastRunNowId = run.RunNowId;
        } else if (outcome == "failed") {
            runFailures++;
            // Run backoff is 5, 10, 20, 40 then capped at 60 minutes for every later failure, and
            // is cleared by the next complete run.
            retryAfterUtc = UtcNow().AddMinutes(Math.Min(60, 5 << Math.Min(runFailures - 1, 4)));
            // A manual request is consumed after three failures too, but a
            // nightly window may retry its own later calendar day.
            if (reason == "manual" && runFailures >= 3) saved.LastRunNowId = run.RunNowId;
        } else if (outcome == "unsupported") {
            unsupported = true;
            plan = null;
            nextPlanUtc = UtcNow().AddHours(1);
        } else if (outcome == "auth") {
            authBlocked = true;
            // Unlike the plan-fetch path, this does not drop the transport here, because Invoke
            // already did before raising the auth failure.
            nextPlanUtc = UtcNow().AddSeconds(current.PollSeconds);
        }
        SaveState();
        if (outcome == "storage_full") { SetState("storage_full"); return; }
        if (outcome == "failed" || outcome == "auth") { SetState("error"); return; }

        // Preserve the precise idle state for the scheduler (a finished run
        // says up to date, a time gate says waiting for the window, busy says
        // paused, otherwise waiting for idle).
        BackupDecision after = BackupPolicy.Decide(Conditions());
        // A decision to run again would mean immediately starting another pass, so it is shown as
        // idle rather than repeated within this step.
        SetState(after.Run ? "idle" : after.State);
    }

    // ------------------------------------------------------ retries, gates, HTTP

    internal T Invoke<T>(Func<CancellationToken, System.Threading.Tasks.Task<T>> operation,
                         BackupRun run, bool single, int giveUpSeconds) {
        int failures = 0;
        DateTime firstUtc = DateTime.MinValue;
        while (true) {
            if (stopping) throw new OperationCanceledException();
            bool paused = false;
            using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                System.Threading.Tasks.Task<T> task;
                try { task = operation(cancel.Token); }
                catch (Exception ex) {
                    // The delegate may raise while building the task (the
                    // upload pump re-raises here); route it through the normal
                    // retry classification instead of escaping mid-run.
                    System.Threading.Tasks.TaskCompletionSource<T> failed = new System.Threading.Tasks.TaskCompletionSource<T>();
                    failed.SetException(ex);
                    task = failed.Task;
                }
                // The task is polled every 400 ms so a stop or a pause is noticed while a long
                // upload is still in flight.
                while (!Finished(task, 400)) {
                    if (stopping) cancel.Cancel();
                    else if (run != null && !paused && PauseCheck(run) != null) { paused = true; cancel.Cancel(); }
                }
                try { return task.GetAwaiter().GetResult(); }
                catch (Exception ex) {
                    if (stopping) throw new OperationCanceledException();
                    // A pause cancels the in-flight request, so that cancellation is not counted
                    // as a failure; the gate blocks until the run may continue and the operation
                    // is then rebuilt from scratch.
                    if (paused && ex is OperationCanceledException) { Gate(run); continue; }   // resume with fresh state
                    ConnectorError connector = ex as ConnectorError;
                    if (connector != null) {
                        // 401 and 403 drop the cached transport so the next attempt builds a new
                        // one, and end retrying entirely rather than hammering the server with a
                        // rejected token.
                        if (connector.Status == 401 || connector.Status == 403) {
                            DropTransport();
                            throw new BackupAuthFailure(connector.Message);
                        }
                        // 507 is never retried here; the caller maps it to the storage_full state.
                        if (connector.Status == 507) throw new BackupStorageFull();
                        // Non-transient server errors other than 408 propagate unchanged; only
                        // transient ones and request timeouts fall through to the retry below.
                        if (!connector.Transient && connector.Status != 408) throw;
                    } else if (!(ex is HttpRequestException) && !(ex is IOException) && !(ex is OperationCanceledException) &&
                               !(ex is TimeoutException) && !(ex is InvalidDataException)) {
                        throw;
                    }
                    failures++;
                    DateTime nowUtc = UtcNow();
                    if (failures == 1) firstUtc = nowUtc;
                    string message = connector != null ? connector.Message
                        : (ex is InvalidDataException) ? ex.Message : "Network unavailable; the backup retries automatically.";
                    // A single-shot call (the plan fetch) gives up on the first retryable failure;
                    // otherwise the loop ends after MaxFailures attempts or once giveUpSeconds
                    // have passed since the first failure.
                    if (single || failures >= MaxFailures || (nowUtc - firstUtc).TotalSeconds >= giveUpSeconds)
                        throw new BackupGiveUp(message);
                    SetError(message);
                    // Retry delay doubles from RetryBaseMilliseconds per failure (2 s, 4 s, 8 s
                    // ... shift capped at 10) and never exceeds five minutes; a server Retry-After
                    // of up to one hour can lengthen it but never shorten it.
                    long wait = Math.Min(300000L, (long)RetryBaseMilliseconds << Math.Min(failures - 1, 10));
                    if (connector != null && connector.RetrySeconds > 0) wait = Math.Max(wait, Math.Min(3600, connector.RetrySeconds) * 1000L);
                    if (stopSignal.WaitOne((int)wait)) throw new OperationCanceledException();
                }
            }
        }
    }

    static bool Finished(System.Threading.Tasks.Task task, int milliseconds) {
        // A faulted or cancelled task throws from Wait; it counts as finished and its exception is
        // rethrown by GetResult below.
        try { return task.Wait(milliseconds); } catch { return true; }
    }

    // Returns null while running is allowed, or the pause reason.
    internal string PauseCheck(BackupRun run) {
        // Falls back to the plan the run started with if the live plan was cleared (unsupported)
        // while running.
        BackupPlan current = plan ?? run.Plan;
        return BackupPolicy.PauseReason(run.Reason, Probe(signals.Allowed),
            BackupSchedule.InWindow(current.WindowStart, current.WindowEnd, signals.Now()),
            Idle(), current.IdleMinutes,
            Probe(signals.JobActive), Probe(signals.CadBusy), Probe(signals.OnBattery));
    }

    // Blocks between checkpoints until the run may continue.  Returns only
    // when allowed; stops are exceptions so callers cannot ignore them.
    internal void Gate(BackupRun run) {
        bool announced = false;
        while (true) {
            if (stopping) throw new OperationCanceledException();
            RefreshDuringRun(run);
            string reason = PauseCheck(run);
            if (reason == null) {
                if (announced) { SetState(run.Phase); Audit("backup-resumed", new { runId = run.RunId }); }
                return;
            }
            // Losing the window or the server connection ends the run rather than waiting, since
            // the schedule, not idleness, must reopen it.
            if (BackupPolicy.EndsRun(reason))
                throw new BackupRunEnd("paused", reason == "window"
                    ? "The backup window ended; the next window continues from here." : "Bridge was disconnected from the server.");
            // Paused state and audit entry are emitted once per pause, not on every poll.
            if (!announced) { announced = true; SetState("paused"); Audit("backup-paused", new { runId = run.RunId, reason = reason }); }
            if (stopSignal.WaitOne(PausePollMilliseconds)) throw new OperationCanceledException();
        }
    }

    // Picks up a changed/disabled plan or resync while a run is paused.
    void RefreshDuringRun(BackupRun run) {
        DateTime utc = UtcNow();
        // Between plan polls this is a no-op, so a long pause does not flood the plan endpoint.
        if (utc < nextPlanUtc) return;
        RefreshPlan();
        if (unsupported) throw new BackupUnsupported();
        if (authBlocked) throw new BackupAuthFailure(LastError ?? "The agent token was rejected.");
        BackupPlan current = plan;
        if (current == null) return;
        if (!current.Enabled) throw new BackupRunEnd("paused", "Backups were turned off on the server.");
        // A changed resync id invalidates the run's index, so the run ends and the next one starts
        // a full pass.
        if ((current.ResyncId ?? "") != (run.Plan.ResyncId ?? "")) {
            run.DropIndex = true;
            throw new BackupRunEnd("paused", "The server asked for a full resynchronization.");
        }
        if (run.Reason == "nightly" && ManualPending(current)) {
            // A manual request arriving during the window takes this machine
            // now; the nightly key stays unserved so tonight's window retries.
            throw new BackupRunEnd("paused", "A manual backup was requested and starts now.");
        }
    }

    // ------------------------------------------------------- status reporting

    internal void SetState(string value) { lock (gate) state = value; }

    internal void SetError(string value) {
        // Error text is capped at 500 characters and current paths at 1024 so the status file
        // stays bounded.
        lock (gate) lastError = value == null ? null : (value.Length > 500 ? value.Substring(0, 500) : value);
    }

    internal void RunStarted(string id, string reason) {
        lock (gate) {
            runId = id; runReason = reason; startedUtc = BackupSchedule.Iso(UtcNow());
            filesScanned = 0; filesPending = 0; bytesPending = 0; bytesUploaded = 0;
            currentPath = null; state = "scanning";
        }
    }

    internal void Progress(string path, long scanned, long pending, long pendingBytes, long uploaded) {
        lock (gate) {
            currentPath = path == null ? null : (path.Length > 1024 ? path.Substring(0, 1024) : path);
            filesScanned = scanned; filesPending = pending; bytesPending = pendingBytes; bytesUploaded = uploaded;
        }
    }

    internal void IndexCount(int count, string resyncId) {
        lock (gate) {
            indexFiles = count;
            saved.IndexFiles = count;
            saved.IndexResync = resyncId == null ? null : Json.Hash(resyncId);
        }
    }

    internal void RunEnded() {
        lock (gate) { runId = null; runReason = null; startedUtc = null; currentPath = null; }
        // State is persisted at the end of every run, including failed ones, so the index count
        // survives a restart.
        SaveState();
    }

    int indexFiles;

    public Dictionary<string, object> Status() {
        BackupPlan current = plan;
        string next = null;
        if (current != null && current.Enabled && !unsupported) {
            try { next = BackupSchedule.Iso(BackupSchedule.ToUtc(BackupSchedule.NextWindowStart(current.WindowStart, signals.Now()))); }
            catch { }
        }
        lock (gate) {
            return new Dictionary<string, object> {
                { "version", 1 }, { "state", state }, { "run_id", runId }, { "reason", runReason },
                { "started_utc", startedUtc }, { "files_scanned", filesScanned }, { "files_pending", filesPending },
                { "bytes_pending", bytesPending }, { "bytes_uploaded", bytesUploaded }, { "current_path", currentPath },
                { "last_complete_utc", saved.LastCompleteUtc }, { "last_error", lastError },
                { "next_window_utc", next }, { "index_files", indexFiles },
            };
        }
    }

    // A short summary so an administrator can see the next planned window
    // and the state of the last backup without reading the audit log.
    public string Describe() {
        Dictionary<string, object> current = Status();
        string name = Json.Str(current, "state", "");
        switch (name) {
            case "disabled": return "off";
            case "waiting_window": {
                DateTime next;
                // next_window_utc is ISO UTC; it is parsed as universal and then shown in local
                // time, with a plain message if absent or unparsable.
                if (!DateTime.TryParse(Json.Str(current, "next_window_utc", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out next)) return "waiting for the nightly window";
                return "waiting for the nightly window at " + next.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            case "waiting_idle": return "waiting until this PC is idle";
            case "scanning": return "scanning (" + Json.Str(current, "files_scanned", "") + " files)";
            case "uploading": return "uploading (" + Json.Str(current, "files_pending", "") + " files left)";
            case "paused": return "paused while this PC is in use";
            case "idle": return "up to date";
            case "storage_full": return "server storage is full";
            default: return "error: " + Json.Str(current, "last_error", "see the activity log");
        }
    }
}
}
