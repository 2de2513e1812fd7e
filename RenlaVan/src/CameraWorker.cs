using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

internal interface ICameraClock { long UtcMilliseconds { get; } }

internal interface ICameraOwnedProcess : IDisposable {
    bool WaitForExit(int milliseconds);
    void Kill();
}

internal interface ICameraWorkerFactory {
    Task<IList<CameraDevice>> ListAsync(CancellationToken cancellation);
    /// <summary>
    /// Called under the session lock: creates the worker without starting anything.
    /// </summary>
    ICameraWorker Create();
}

internal interface ICameraWorker {
    Task<CameraWorkerInfo> StartAsync(string deviceId, CancellationToken cancellation);
    /// <summary>
    /// The newest frame, the same instance until another arrives; null before the first.
    /// </summary>
    CameraFrame Latest();
    void Stop(int milliseconds);
}

/// <summary>
/// Parent side of the camera worker: each list or capture runs this program again as
/// "--camera-worker list|capture &lt;pipe&gt;" with a fresh secret in its environment, serves the
/// pipe, verifies the worker through the handshake and reads its messages.
/// After the handshake every message is a message id byte and its fields: ListMessage, a count
/// and that many id and name strings; StartedMessage, the id and name strings; FrameMessage, the
/// JPEG bytes, Int32 width and height and the ISO-8601 capture time string; ErrorMessage, the
/// text. For a capture the parent first writes the requested device id; it ends the capture by
/// closing the pipe.
/// </summary>
internal sealed class CameraChildWorkerFactory : ICameraWorkerFactory {
    internal const int MaxDevices = 64, MaxText = 1024, ConnectMilliseconds = 10000, StopMilliseconds = 2000;
    private readonly string executablePath;
    public CameraChildWorkerFactory(string executablePath) { this.executablePath = executablePath; }

    public Task<IList<CameraDevice>> ListAsync(CancellationToken cancellation) {
        return Task.Run(() => {
            using (var channel = Open("list", cancellation)) return channel.Guard(cancellation, () => {
                byte kind = channel.Reader.ReadByte();
                if (kind != CameraPipe.ListMessage) throw Unexpected(channel.Reader, kind);
                int count = channel.Reader.ReadInt32();
                if (count < 0 || count > MaxDevices) throw new IOException("Invalid camera list");
                IList<CameraDevice> devices = new List<CameraDevice>();
                for (int i = 0; i < count; i++) devices.Add(new CameraDevice(CameraPipe.ReadString(channel.Reader, MaxText), CameraPipe.ReadString(channel.Reader, MaxText)));
                return devices;
            });
        });
    }

    public ICameraWorker Create() { return new CameraChildWorker(this); }

    internal CameraChannel Open(string mode, CancellationToken cancellation) {
        string secret = CameraPipe.RandomToken(32), pipeName = CameraPipe.RandomToken(24);
        NamedPipeServerStream pipe;
        // The current-user ACL needs WindowsIdentity.User, which Mono does not implement (and Mono
        // has no pipe ACLs): there the pipe is a socket file of this user, and the handshake alone
        // admits only the worker that holds the secret.
        try { pipe = CameraPipe.CreateServer(pipeName); }
        catch (Exception ex) when (ex is NotImplementedException || ex is PlatformNotSupportedException) { pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, CameraPipe.MaxPipeBytes, CameraPipe.MaxPipeBytes); }
        var channel = new CameraChannel { Pipe = pipe };
        try {
            var start = new ProcessStartInfo(executablePath, "--camera-worker " + mode + " " + pipeName) { UseShellExecute = false, CreateNoWindow = true };
            start.EnvironmentVariables[CameraPipe.SecretEnvironment] = secret;
            channel.Process = new CameraOwnedProcess(Process.Start(start));
            CameraPipe.ConnectServer(pipe, cancellation, ConnectMilliseconds);
            channel.Reader = new BinaryReader(pipe); channel.Writer = new BinaryWriter(pipe);
            channel.Guard(cancellation, () => { CameraPipe.VerifyWorker(channel.Reader, channel.Writer, secret); return true; });
            return channel;
        } catch { channel.Dispose(); throw; }
    }

    /// <summary>
    /// The worker's ErrorMessage text becomes the exception; any other id is a broken pipe.
    /// </summary>
    internal static Exception Unexpected(BinaryReader reader, byte kind) {
        return kind == CameraPipe.ErrorMessage ? (Exception)new InvalidOperationException(CameraPipe.ReadString(reader, MaxText)) : new IOException("Unexpected camera worker message");
    }
}

/// <summary>
/// One worker process and its pipe; disposing closes the pipe (the worker's signal to end) and
/// stops the process.
/// </summary>
internal sealed class CameraChannel : IDisposable {
    public NamedPipeServerStream Pipe; public BinaryReader Reader; public BinaryWriter Writer; public ICameraOwnedProcess Process;
    private int disposed;
    /// <summary>
    /// Runs blocking pipe work that a cancellation ends by closing the pipe.
    /// </summary>
    public T Guard<T>(CancellationToken cancellation, Func<T> work) {
        using (cancellation.Register(Dispose)) {
            try { return work(); }
            catch (Exception) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
        }
    }
    public void Dispose() {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { Pipe.Dispose(); } catch {}
        CameraProcessLifetime.Stop(Process, CameraChildWorkerFactory.StopMilliseconds);
        if (Process != null) Process.Dispose();
    }
}

internal sealed class CameraChildWorker : ICameraWorker {
    private readonly CameraChildWorkerFactory factory;
    private readonly object gate = new object();
    private CameraChannel channel;
    private volatile CameraFrame latest;
    private volatile bool stopped;
    public CameraChildWorker(CameraChildWorkerFactory factory) { this.factory = factory; }

    public Task<CameraWorkerInfo> StartAsync(string deviceId, CancellationToken cancellation) {
        return Task.Run(() => {
            var opened = factory.Open("capture", cancellation);
            lock (gate) { if (stopped) { opened.Dispose(); throw new OperationCanceledException("Camera capture stopped"); } channel = opened; }
            var info = opened.Guard(cancellation, () => {
                CameraPipe.WriteString(opened.Writer, deviceId, CameraChildWorkerFactory.MaxText); opened.Writer.Flush();
                byte kind = opened.Reader.ReadByte();
                if (kind != CameraPipe.StartedMessage) throw CameraChildWorkerFactory.Unexpected(opened.Reader, kind);
                return new CameraWorkerInfo(CameraPipe.ReadString(opened.Reader, CameraChildWorkerFactory.MaxText), CameraPipe.ReadString(opened.Reader, CameraChildWorkerFactory.MaxText));
            });
            new Thread(() => Read(opened)) { IsBackground = true, Name = "Camera frames" }.Start();
            return info;
        });
    }

    public CameraFrame Latest() { return latest; }

    public void Stop(int milliseconds) {
        CameraChannel current;
        lock (gate) { stopped = true; current = channel; }
        if (current != null) current.Dispose();
    }

    /// <summary>
    /// Keeps the newest frame; a worker error or a broken pipe becomes a frame carrying the error.
    /// </summary>
    private void Read(CameraChannel opened) {
        try {
            while (true) {
                byte kind = opened.Reader.ReadByte();
                if (kind != CameraPipe.FrameMessage) throw CameraChildWorkerFactory.Unexpected(opened.Reader, kind);
                byte[] jpeg = CameraPipe.ReadBytes(opened.Reader, CameraPipe.MaxPipeBytes);
                int width = opened.Reader.ReadInt32(), height = opened.Reader.ReadInt32();
                latest = new CameraFrame(jpeg, width, height, CameraPipe.ReadString(opened.Reader, 64), null);
            }
        } catch (Exception ex) {
            if (!stopped) latest = new CameraFrame(null, 0, 0, 0.0, MediaFoundationCapture.FriendlyError(ex));
        }
    }
}

/// <summary>
/// Worker side: answers the parent's handshake, then lists the cameras or captures one until the
/// parent closes the pipe. A failure is sent to the parent as ErrorMessage before it ends the run.
/// </summary>
internal static class CameraWorkerEntry {
    public static void Run(string mode, string pipeName, string secret) {
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) {
            pipe.Connect(CameraChildWorkerFactory.ConnectMilliseconds);
            var reader = new BinaryReader(pipe); var writer = new BinaryWriter(pipe);
            CameraPipe.AnswerParent(reader, writer, secret);
            try {
                if (mode == "list") {
                    var devices = MediaFoundationCapture.List();
                    writer.Write(CameraPipe.ListMessage); writer.Write(Math.Min(devices.Count, CameraChildWorkerFactory.MaxDevices));
                    for (int i = 0; i < devices.Count && i < CameraChildWorkerFactory.MaxDevices; i++) { CameraPipe.WriteString(writer, devices[i].DeviceId, CameraChildWorkerFactory.MaxText); CameraPipe.WriteString(writer, devices[i].Name, CameraChildWorkerFactory.MaxText); }
                    writer.Flush();
                    return;
                }
                string deviceId = CameraPipe.ReadString(reader, CameraChildWorkerFactory.MaxText);
                using (var capture = MediaFoundationCapture.Open(deviceId)) {
                    writer.Write(CameraPipe.StartedMessage); CameraPipe.WriteString(writer, capture.DeviceId, CameraChildWorkerFactory.MaxText); CameraPipe.WriteString(writer, capture.Name, CameraChildWorkerFactory.MaxText); writer.Flush();
                    while (true) {
                        int width, height; byte[] jpeg = capture.Next(out width, out height);
                        writer.Write(CameraPipe.FrameMessage); CameraPipe.WriteBytes(writer, jpeg, CameraPipe.MaxPipeBytes); writer.Write(width); writer.Write(height);
                        CameraPipe.WriteString(writer, DateTime.UtcNow.ToString("o"), 64); writer.Flush();
                    }
                }
            } catch (IOException) when (!pipe.IsConnected) {
                // The parent closed the pipe: the capture was stopped.
                return;
            } catch (Exception ex) {
                try { writer.Write(CameraPipe.ErrorMessage); CameraPipe.WriteString(writer, MediaFoundationCapture.FriendlyError(ex), CameraChildWorkerFactory.MaxText); writer.Flush(); } catch {}
                throw;
            }
        }
    }
}
