/*
 * Runs every call into a CAD session on one dedicated STA thread with a Windows Forms message
 * pump, and tracks whether that thread, the lane, can still be used. Execute and
 * BeginExternalAutomation first look for a stalled sampler, then get the lane through HealthyLane,
 * which replaces a poisoned lane only once the poisoned process is gone. They then claim the
 * single job slot under gate and poll the lane's task every 20 ms, poisoning the lane when a
 * deadline or cancellation grace runs out. Between jobs, a timer on the lane samples the session
 * into cached fields, which MonitorSnapshot and the properties read without touching the lane.
 * Each callback from a lane first checks that it is still current, so a replaced lane cannot
 * change state, and recoveryGate is always taken before gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SybeTo {
public sealed class CadApartment : ICadSession, IDisposable {
    /// <summary>
    /// gate guards every mutable field below and the lanes list; recoveryGate keeps lane
    /// replacement to one caller at a time.
    /// </summary>
    private readonly object gate = new object();
    private readonly object recoveryGate = new object();
    private readonly Func<ICadSession> create;
    private readonly Func<int> processIdentity;
    private readonly Func<int, bool> processAlive;
    private int commandTimeoutMs;
    private int cancelGraceMs;
    private int tickMs;
    private int staleSampleMs;
    /// <summary>
    /// Ten minutes (600,000 ms), used instead of commandTimeoutMs for the plan phase of
    /// feature_video; no constructor sets it.
    /// </summary>
    private int videoPlanTimeoutMs = 10 * 60 * 1000;
    /// <summary>
    /// Every lane ever started, so Dispose can also stop lanes that were replaced.
    /// </summary>
    private readonly List<Lane> lanes = new List<Lane>();
    private Lane current;
    private bool disposed;
    /// <summary>
    /// A passive poison comes from stalled sampling or refresh, and a later successful sample or
    /// finished command clears it; a poison from a command timeout or a lane crash lasts until
    /// HealthyLane replaces the lane.
    /// </summary>
    private bool poisoned;
    private bool passivePoison;
    /// <summary>
    /// Set once the lane thread has actually begun the queued command, so the snapshot can tell
    /// queued work from running work.
    /// </summary>
    private bool commandEntered;
    private bool externalAutomation;
    private string commandName;
    private string externalCommand;
    private string lastError;
    private DateTime commandStartedUtc;
    private DateTime externalStartedUtc;
    private DateTime lastSampleUtc;
    /// <summary>
    /// Until this time DetectStaleSample does nothing, which gives the sampler time to resume after
    /// an external lease ends.
    /// </summary>
    private DateTime samplingResumeGraceUntil;
    /// <summary>
    /// Zero means no process has been sampled yet; readers then fall back to processIdentity.
    /// </summary>
    private int cachedProcessId;
    /// <summary>
    /// The process in use when the lane was poisoned; zero means it was unknown.
    /// </summary>
    private int poisonedProcessId;
    private bool cachedConnected;
    private bool cachedForeground;
    private bool controlEnabled;
    private bool sessionWorking;
    /// <summary>
    /// Last value returned by the session's MonitorSnapshot; it is serialized and reparsed on every
    /// read.
    /// </summary>
    private object snapshot = new { connected = false, last_event = (string)null, last_error = "Waiting for the first SolidWorks sample" };

    /// <summary>
    /// Treats a pid as alive only while processId still returns that same pid, so a poisoned
    /// process counts as gone once the lookup reports a different process or 0. Uses a 30,000 ms
    /// stale-sample interval.
    /// </summary>
    public CadApartment(Func<ICadSession> factory, Func<int> processId, int timeoutMs, int cancellationGraceMs, int sampleIntervalMs) {
        create = factory;
        processIdentity = processId;
        var live = processIdentity;
        processAlive = pid => live() == pid;
        Initialize(timeoutMs, cancellationGraceMs, sampleIntervalMs, 30000);
    }

    /// <summary>The lane over the one SolidWorks process of this user session.</summary>
    public CadApartment(Func<ICadSession> factory, int timeoutMs, int cancellationGraceMs, int sampleIntervalMs)
        : this(factory, CurrentSolidWorksProcess, SolidWorksProcessAlive, timeoutMs, cancellationGraceMs, sampleIntervalMs) { }

    /// <summary>
    /// Takes an explicit liveness probe; the next overload also takes the stale-sample interval.
    /// </summary>
    public CadApartment(Func<ICadSession> factory, Func<int> processId, Func<int, bool> isProcessAlive, int timeoutMs, int cancellationGraceMs, int sampleIntervalMs) {
        create = factory;
        processIdentity = processId;
        processAlive = isProcessAlive;
        Initialize(timeoutMs, cancellationGraceMs, sampleIntervalMs, 30000);
    }

    public CadApartment(Func<ICadSession> factory, Func<int> processId, Func<int, bool> isProcessAlive, int timeoutMs, int cancellationGraceMs, int sampleIntervalMs, int staleSamplingMs) {
        create = factory;
        processIdentity = processId;
        processAlive = isProcessAlive;
        Initialize(timeoutMs, cancellationGraceMs, sampleIntervalMs, staleSamplingMs);
    }

    /// <summary>
    /// All four intervals must be at least 1 ms. Starting the first lane blocks for up to 10 s
    /// while its thread creates the session.
    /// </summary>
    private void Initialize(int timeoutMs, int cancellationGraceMs, int sampleIntervalMs, int staleSamplingMs) {
        if (create == null || processIdentity == null || processAlive == null) throw new ArgumentNullException();
        if (timeoutMs < 1 || cancellationGraceMs < 1 || sampleIntervalMs < 1 || staleSamplingMs < 1) throw new ArgumentOutOfRangeException();
        commandTimeoutMs = timeoutMs;
        cancelGraceMs = cancellationGraceMs;
        tickMs = sampleIntervalMs;
        staleSampleMs = staleSamplingMs;
        StartLane();
    }

    /// <summary>
    /// Returns a pid only when exactly one SLDWORKS process runs in this Windows session. No
    /// process, several processes (for example two instances) or any lookup error all give 0, which
    /// callers read as no process.
    /// </summary>
    internal static int CurrentSolidWorksProcess() {
        var session = Process.GetCurrentProcess().SessionId;
        try {
            var found = Process.GetProcessesByName("SLDWORKS").Where(p => p.SessionId == session).Select(p => p.Id).Distinct().ToArray();
            return found.Length == 1 ? found[0] : 0;
        } catch { return 0; }
    }

    /// <summary>
    /// Pid 0 is never alive. A process in another session counts as not alive, and any exception,
    /// such as a pid that no longer exists, yields false.
    /// </summary>
    internal static bool SolidWorksProcessAlive(int pid) {
        if (pid == 0) return false;
        try {
            using (var process = Process.GetProcessById(pid))
                return process.SessionId == Process.GetCurrentProcess().SessionId && !process.HasExited;
        } catch { return false; }
    }

    /// <summary>
    /// The lane is built outside gate because its constructor can block for up to 10 s; if Dispose
    /// ran meanwhile, the new lane is stopped. All per-lane state is reset so nothing from a
    /// poisoned lane carries over, and lastSampleUtc starts at now so staleness is timed from the
    /// new lane.
    /// </summary>
    private void StartLane() {
        var lane = new Lane(this, create, tickMs);
        lock (gate) {
            if (disposed) { lane.Stop(); throw new ObjectDisposedException("CadApartment"); }
            lanes.Add(lane); current = lane;
            poisoned = false; passivePoison = false; poisonedProcessId = 0;
            commandName = null; commandEntered = false; externalAutomation = false; externalCommand = null; lastError = null;
            lastSampleUtc = DateTime.UtcNow;
            samplingResumeGraceUntil = DateTime.MinValue;
            cachedProcessId = 0; cachedConnected = false; cachedForeground = false; sessionWorking = false;
            snapshot = new { connected = false, last_event = (string)null, last_error = "Waiting for the first SolidWorks sample" };
        }
    }

    /// <summary>
    /// An unpoisoned lane is returned as is. A poisoned lane is replaced only when its process is
    /// no longer alive, or when its pid was unknown and some process is now visible; with
    /// poisonedProcessId 0 and live 0 it still throws. Stop and StartLane run outside gate because
    /// StartLane blocks and takes gate itself.
    /// </summary>
    private Lane HealthyLane() {
        lock (recoveryGate) {
            Lane stale;
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("CadApartment");
                if (!poisoned) return current;
                var live = processIdentity();
                if ((poisonedProcessId != 0 && processAlive(poisonedProcessId)) || (poisonedProcessId == 0 && live == 0))
                    throw new NeedsReconciliation(lastError ?? "The SolidWorks command lane needs reconciliation.");
                stale = current;
            }
            // Stop only posts an exit, so the old thread may still be running while the new one
            // starts.
            stale.Stop();
            StartLane();
            lock (gate) return current;
        }
    }

    public object Execute(string command, Dictionary<string, object> args) { return Execute(command, args, CancellationToken.None); }
    public object Execute(string command, Dictionary<string, object> args, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        DetectStaleSample();
        var lane = HealthyLane();
        lock (gate) {
            // Checked again under gate because another caller may have poisoned or replaced the
            // lane after HealthyLane returned.
            if (poisoned || !ReferenceEquals(lane, current)) throw new NeedsReconciliation(lastError ?? "The SolidWorks command lane needs reconciliation.");
            if (externalAutomation) throw new InvalidOperationException("External SolidWorks automation is executing.");
            if (commandName != null) throw new InvalidOperationException("Another SolidWorks job is executing.");
            // Claims the single job slot; CommandFinished on the lane thread releases it.
            commandName = command; commandStartedUtc = DateTime.UtcNow; commandEntered = false; lastError = null;
        }
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
            // A null args becomes an empty dictionary here, while the deadline choice below still
            // tests the original args.
            var task = lane.Begin(command, args ?? new Dictionary<string, object>(), timeout.Token);
            // The feature_video plan phase gets its own, longer budget.
            var deadlineMs = command == "feature_video"
                && args != null && Json.Str(args, "phase", "") == "plan"
                ? videoPlanTimeoutMs : commandTimeoutMs;
            var deadline = DateTime.UtcNow.AddMilliseconds(deadlineMs);
            var deadlineFired = false;
            var stopBy = DateTime.MaxValue;
            var stopping = false;
            // Caller cancellation starts a grace of cancelGraceMs, and the deadline cancels the
            // linked token and restarts that grace. Example: with a 60,000 ms timeout and 5,000 ms
            // grace, the token is cancelled at 60 s and the lane is poisoned at 65 s if the
            // command is still running.
            while (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(20)) {
                // An internally expired command must observe the same cancellation
                // token and retain the same short recovery grace. Do not abandon the
                // worker immediately merely because the caller's timeout fired.
                if (!stopping && cancel.IsCancellationRequested) { stopping = true; stopBy = DateTime.UtcNow.AddMilliseconds(cancelGraceMs); }
                if (!deadlineFired && DateTime.UtcNow >= deadline) {
                    deadlineFired = true;
                    timeout.Cancel();
                    stopBy = DateTime.UtcNow.AddMilliseconds(cancelGraceMs);
                }
                // The poison is hard, so CommandFinished later keeps commandName set and no new
                // job can start on a lane whose command may still be running.
                if ((stopping || deadlineFired) && DateTime.UtcNow >= stopBy) {
                    Poison(lane, deadlineFired ? "exceeded its deadline" : "did not stop after cancellation");
                    throw new NeedsReconciliation("SolidWorks command " + command + " " + (deadlineFired ? "exceeded its deadline" : "did not stop after cancellation") + ". Its outcome is uncertain; inspect SolidWorks before resolving the job.");
                }
            }
            // A command that stops within the grace returns or throws normally. Only a
            // cancellation after the deadline is turned into TimeoutException.
            try { return task.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (deadlineFired) {
                throw new TimeoutException("SolidWorks command exceeded its deadline and stopped during the cancellation grace period.");
            }
        }
    }

    /// <summary>
    /// Claims the job slot for work done outside the lane, then waits for a barrier on the pump so
    /// any sampling tick already running has finished. While the lease is held, timer ticks skip
    /// sampling because CommandActive returns true.
    /// </summary>
    public IExternalCadLease BeginExternalAutomation(string command, CancellationToken cancel) {
        if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("External automation command is required.");
        cancel.ThrowIfCancellationRequested();
        DetectStaleSample();
        var lane = HealthyLane();
        lock (gate) {
            if (poisoned || !ReferenceEquals(lane, current)) throw new NeedsReconciliation(lastError ?? "The SolidWorks command lane needs reconciliation.");
            if (commandName != null || externalAutomation) throw new InvalidOperationException("Another SolidWorks job is executing.");
            externalAutomation = true;
            externalCommand = command;
            externalStartedUtc = DateTime.UtcNow;
            lastError = null;
        }

        try {
            var barrier = lane.Barrier();
            // The barrier wait is bounded by staleSampleMs; if it expires, the lane gets a passive
            // poison and no lease is returned.
            var deadline = DateTime.UtcNow.AddMilliseconds(staleSampleMs);
            while (!((IAsyncResult)barrier).AsyncWaitHandle.WaitOne(20)) {
                cancel.ThrowIfCancellationRequested();
                if (DateTime.UtcNow >= deadline) {
                    lock (gate) if (ReferenceEquals(lane, current)) {
                            poisoned = true; passivePoison = true;
                            poisonedProcessId = cachedProcessId != 0 ? cachedProcessId : processIdentity();
                            lastError = "SolidWorks status sampling did not stop before external automation.";
                        }
                    throw new NeedsReconciliation("SolidWorks status sampling did not stop before external automation. No external command was started.");
                }
            }
            barrier.GetAwaiter().GetResult();
            return new ExternalLease(this, lane);
        } catch {
            EndExternalAutomation(lane);
            throw;
        }
    }

    /// <summary>
    /// Runs a Tick and a sample on the lane after external work. Without cancellation the wait has
    /// no deadline; after cancellation it is bounded by cancelGraceMs.
    /// </summary>
    private object RefreshAfterExternal(Lane lane, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        lock (gate) if (!ReferenceEquals(lane, current) || !externalAutomation) throw new InvalidOperationException("External SolidWorks automation lease is no longer active.");
        var refresh = lane.Refresh(cancel);
        var stopping = false;
        var stopBy = DateTime.MaxValue;
        while (!((IAsyncResult)refresh).AsyncWaitHandle.WaitOne(20)) {
            if (!stopping && cancel.IsCancellationRequested) { stopping = true; stopBy = DateTime.UtcNow.AddMilliseconds(cancelGraceMs); }
            if (stopping && DateTime.UtcNow >= stopBy) {
                lock (gate) if (ReferenceEquals(lane, current)) {
                        poisoned = true; passivePoison = true;
                        poisonedProcessId = cachedProcessId != 0 ? cachedProcessId : processIdentity();
                        lastError = "SolidWorks status refresh did not stop after external automation.";
                    }
                throw new NeedsReconciliation("SolidWorks status refresh did not stop after external automation. The external process outcome was retained.");
            }
        }
        return refresh.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The resume grace is max(staleSampleMs, 2 × tickMs); for example, 30,000 and 1,000 give
    /// 30,000 ms before a missing sample counts as stale.
    /// </summary>
    private void EndExternalAutomation(Lane lane) {
        lock (gate) {
            if (ReferenceEquals(lane, current) && externalAutomation) {
                externalAutomation = false;
                externalCommand = null;
                samplingResumeGraceUntil = DateTime.UtcNow.AddMilliseconds(Math.Max(staleSampleMs, tickMs * 2));
            }
        }
    }

    /// <summary>
    /// A command poison is not passive, so successful samples cannot clear it. Calls from a
    /// replaced lane are ignored.
    /// </summary>
    private void Poison(Lane lane, string reason) {
        lock (gate) {
            if (!ReferenceEquals(lane, current)) return;
            poisoned = true; passivePoison = false;
            poisonedProcessId = cachedProcessId != 0 ? cachedProcessId : processIdentity();
            lastError = "SolidWorks command " + commandName + " " + reason + ".";
        }
    }

    /// <summary>
    /// Poisons only when no job or lease is active, a process exists, any resume grace has passed
    /// and the last sample is older than staleSampleMs; with 30,000 ms and a last sample 31 s ago,
    /// the lane is poisoned. processIdentity runs before gate because it may enumerate processes.
    /// </summary>
    private void DetectStaleSample() {
        var pid = processIdentity();
        lock (gate) {
            if (disposed || poisoned || commandName != null || externalAutomation || pid == 0 ||
                DateTime.UtcNow <= samplingResumeGraceUntil || (DateTime.UtcNow - lastSampleUtc) <= TimeSpan.FromMilliseconds(staleSampleMs)) return;
            poisoned = true; passivePoison = true;
            poisonedProcessId = pid;
            lastError = "SolidWorks status sampling stopped responding. Inspect startup dialogs or restart SolidWorks before resolving CAD work.";
        }
    }

    private void CommandEntered(Lane lane) {
        lock (gate) if (ReferenceEquals(lane, current)) commandEntered = true;
    }

    private bool CommandActive(Lane lane) {
        lock (gate) return ReferenceEquals(lane, current) && (commandName != null || externalAutomation);
    }

    private bool CurrentHealthy(Lane lane) {
        lock (gate) return ReferenceEquals(lane, current) && !poisoned;
    }

    /// <summary>
    /// Runs after every command. It takes a fresh sample while the lane is healthy, then frees the
    /// slot unless the lane has a hard poison, which leaves commandName set.
    /// </summary>
    private void CommandFinished(Lane lane) {
        if (CurrentHealthy(lane)) {
            try { lane.Session.Tick(); Sample(lane); } catch (Exception error) { SampleFailed(lane, error); }
        }
        lock (gate) {
            if (!ReferenceEquals(lane, current) || (poisoned && !passivePoison)) return;
            if (passivePoison) { poisoned = false; passivePoison = false; poisonedProcessId = 0; }
            commandName = null;
            commandEntered = false;
        }
    }

    /// <summary>
    /// Runs on the lane thread. A successful sample proves the sampler responds, so it clears a
    /// passive poison. The value is returned even from a replaced lane, so Refresh still completes.
    /// </summary>
    private object Sample(Lane lane) {
        var value = lane.Session.MonitorSnapshot();
        lock (gate) {
            if (!ReferenceEquals(lane, current) || (poisoned && !passivePoison)) return value;
            if (passivePoison) { poisoned = false; passivePoison = false; poisonedProcessId = 0; }
            snapshot = value;
            cachedConnected = lane.Session.Connected;
            cachedProcessId = lane.Session.ProcessId;
            cachedForeground = lane.Session.Foreground;
            controlEnabled = lane.Session.ControlEnabled;
            sessionWorking = lane.Session.IsWorking;
            lastError = lane.Session.LastError;
            lastSampleUtc = DateTime.UtcNow;
            samplingResumeGraceUntil = DateTime.MinValue;
        }
        return value;
    }

    /// <summary>
    /// A failed sample still counts as a response for staleness, so only a hung sampler, not one
    /// that throws, triggers stale poisoning.
    /// </summary>
    private void SampleFailed(Lane lane, Exception error) {
        lock (gate) if (ReferenceEquals(lane, current) && !poisoned) {
                lastError = error.Message;
                lastSampleUtc = DateTime.UtcNow;
                samplingResumeGraceUntil = DateTime.MinValue;
            }
    }

    /// <summary>
    /// Called when the lane thread fails after startup. If cachedProcessId is 0, HealthyLane
    /// replaces the lane only once processIdentity returns a nonzero pid.
    /// </summary>
    private void LaneFailed(Lane lane, Exception error) {
        lock (gate) if (ReferenceEquals(lane, current)) { poisoned = true; passivePoison = false; poisonedProcessId = cachedProcessId; lastError = error.Message; }
    }

    /// <summary>
    /// Copies the snapshot by writing and reading JSON, then adds lane state. The state is
    /// unresponsive if poisoned, otherwise busy if a job or lease is active, otherwise healthy.
    /// </summary>
    public object MonitorSnapshot() {
        DetectStaleSample();
        lock (gate) {
        var value = Json.Read<Dictionary<string, object>>(Json.Write(snapshot));
        var observedProcess = cachedProcessId != 0 ? cachedProcessId : processIdentity();
        value["process_id"] = observedProcess;
        // Always present, so the reader never has to test a missing key.
        value["process_observed"] = observedProcess != 0;
        bool busy = commandName != null; var lease = externalAutomation;
        value["cad_lane_state"] = poisoned ? "unresponsive" : (busy || lease) ? "busy" : "healthy";
        value["command_in_progress"] = busy || lease;
        // A lease is reported as "external:" followed by its command; otherwise the Execute
        // command name, or null when idle.
        value["cad_command"] = lease ? "external:" + externalCommand : commandName;
        var started = lease ? externalStartedUtc : commandStartedUtc;
        value["cad_command_started_utc"] = (busy || lease) ? started.ToString("o") : null;
        value["cad_command_elapsed_seconds"] = (busy || lease) ? (DateTime.UtcNow - started).TotalSeconds : 0d;
        value["cad_command_entered"] = lease || commandEntered;
        if (lastError != null) value["last_error"] = lastError;
        return value;
        }
    }
    public bool Connected { get { lock (gate) return cachedConnected; } }
    public int ProcessId { get { lock (gate) return cachedProcessId != 0 ? cachedProcessId : processIdentity(); } }
    public bool ControlEnabled {
        get { lock (gate) return controlEnabled; }
        // The cached value is updated at once and the session change is posted to the lane thread;
        // a failed post is ignored.
        set {
            Lane lane;
            lock (gate) { controlEnabled = value; lane = current; }
            try { lane.Pump.BeginInvoke((Action)(() => lane.Session.ControlEnabled = value)); } catch { }
        }
    }
    public bool IsWorking { get { lock (gate) return commandName != null || externalAutomation || sessionWorking; } }
    public bool IsPoisoned { get { lock (gate) return poisoned; } }
    public bool Foreground { get { lock (gate) return cachedForeground; } }
    public string LastError { get { lock (gate) return lastError; } }
    /// <summary>
    /// Does nothing, because each lane's own timer drives sampling.
    /// </summary>
    public void Tick() { }

    /// <summary>
    /// Stops every lane, then joins each for up to 2 s. A lane's own thread is not joined, since a
    /// thread cannot wait for itself.
    /// </summary>
    public void Dispose() {
        Lane[] toStop;
        lock (gate) {
            if (disposed) return;
            disposed = true; toStop = lanes.ToArray();
        }
        foreach (var lane in toStop) lane.Stop();
        foreach (var lane in toStop) if (!ReferenceEquals(lane.Thread, Thread.CurrentThread)) lane.Thread.Join(2000);
    }

    /// <summary>
    /// One STA thread per lane. It owns the pump control, the message loop context and the session,
    /// and all session calls are marshalled onto it.
    /// </summary>
    private sealed class Lane {
        private readonly CadApartment owner;
        private readonly Func<ICadSession> factory;
        private readonly int tickMs;
        private readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        private volatile bool abandoned;
        public readonly Thread Thread;
        public Control Pump;
        public ApplicationContext Context;
        public ICadSession Session;

        public Lane(CadApartment parent, Func<ICadSession> create, int interval) {
            owner = parent; factory = create; tickMs = interval;
            Thread = new Thread(Run) { IsBackground = true, Name = "SolidWorks COM apartment" };
            Thread.SetApartmentState(ApartmentState.STA); Thread.Start();
            // Waits up to 10 s for the thread to create the pump and session. On timeout it marks
            // the lane abandoned, so Run exits after the factory returns instead of pumping. A
            // startup exception is rethrown here.
            if (!((IAsyncResult)ready.Task).AsyncWaitHandle.WaitOne(10000)) { abandoned = true; Stop(); throw new InvalidOperationException("SolidWorks COM apartment did not start."); }
            if (ready.Task.IsFaulted) ready.Task.GetAwaiter().GetResult();
        }

        private void Run() {
            try {
                using (new ComRetryFilter()) {
                    // Reading Handle creates the window on this thread, so BeginInvoke from other
                    // threads runs delegates here.
                    Pump = new Control(); var _ = Pump.Handle;
                    Context = new ApplicationContext();
                    Session = factory();
                    var timer = new System.Windows.Forms.Timer { Interval = tickMs };
                    // Timer ticks run on this thread through the message loop and skip sampling
                    // while a job or lease holds the slot.
                    timer.Tick += (sender, args) => { if (!owner.CommandActive(this)) Sample(); };
                    timer.Start();
                    ready.SetResult(true);
                    // A lane whose start timed out ends as soon as its factory returns.
                    if (!abandoned) Application.Run(Context);
                    // Reached after the loop exits through Stop; the session is disposed on its
                    // own thread and errors are ignored.
                    timer.Stop(); timer.Dispose();
                    try { Session.Dispose(); } catch { }
                    Pump.Dispose();
                }
            } catch (Exception error) {
                // Before ready completes, the error goes to the constructor; after that, it
                // poisons the lane.
                if (!ready.Task.IsCompleted) ready.SetException(error); else owner.LaneFailed(this, error);
            }
        }

        private void Sample() {
            try { Session.Tick(); owner.Sample(this); } catch (Exception error) { owner.SampleFailed(this, error); }
        }

        /// <summary>
        /// CommandFinished runs on both paths before the task completes, so the slot is released
        /// and a sample taken before the waiter sees the result. If posting fails, the task faults
        /// and the slot is released at once.
        /// </summary>
        public Task<object> Begin(string command, Dictionary<string, object> args, CancellationToken cancel) {
            var completion = new TaskCompletionSource<object>();
            try {
                Pump.BeginInvoke((Action)(() => {
                    try {
                        owner.CommandEntered(this);
                        var result = Session.Execute(command, args, cancel);
                        owner.CommandFinished(this);
                        completion.SetResult(result);
                    } catch (Exception error) {
                        owner.CommandFinished(this);
                        completion.SetException(error);
                    }
                }));
            } catch (Exception error) { completion.SetException(error); owner.CommandFinished(this); }
            return completion.Task;
        }
        /// <summary>
        /// Completes only after the pump has handled every message queued before it, including any
        /// tick already in progress.
        /// </summary>
        public Task Barrier() {
            var completion = new TaskCompletionSource<bool>();
            try { Pump.BeginInvoke((Action)(() => completion.SetResult(true))); } catch (Exception error) { completion.SetException(error); }
            return completion.Task;
        }
        /// <summary>
        /// The cancellation check runs on the lane thread, so a refresh cancelled while queued
        /// never touches the session.
        /// </summary>
        public Task<object> Refresh(CancellationToken cancel) {
            var completion = new TaskCompletionSource<object>();
            try {
                Pump.BeginInvoke((Action)(() => {
                    try { cancel.ThrowIfCancellationRequested(); Session.Tick(); completion.SetResult(owner.Sample(this)); }
                    catch (Exception error) { completion.SetException(error); }
                }));
            } catch (Exception error) { completion.SetException(error); }
            return completion.Task;
        }
        /// <summary>
        /// Posts an exit to the message loop; if the pump was never created or is gone, it does
        /// nothing.
        /// </summary>
        public void Stop() {
            try { if (Pump != null && Pump.IsHandleCreated) Pump.BeginInvoke((Action)(() => Context.ExitThread())); } catch { }
        }
    }

    /// <summary>
    /// Dispose ends the lease only once, because Interlocked.Exchange clears owner; Refresh after
    /// Dispose throws.
    /// </summary>
    private sealed class ExternalLease : IExternalCadLease {
        private CadApartment owner;
        private readonly Lane lane;
        public ExternalLease(CadApartment value, Lane currentLane) { owner = value; lane = currentLane; }
        public void Dispose() { var parent = Interlocked.Exchange(ref owner, null); if (parent != null) parent.EndExternalAutomation(lane); }
        public object Refresh(CancellationToken cancel) { var parent = owner; if (parent == null) throw new ObjectDisposedException("External SolidWorks automation lease"); return parent.RefreshAfterExternal(lane, cancel); }
    }
}
}
