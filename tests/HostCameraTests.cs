using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The host's camera commands: capture through the real worker process and the Media Foundation
/// stand-in (stubs/win32: one camera of moving frames), the parent side of the pipe against a test
/// worker process, and CameraSession's rules with a test clock and worker.
/// </summary>
public class HostCameraTests
{
    /// <summary>
    /// Device has 43 characters and Lease is 32 lowercase hexadecimal characters, the shapes
    /// CameraSession.Start accepts. Other is a second valid lease that differs from Lease.
    /// </summary>
    const string Device = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ", Lease = "0123456789abcdef0123456789abcdef", Other = "fedcba9876543210fedcba9876543210";
    static string Folder { get { return Path.GetDirectoryName(new Uri(typeof(HostCameraTests).Assembly.CodeBase).LocalPath); } }

    static Dictionary<string, object> Args(params string[] pairs)
    {
        var args = new Dictionary<string, object>();
        // The pairs alternate key and value. An odd count throws on the last key.
        for (int i = 0; i < pairs.Length; i += 2) args[pairs[i]] = pairs[i + 1];
        return args;
    }

    [Fact]
    public void CaptureThroughTheHostProgramWithTheStandInCamera()
    {
        using (var host = new DeviceHost(Path.Combine(Folder, "RenlaVan.exe")))
        {
            var device = (Dictionary<string, object>)((object[])host.Run("camera_list", null)["devices"]).Single();
            string id = (string)device["id"];
            Assert.Equal("Stand-in Camera 43", device["name"] + " " + id.Length);
            var started = host.Run("camera_start", Args("device_id", id, "lease_id", Lease));
            // Keys are joined in the order the reply lists them, so a reordered reply fails here
            // as well.
            Assert.Equal("active=True ready=False state=warming_up device_id=" + id + " name=Stand-in Camera", string.Join(" ", started.Select(p => p.Key + "=" + p.Value)));
            Dictionary<string, object> first = null;
            // Polls up to 50 × 100 ms, about five seconds, which matches the warm-up window, until
            // the state leaves warming_up.
            for (int i = 0; i < 50 && (string)(first = host.Run("camera_frame", Args("lease_id", Lease)))["state"] != "active"; i++) Thread.Sleep(100);
            Assert.Equal(true, first["ready"]);
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // captured_at is in Unix seconds. The frame may be up to 10 s old, with 1 s of slack
            // ahead.
            Assert.InRange(Convert.ToDouble(first["captured_at"]), now - 10, now + 1);
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)first["jpeg"]))))
                Assert.Equal(first["width"] + "x" + first["height"], image.Width + "x" + image.Height);
            Thread.Sleep(300);
            Assert.NotEqual(first["jpeg"], host.Run("camera_frame", Args("lease_id", Lease))["jpeg"]);
            Assert.Equal("Another camera lease owns capture", Assert.Throws<InvalidOperationException>(() => host.Run("camera_frame", Args("lease_id", Other))).Message);
            // "jpeg" is a reply field, not an argument, so the host refuses it by name.
            Assert.Equal("Unsupported argument: jpeg", Assert.Throws<ArgumentException>(() => host.Run("camera_frame", Args("lease_id", Lease, "jpeg", "x"))).Message);
            Assert.Equal("stopped=True active=False state=inactive", string.Join(" ", host.Run("camera_stop", Args("lease_id", Lease)).Select(p => p.Key + "=" + p.Value)));
            Assert.Equal("active=False ready=False state=inactive", string.Join(" ", host.Run("camera_status", null).Select(p => p.Key + "=" + p.Value)));
        }
    }

    /// <summary>
    /// A worker process that hands its secret and pipe name to the test, which then answers the
    /// handshake and sends the messages.
    /// </summary>
    static string TestWorker(out string handoff)
    {
        string folder = Path.Combine(Path.GetTempPath(), "HostCameraTests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        handoff = Path.Combine(folder, "handoff"); string script = Path.Combine(folder, "worker");
        // The script writes to .tmp and then renames, so Answer never reads a half-written line.
        // The fields are the secret, the pipe name ($3) and the two flags. exec leaves sleep as
        // the worker process itself, alive for 30 s.
        File.WriteAllText(script, "#!/bin/sh\necho \"$VELVONO_CAMERA_SECRET $3 $1 $2\" > '" + handoff + ".tmp'\nmv '" + handoff + ".tmp' '" + handoff + "'\nexec sleep 30\n");
        Process.Start("chmod", "+x '" + script + "'").WaitForExit();
        return script;
    }

    static NamedPipeClientStream Answer(string handoff, string mode, bool rightSecret, out BinaryReader reader, out BinaryWriter writer)
    {
        // Waits up to 200 × 50 ms = 10 s. If the file never appears, ReadAllText throws.
        for (int i = 0; i < 200 && !File.Exists(handoff); i++) Thread.Sleep(50);
        string[] fields = File.ReadAllText(handoff).Trim().Split(' ');
        // Fields 0 and 1 are the secret and the pipe name. The rest must be exactly the worker
        // flags.
        Assert.Equal(new[] { "--camera-worker", mode }, fields.Skip(2));
        var pipe = new NamedPipeClientStream(".", fields[1], PipeDirection.InOut); pipe.Connect(5000);
        reader = new BinaryReader(pipe); writer = new BinaryWriter(pipe);
        // A wrong secret makes the parent refuse the worker during the handshake.
        CameraPipe.AnswerParent(reader, writer, rightSecret ? fields[0] : "not the secret");
        return pipe;
    }

    [Fact]
    public async Task ParentReadsFramesOfAVerifiedWorker()
    {
        string handoff; var worker = new CameraChildWorkerFactory(TestWorker(out handoff)).Create();
        var started = worker.StartAsync(Device, CancellationToken.None);
        BinaryReader reader; BinaryWriter writer;
        using (var pipe = Answer(handoff, "capture", true, out reader, out writer))
        {
            // After the handshake, the parent first sends the device ID it wants opened.
            Assert.Equal(Device, CameraPipe.ReadString(reader, 1024));
            writer.Write(CameraPipe.StartedMessage); CameraPipe.WriteString(writer, Device, 1024); CameraPipe.WriteString(writer, "Test camera", 1024); writer.Flush();
            var info = await started;
            Assert.Equal(Device + " Test camera", info.DeviceId + " " + info.Name);
            // Until the first FrameMessage arrives, there is no frame.
            Assert.Null(worker.Latest());
            writer.Write(CameraPipe.FrameMessage); CameraPipe.WriteBytes(writer, new byte[] { 0xFF, 0xD8, 0xFF }, CameraPipe.MaxPipeBytes);
            // Width and height are sent as Int32. The ISO time "1970-01-01T00:00:10" becomes
            // CapturedAtUnix 10.
            writer.Write(640); writer.Write(480); CameraPipe.WriteString(writer, "1970-01-01T00:00:10", 64); writer.Flush();
            CameraFrame frame = null;
            for (int i = 0; i < 100 && (frame = worker.Latest()) == null; i++) Thread.Sleep(20);
            Assert.Equal("FFD8FF 640x480 10", BitConverter.ToString(frame.Jpeg).Replace("-", "") + " " + frame.Width + "x" + frame.Height + " " + frame.CapturedAtUnix);
            // Without a new message, Latest returns the same instance.
            Assert.Same(frame, worker.Latest());
            writer.Write(CameraPipe.ErrorMessage); CameraPipe.WriteString(writer, "The camera was disconnected", 1024); writer.Flush();
            // An ErrorMessage replaces the latest frame with one that carries only the error.
            for (int i = 0; i < 100 && worker.Latest() == frame; i++) Thread.Sleep(20);
            Assert.Equal("The camera was disconnected", worker.Latest().Error);
            worker.Stop(2000);
            // Closing the pipe is the worker's signal to end.
            Assert.Equal(0, pipe.Read(new byte[1], 0, 1));
        }
    }

    [Fact]
    public async Task WorkerWithoutTheSecretIsRefused()
    {
        string handoff; var clock = new Clock();
        var session = new CameraSession(new CameraChildWorkerFactory(TestWorker(out handoff)), clock);
        var started = session.Start(Device, Lease);
        BinaryReader reader; BinaryWriter writer;
        using (Answer(handoff, "capture", false, out reader, out writer))
        {
            // A handshake failure throws UnauthorizedAccessException. Status reports its own,
            // separate wording.
            var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => started);
            Assert.Equal("Camera worker handshake failed", error.Message);
            Assert.Equal("Camera worker could not be verified", session.Status()["error"]);
        }
    }

    [Fact]
    public async Task OneLeaseOwnsCapture()
    {
        var factory = new Factory(); var session = new CameraSession(factory, new Clock());
        Assert.Equal("device_id must be a 43-character camera ID", (await Assert.ThrowsAsync<ArgumentException>(() => session.Start("short", Lease))).Message);
        Assert.Equal("lease_id must be 32 lowercase hexadecimal characters", (await Assert.ThrowsAsync<ArgumentException>(() => session.Start(Device, Lease.ToUpperInvariant()))).Message);
        var started = await session.Start(Device, Lease);
        Assert.Equal("active=True ready=False state=warming_up device_id=" + Device + " name=Test camera", string.Join(" ", started.Select(p => p.Key + "=" + p.Value)));
        Assert.Equal("Camera capture is already active for this lease", (await Assert.ThrowsAsync<InvalidOperationException>(() => session.Start(Device, Lease))).Message);
        Assert.Equal("Another camera lease is active", (await Assert.ThrowsAsync<InvalidOperationException>(() => session.Start(Device, Other))).Message);
        Assert.Equal("Another camera lease owns capture", Assert.Throws<InvalidOperationException>(() => session.Frame(Other)).Message);
        Assert.Equal("Another camera lease owns capture", Assert.Throws<InvalidOperationException>(() => session.Stop(Other)).Message);
        Assert.Equal("stopped=True active=False state=inactive", string.Join(" ", session.Stop(Lease).Select(p => p.Key + "=" + p.Value)));
        // Stopping through the owning lease stops the worker exactly once.
        Assert.Equal(1, factory.Workers[0].Stops);
        Assert.Equal("No camera lease is active", Assert.Throws<InvalidOperationException>(() => session.Frame(Lease)).Message);
        // Once a lease is stopped, any lease may start.
        await session.Start(Device, Other);
        // Only the two successful starts created workers. Refused starts never reach the factory.
        Assert.Equal(2, factory.Workers.Count);
    }

    [Fact]
    public async Task WarmUpLastsFiveSecondsFromTheStart()
    {
        var clock = new Clock(); var factory = new Factory(); var session = new CameraSession(factory, clock);
        await session.Start(Device, Lease);
        // Start is at 1,000,000 ms. At 1,005,000, exactly 5000 ms later, the session is still
        // warming up.
        clock.Now += 5000;
        Assert.Equal("warming_up", session.Frame(Lease)["state"]);
        // A frame without JPEG bytes counts as no frame, not as a bad one, so warm-up continues.
        factory.Workers[0].Frame = new CameraFrame(null, 0, 0, 0.0, null);
        Assert.Equal("warming_up", session.Frame(Lease)["state"]);
        clock.Now += 1;
        // At 1,005,001 ms, past five seconds without a frame, the session fails and stops the
        // worker.
        Assert.Equal("Camera did not start producing frames", session.Frame(Lease)["error"]);
        Assert.Equal(1, factory.Workers[0].Stops);
        Assert.Equal("error", session.Status()["state"]);
        // StopAll also clears the error state.
        session.StopAll();
        Assert.Equal("inactive", session.Status()["state"]);
    }

    [Fact]
    public async Task AnUnchangedFrameGoesStaleAfterThreeSeconds()
    {
        var clock = new Clock(); var factory = new Factory(); var session = new CameraSession(factory, clock);
        await session.Start(Device, Lease);
        var frame = factory.Workers[0].Frame = new CameraFrame(new byte[] { 1, 2, 3 }, 320, 240, 1700000000.5, null);
        var first = session.Frame(Lease);
        // "AQID" is the Base64 of bytes 1, 2, 3. captured_at passes through unchanged.
        Assert.Equal("active=True ready=True state=active device_id=" + Device + " name=Test camera jpeg=AQID width=320 height=240 captured_at=1700000000.5", string.Join(" ", first.Select(p => p.Key + "=" + p.Value)));
        clock.Now += 3000;
        // At 1,003,000 ms the frame has been unchanged for exactly 3000 ms, which is not yet
        // stale.
        Assert.Equal(true, session.Frame(Lease)["ready"]);
        factory.Workers[0].Frame = new CameraFrame(new byte[] { 4 }, 320, 240, 1700000003.5, null);
        clock.Now += 2000;
        // The new frame is first seen at 1,005,000 ms. Staleness is counted from that poll, not
        // from when the worker got it.
        Assert.Equal("BA==", session.Frame(Lease)["jpeg"]);
        clock.Now += 3001;
        // 3001 ms without a change, at 1,008,001 ms, is stale.
        Assert.Equal("Camera frame is stale", session.Frame(Lease)["error"]);
        Assert.Equal(1, factory.Workers[0].Stops);
    }

    [Theory]
    [InlineData(400001, 640, 480, 1.0, null, "Camera JPEG exceeds the 400 KB limit")]
    [InlineData(10, 0, 480, 1.0, null, "Camera frame dimensions are invalid")]
    [InlineData(10, 640, 1921, 1.0, null, "Camera frame dimensions are invalid")]
    [InlineData(10, 640, 480, 0.0, null, "Camera capture time is invalid")]
    [InlineData(10, 640, 480, 1.0, "The camera was disconnected", "The camera was disconnected")]
    public async Task BadFramesFailTheWorker(int bytes, int width, int height, double captured, string workerError, string error)
    {
        var factory = new Factory(); var session = new CameraSession(factory, new Clock());
        await session.Start(Device, Lease);
        factory.Workers[0].Frame = new CameraFrame(new byte[bytes], width, height, captured, workerError);
        // Each bad frame ends capture: the session turns inactive with the error, the worker is
        // stopped once, and Status keeps the message. 400,001 bytes is over the limit, and a
        // height of 1921 is refused.
        Assert.Equal("active=False ready=False state=error error=" + error, string.Join(" ", session.Frame(Lease).Select(p => p.Key + "=" + p.Value)));
        Assert.Equal(1, factory.Workers[0].Stops);
        Assert.Equal(error, session.Status()["error"]);
    }

    [Fact]
    public async Task PollingRenewsTheLeaseAndTheTimerEndsIt()
    {
        var clock = new Clock(); var factory = new Factory(); var session = new CameraSession(factory, clock);
        await session.Start(Device, Lease);
        factory.Workers[0].Frame = new CameraFrame(new byte[] { 1 }, 1, 1, 1.0, null);
        // Polling at +10,000 ms, with a frame present, renews the lease.
        clock.Now += 10000; Assert.Equal("active", session.Frame(Lease)["state"]);
        // 14,999 ms after the last poll, the lease still holds.
        clock.Now += 14999; session.TickExpiry();
        Assert.Equal(true, session.Status()["active"]);
        // The host runs the expiry timer itself. The next millisecond makes 15,000 ms since the
        // poll, and the lease ends.
        using (var host = new DeviceHost(new HostDeviceCommands(session)))
        {
            clock.Now += 1;
            // The timer runs on its own schedule, so this waits up to 40 × 100 ms.
            for (int i = 0; i < 40 && factory.Workers[0].Stops == 0; i++) Thread.Sleep(100);
            Assert.Equal(1, factory.Workers[0].Stops);
            Assert.Equal("inactive", session.Status()["state"]);
            Assert.Equal("warming_up", host.Run("camera_start", Args("device_id", Device, "lease_id", Lease))["state"]);
            // Disconnecting the host stops the capture that is running.
            host.Disconnect();
            Assert.Equal(1, factory.Workers[1].Stops);
            Assert.Equal("inactive", session.Status()["state"]);
        }
    }

    sealed class Clock : ICameraClock { public long Now = 1000000; public long UtcMilliseconds { get { return Now; } } }

    sealed class Worker : ICameraWorker
    {
        /// <summary>
        /// The test thread sets Frame while the host's timer thread may read it and call Stop, so
        /// both are shared across threads.
        /// </summary>
        public volatile CameraFrame Frame; public int Stops;
        public Task<CameraWorkerInfo> StartAsync(string deviceId, CancellationToken cancellation) { return Task.FromResult(new CameraWorkerInfo(deviceId, "Test camera")); }
        public CameraFrame Latest() { return Frame; }
        public void Stop(int milliseconds) { Interlocked.Increment(ref Stops); }
    }

    sealed class Factory : ICameraWorkerFactory
    {
        public List<Worker> Workers = new List<Worker>();
        public Task<IList<CameraDevice>> ListAsync(CancellationToken cancellation) { return Task.FromResult<IList<CameraDevice>>(new List<CameraDevice>()); }
        public ICameraWorker Create() { var worker = new Worker(); Workers.Add(worker); return worker; }
    }
}
