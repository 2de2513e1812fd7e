/*
 * Runs a camera behind a single time-limited lease, and provides the pipe plumbing for talking to
 * a separate camera worker process. CameraSession takes a worker from a factory and publishes it
 * under a lock before awaiting its start. Every worker call then happens outside the lock, and
 * afterwards the lock is taken again to confirm the same worker and generation still own the
 * session. Callers must keep renewing the lease through Frame, and TickExpiry has to be called
 * repeatedly for unrenewed leases to end. CameraPipe frames length-prefixed messages over a named
 * pipe that only the current user can open, and checks the peer with an HMAC challenge over a
 * per-run nonce.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal sealed class CameraSession : IDisposable {
    /// <summary>
    /// Device IDs must be exactly 43 characters, which is the length RandomToken(32) produces.
    /// </summary>
    private static readonly Regex DeviceIdPattern = new Regex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);
    private static readonly Regex LeasePattern = new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Every successful Start and every Frame call moves expiresAt this far ahead of the current
    /// clock.
    /// </summary>
    private const int LeaseMilliseconds = 15000;
    private const int StopMilliseconds = 2000;
    /// <summary>
    /// This limit stays below CameraPipe.MaxPipeBytes of 512000, so any frame that fits the pipe
    /// can still be rejected here.
    /// </summary>
    private const int MaxJpegBytes = 400000;
    private readonly ICameraWorkerFactory factory;
    private readonly ICameraClock clock;
    /// <summary>
    /// Guards every mutable field below; StartAsync, Latest and Stop on a worker are always called
    /// with this lock released.
    /// </summary>
    private readonly object gate = new object();
    private ICameraWorker worker;
    /// <summary>
    /// The state takes the values "inactive", "warming_up", "active" or "error".
    /// </summary>
    private string leaseId, deviceId, name, state = "inactive", lastError;
    private long expiresAt;
    /// <summary>
    /// Holds the last distinct frame object the worker returned and the clock time it was first
    /// seen, so Frame can spot a worker that keeps handing back the same frame.
    /// </summary>
    private CameraFrame observedFrame;
    private long observedFrameAt;
    private long startedAt;
    /// <summary>
    /// Increases on every Start and every ClearLocked, which lets an awaited start tell whether the
    /// session was cleared or restarted while it waited.
    /// </summary>
    private int generation;

    public CameraSession() : this(new CameraChildWorkerFactory(Process.GetCurrentProcess().MainModule.FileName), new SystemCameraClock()) {}
    public CameraSession(string executablePath) : this(new CameraChildWorkerFactory(executablePath), new SystemCameraClock()) {}
    /// <summary>
    /// Lets a different worker factory and clock be supplied in place of the process-based ones.
    /// </summary>
    internal CameraSession(ICameraWorkerFactory factory, ICameraClock clock) { this.factory = factory; this.clock = clock; }

    public Task<Dictionary<string, object>> List() { return List(CancellationToken.None); }
    /// <summary>
    /// The linked token fires when the caller cancels or after 10 seconds, whichever comes first.
    /// The result has the shape {"devices": [{"id", "name"}, ...]}.
    /// </summary>
    public async Task<Dictionary<string, object>> List(CancellationToken cancellation) {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            timeout.CancelAfter(10000);
            var devices = await factory.ListAsync(timeout.Token).ConfigureAwait(false);
            return new Dictionary<string, object> { { "devices", devices.Select(value => (object)new Dictionary<string, object> { { "id", value.DeviceId }, { "name", value.Name } }).ToArray() } };
        }
    }

    public Task<Dictionary<string, object>> Start(string requestedDeviceId, string requestedLeaseId) { return Start(requestedDeviceId, requestedLeaseId, CancellationToken.None); }
    public async Task<Dictionary<string, object>> Start(string requestedDeviceId, string requestedLeaseId, CancellationToken cancellation) {
        // Validation runs before the lock, so malformed input throws ArgumentException without
        // touching session state.
        ValidateDeviceId(requestedDeviceId); ValidateLease(requestedLeaseId); ICameraWorker created; int startedGeneration;
        lock (gate) {
            // Only one worker may exist at a time, and the message tells a repeat start on the
            // same lease apart from a clash with another lease.
            if (worker != null) throw new InvalidOperationException(leaseId == requestedLeaseId ? "Camera capture is already active for this lease" : "Another camera lease is active");
            // The worker is published in "warming_up" before the await, so Stop, StopAll or
            // TickExpiry can clear it while it is still starting.
            created = factory.Create(); worker = created; leaseId = requestedLeaseId; deviceId = requestedDeviceId; name = null; state = "warming_up"; lastError = null; startedAt = clock.UtcMilliseconds; expiresAt = clock.UtcMilliseconds + LeaseMilliseconds; startedGeneration = ++generation;
        }
        try {
            CameraWorkerInfo info;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timeout.CancelAfter(10000); info = await created.StartAsync(requestedDeviceId, timeout.Token).ConfigureAwait(false);
            }
            lock (gate) {
                // If the session was cleared or replaced during the await, this throws. The catch
                // below then sees it no longer owns the worker and leaves state alone, because
                // whoever cleared it already stopped that worker.
                if (!object.ReferenceEquals(worker, created) || generation != startedGeneration) throw new OperationCanceledException("Camera start was cancelled");
                // Both timers restart here, so the 5-second warm-up and the 15-second lease count
                // from the actual start.
                deviceId = info.DeviceId; name = info.Name; startedAt = clock.UtcMilliseconds; expiresAt = clock.UtcMilliseconds + LeaseMilliseconds;
                return SnapshotLocked(false);
            }
        } catch (Exception ex) {
            // Only a start that still owns the session records the error and stops its worker; the
            // exception is rethrown in every case.
            bool failed = false; lock (gate) { if (object.ReferenceEquals(worker, created) && generation == startedGeneration) { ClearLocked("error", FriendlyError(ex)); failed = true; } }
            if (failed) SafeStop(created);
            throw;
        }
    }

    public Dictionary<string, object> Frame(string requestedLeaseId) {
        ValidateLease(requestedLeaseId); ICameraWorker current;
        // Checking the lease and renewing it happen in one locked step, and then Latest runs
        // without the lock.
        lock (gate) { RequireLeaseLocked(requestedLeaseId); expiresAt = clock.UtcMilliseconds + LeaseMilliseconds; current = worker; }
        CameraFrame frame;
        try { frame = current.Latest(); } catch (Exception ex) { return FailWorker(current, FriendlyError(ex)); }
        // A null frame, or one with no JPEG, counts as warming up; Warming turns that into a
        // failure once 5 seconds have passed since the start.
        if (frame == null) return Warming(current);
        if (!string.IsNullOrEmpty(frame.Error)) return FailWorker(current, frame.Error);
        if (frame.Jpeg == null) return Warming(current);
        if (frame.Jpeg.Length > MaxJpegBytes) return FailWorker(current, "Camera JPEG exceeds the 400 KB limit");
        // Width and height must each lie between 1 and 1920, and the capture time must be finite
        // and positive.
        if (frame.Width < 1 || frame.Width > 1920 || frame.Height < 1 || frame.Height > 1920) return FailWorker(current, "Camera frame dimensions are invalid");
        if (double.IsNaN(frame.CapturedAtUnix) || double.IsInfinity(frame.CapturedAtUnix) || frame.CapturedAtUnix <= 0) return FailWorker(current, "Camera capture time is invalid");
        // The Base64 encoding is done before taking the lock again, so the lock is not held while
        // a large buffer is encoded.
        string jpegBase64 = Convert.ToBase64String((byte[])frame.Jpeg.Clone());
        Dictionary<string, object> result = null; bool stale = false;
        lock (gate) {
            // If the worker changed meanwhile, this reports an error and leaves the newer session
            // untouched.
            if (!object.ReferenceEquals(worker, current)) return ErrorResult("Camera capture stopped");
            // When the same frame object comes back again, it is stale once more than 3000 ms have
            // passed since it was first seen. For example, first seen at 1000 and seen again at
            // 4001 gives 3001, which fails the worker. A new object resets the timer.
            if (object.ReferenceEquals(observedFrame, frame)) stale = clock.UtcMilliseconds - observedFrameAt > 3000; else { observedFrame = frame; observedFrameAt = clock.UtcMilliseconds; }
            if (!stale) { state = "active"; result = SnapshotLocked(true); result["jpeg"] = jpegBase64; result["width"] = frame.Width; result["height"] = frame.Height; result["captured_at"] = frame.CapturedAtUnix; }
        }
        return stale ? FailWorker(current, "Camera frame is stale") : result;
    }

    public Dictionary<string, object> Stop(string requestedLeaseId) {
        ValidateLease(requestedLeaseId); ICameraWorker current;
        // The session is cleared under the lock, and the worker is stopped afterwards so the lock
        // is not held for up to StopMilliseconds.
        lock (gate) { RequireLeaseLocked(requestedLeaseId); current = worker; ClearLocked("inactive", null); }
        SafeStop(current); return new Dictionary<string, object> { { "stopped", true }, { "active", false }, { "state", "inactive" } };
    }

    public void StopAll() {
        ICameraWorker current;
        // With no worker present, this still resets an "error" state to "inactive"; Dispose relies
        // on it.
        lock (gate) { current = worker; if (current == null) { if (state != "inactive") ClearLocked("inactive", null); return; } ClearLocked("inactive", null); }
        SafeStop(current);
    }

    public void TickExpiry() {
        // Expiry happens once now >= expiresAt. For example, a last Frame at 10000 gives expiresAt
        // 25000, so a tick at 25000 stops the worker.
        ICameraWorker current = null; lock (gate) { if (worker != null && clock.UtcMilliseconds >= expiresAt) { current = worker; ClearLocked("inactive", null); } }
        if (current != null) SafeStop(current);
    }

    /// <summary>
    /// Reports ready only while the state is "active".
    /// </summary>
    public Dictionary<string, object> Status() { lock (gate) return SnapshotLocked(state == "active"); }
    public void Dispose() { StopAll(); }
    private Dictionary<string, object> Warming(ICameraWorker expected) {
        lock (gate) {
            if (!object.ReferenceEquals(worker, expected)) return ErrorResult("Camera capture stopped");
            // The worker gets 5000 ms from startedAt to produce a frame. With startedAt 0, a call
            // at 5000 still returns warming, while one at 5001 fails the worker.
            if (clock.UtcMilliseconds - startedAt <= 5000) return SnapshotLocked(false);
        }
        return FailWorker(expected, "Camera did not start producing frames");
    }
    /// <summary>
    /// Stops the worker only if it still owns the session, but always returns an error result to
    /// the caller.
    /// </summary>
    private Dictionary<string, object> FailWorker(ICameraWorker expected, string error) {
        bool stop = false;
        lock (gate) if (object.ReferenceEquals(worker, expected)) { ClearLocked("error", error); stop = true; }
        if (stop) SafeStop(expected);
        return ErrorResult(error);
    }
    /// <summary>
    /// Resets every lease field and bumps generation; the caller must stop the removed worker
    /// itself, outside the lock.
    /// </summary>
    private void ClearLocked(string nextState, string error) { worker = null; leaseId = null; deviceId = null; name = null; expiresAt = 0; startedAt = 0; observedFrame = null; observedFrameAt = 0; state = nextState; lastError = error; generation++; }
    private void RequireLeaseLocked(string requested) { if (worker == null) throw new InvalidOperationException("No camera lease is active"); if (!string.Equals(leaseId, requested, StringComparison.Ordinal)) throw new InvalidOperationException("Another camera lease owns capture"); }
    /// <summary>
    /// The keys device_id, name and error appear only when they have values.
    /// </summary>
    private Dictionary<string, object> SnapshotLocked(bool ready) { var value = new Dictionary<string, object> { { "active", worker != null }, { "ready", worker != null && ready }, { "state", state } }; if (deviceId != null) value["device_id"] = deviceId; if (name != null) value["name"] = name; if (lastError != null) value["error"] = lastError; return value; }
    private static Dictionary<string, object> ErrorResult(string error) { return new Dictionary<string, object> { { "active", false }, { "ready", false }, { "state", "error" }, { "error", error } }; }
    /// <summary>
    /// Exceptions from stopping are swallowed, so cleanup paths never throw.
    /// </summary>
    private static void SafeStop(ICameraWorker value) { try { value.Stop(StopMilliseconds); } catch {} }
    private static void ValidateDeviceId(string value) { if (value == null || !DeviceIdPattern.IsMatch(value)) throw new ArgumentException("device_id must be a 43-character camera ID"); }
    private static void ValidateLease(string value) { if (value == null || !LeasePattern.IsMatch(value)) throw new ArgumentException("lease_id must be 32 lowercase hexadecimal characters"); }
    private static string FriendlyError(Exception ex) { return MediaFoundationCapture.FriendlyError(ex); }
    /// <summary>
    /// Returns false unless the first argument selects worker mode, so the caller can go on with
    /// its normal start. Exit code 2 means malformed arguments or a missing secret, and 1 means the
    /// worker threw.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode) {
        exitCode = 0;
        if (args == null || args.Length == 0 || args[0] != "--camera-worker") { return false; }
        if (args.Length != 3 || (args[1] != "list" && args[1] != "capture") || !Regex.IsMatch(args[2], "^[A-Za-z0-9_-]{8,100}$")) { exitCode = 2; return true; }
        string secret = Environment.GetEnvironmentVariable("VELVONO_CAMERA_SECRET");
        // The secret is cleared from this process's environment right after it is read.
        Environment.SetEnvironmentVariable("VELVONO_CAMERA_SECRET", null);
        if (string.IsNullOrEmpty(secret)) { exitCode = 2; return true; }
        try { CameraWorkerEntry.Run(args[1], args[2], secret); exitCode = 0; } catch { exitCode = 1; }
        return true;
    }
}

internal sealed class CameraOwnedProcess : ICameraOwnedProcess {
    private readonly Process process;
    public CameraOwnedProcess(Process process) { this.process = process; }
    /// <summary>
    /// Returns true at once if the process has already exited.
    /// </summary>
    public bool WaitForExit(int milliseconds) { return process.HasExited || process.WaitForExit(milliseconds); }
    public void Kill() { if (!process.HasExited) process.Kill(); }
    public void Dispose() { process.Dispose(); }
}

internal static class CameraPipe {
    public const string SecretEnvironment = "VELVONO_CAMERA_SECRET";
    public const byte ListMessage = 1, StartedMessage = 2, FrameMessage = 3, ErrorMessage = 4;
    public const int MaxPipeBytes = 512000;
    private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
    /// <summary>
    /// Produces unpadded URL-safe Base64; 32 bytes encode to 44 characters with one '=' that is
    /// trimmed, leaving 43. The lock is needed because the generator is shared.
    /// </summary>
    public static string RandomToken(int bytes) { var value = new byte[bytes]; lock (Random) Random.GetBytes(value); return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static NamedPipeServerStream CreateServer(string pipeName) {
        var security = new PipeSecurity();
        var user = WindowsIdentity.GetCurrent().User;
        // Protecting the ACL drops inherited rules, so the current user's rule below is the only
        // one. The server also allows a single instance.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MaxPipeBytes, MaxPipeBytes, security);
    }
    public static void ConnectServer(NamedPipeServerStream pipe, CancellationToken cancel, int milliseconds) {
        var wait = pipe.BeginWaitForConnection(null, null); var handle = wait.AsyncWaitHandle;
        // Returns 0 when a client connected, 1 when the caller cancelled, and WaitTimeout
        // otherwise. On cancel and timeout the wait is still pending and its completion sets the
        // handle, so the handle is closed only once the connection has completed.
        int completed = WaitHandle.WaitAny(new[] { handle, cancel.WaitHandle }, milliseconds);
        if (completed == 1) throw new OperationCanceledException(cancel);
        if (completed != 0) throw new TimeoutException("Camera worker did not connect");
        try { pipe.EndWaitForConnection(wait); } finally { handle.Close(); }
    }
    /// <summary>
    /// Writes a 4-byte little-endian length followed by the bytes, and rejects null or oversized
    /// payloads before anything is written.
    /// </summary>
    public static void WriteBytes(BinaryWriter writer, byte[] value, int maximum) { if (value == null || value.Length > maximum) throw new IOException("Camera pipe payload is too large"); writer.Write(value.Length); writer.Write(value); }
    /// <summary>
    /// Rejects negative or oversized lengths before allocating, and treats a short read as end of
    /// stream.
    /// </summary>
    public static byte[] ReadBytes(BinaryReader reader, int maximum) { var length = reader.ReadInt32(); if (length < 0 || length > maximum) throw new IOException("Invalid camera pipe payload"); var result = reader.ReadBytes(length); if (result.Length != length) throw new EndOfStreamException(); return result; }
    public static void WriteString(BinaryWriter writer, string value, int maximum) { WriteBytes(writer, Encoding.UTF8.GetBytes(value ?? ""), maximum); }
    public static string ReadString(BinaryReader reader, int maximum) { return Encoding.UTF8.GetString(ReadBytes(reader, maximum)); }
    /// <summary>
    /// Runs on the parent side: it sends the protocol tag and a fresh 32-byte nonce, then expects
    /// HMAC-SHA256 of that nonce keyed by the shared secret. The read allows up to 64 bytes, but
    /// anything other than the exact 32-byte MAC fails the comparison.
    /// </summary>
    public static void VerifyWorker(BinaryReader reader, BinaryWriter writer, string secret) {
        var parentNonce = new byte[32]; lock (Random) Random.GetBytes(parentNonce);
        WriteString(writer, "VELVONO-CAMERA-1", 32); WriteBytes(writer, parentNonce, 32); writer.Flush();
        var response = ReadBytes(reader, 64);
        byte[] expected;
        using (var proof = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) expected = proof.ComputeHash(parentNonce);
        if (!FixedEquals(expected, response)) throw new UnauthorizedAccessException("Camera worker handshake failed");
    }
    /// <summary>
    /// Runs on the child side and mirrors VerifyWorker: it checks the tag and the nonce length,
    /// then returns the HMAC proof.
    /// </summary>
    public static void AnswerParent(BinaryReader reader, BinaryWriter writer, string secret) {
        string magic = ReadString(reader, 32); byte[] parentNonce = ReadBytes(reader, 32);
        if (magic != "VELVONO-CAMERA-1" || parentNonce.Length != 32) throw new UnauthorizedAccessException("Camera parent handshake failed");
        byte[] proof; using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) proof = hmac.ComputeHash(parentNonce);
        WriteBytes(writer, proof, 64); writer.Flush();
    }
    /// <summary>
    /// Scans the whole of left without stopping early, and folds in the length difference so
    /// unequal lengths fail. For example, a 31-byte response gives 32 ^ 31, which is nonzero, so
    /// the result is false.
    /// </summary>
    private static bool FixedEquals(byte[] left, byte[] right) { int difference = left.Length ^ right.Length; for (int i = 0; i < left.Length; i++) difference |= left[i] ^ (i < right.Length ? right[i] : 0); return difference == 0; }
}
