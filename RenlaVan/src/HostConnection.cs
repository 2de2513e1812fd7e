using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The host's connection to the server: one websocket at a time to the access point
/// (AccessPoints.Current) with the bearer token of the setting IXVONIA_BUILDER_TOKEN, reconnecting with
/// Backoff. Each connection begins a CommandLifetime generation; its commands run under that ticket and
/// each gets one reply; a disconnect invalidates it. The socket and the telemetry run as independent
/// workers; there is no display capture.
/// </summary>
internal sealed class HostConnection : IDisposable {
    readonly CommandLifetime lifetime = new CommandLifetime();
    readonly HostCommands commands;
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly SemaphoreSlim sending = new SemaphoreSlim(1);
    readonly HostProcessCache processes = new HostProcessCache(Sample);
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    HostConnectionWorkers workers;
    volatile HostSocket socket;
    volatile CommandLifetime.Ticket current;
    internal volatile bool Connected;
    internal volatile string LastError;
    /// <summary>
    /// Raised when a connection begins a generation: its access point, token and ticket.
    /// </summary>
    internal event Action<Velvimex.AccessPoint, string, CommandLifetime.Ticket> Began;

    internal HostConnection(HostCommands commands) { this.commands = commands; }

    internal CommandLifetime Lifetime { get { return lifetime; } }

    internal void Start() { workers = new HostConnectionWorkers(Socket, () => Task.FromResult(0), Telemetry); }

    async Task Socket() {
        for (int failures = 0; !stop.IsCancellationRequested; failures++) {
            Velvimex.AccessPoint point = null;
            CommandLifetime.Ticket ticket = null;
            try {
                point = Velvimex.AccessPoints.Current;
                string token = Environment.GetEnvironmentVariable("IXVONIA_BUILDER_TOKEN");
                if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("No server token is configured");
                using (HostSocket connection = new HostSocket()) {
                    connection.SetRequestHeader("Authorization", "Bearer " + token);
                    connection.SetProxy(point.Proxy);
                    try { await connection.ConnectAsync(new Uri(point.WebSocketUrl), stop.Token); }
                    catch (Exception) { if (!stop.IsCancellationRequested) Velvimex.AccessPoints.Failed(point); throw; }
                    current = ticket = lifetime.Begin(stop.Token);
                    socket = connection;
                    Connected = true; LastError = null; failures = 0;
                    Console.WriteLine("Connected to " + point);
                    Action<Velvimex.AccessPoint, string, CommandLifetime.Ticket> began = Began;
                    if (began != null) began(point, token, ticket);
                    await Receive(connection, ticket);
                    LastError = "The server closed the connection";
                }
            } catch (Exception error) {
                if (stop.IsCancellationRequested) break;
                LastError = (error.InnerException ?? error).Message;
            } finally {
                socket = null;
                lifetime.Invalidate(ticket);
                if (ticket != null) commands.Disconnect();
                if (Connected && !stop.IsCancellationRequested) Console.WriteLine("Disconnected: " + LastError);
                Connected = false;
            }
            await HostConnectionWorkers.Backoff(Math.Min(15000, 1000 << Math.Min(failures, 4)), stop.Token);
        }
    }

    async Task Receive(HostSocket connection, CommandLifetime.Ticket ticket) {
        byte[] buffer = new byte[65536];
        MemoryStream message = new MemoryStream();
        while (true) {
            WebSocketReceiveResult part = await connection.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
            if (part.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, part.Count);
            if (message.Length > 1 << 20) throw new InvalidDataException("A server message exceeds 1 MiB");
            if (!part.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            Dictionary<string, object> command;
            try { command = json.DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { continue; }
            object type;
            if (part.MessageType == WebSocketMessageType.Text && command != null && command.TryGetValue("type", out type) && "command".Equals(type))
                Task.Run(() => Run(command, ticket));
        }
    }

    /// <summary>
    /// Runs one command and sends its reply; progress messages go out before it.
    /// </summary>
    internal async Task Run(Dictionary<string, object> command, CommandLifetime.Ticket ticket) {
        object id, name;
        command.TryGetValue("id", out id);
        command.TryGetValue("command", out name);
        Dictionary<string, object> reply = new Dictionary<string, object> { { "type", "reply" }, { "id", id } };
        try {
            reply["result"] = commands.Run(lifetime, ticket, command, delegate(Dictionary<string, object> step) {
                step["type"] = "progress"; step["id"] = id;
                Send(step, ticket).Wait();
            });
            reply["ok"] = true;
        } catch (Exception error) {
            while (error is AggregateException && error.InnerException != null) error = error.InnerException;
            reply["ok"] = false; reply["error"] = error.Message;
        }
        Console.WriteLine("Command " + name + " " + id + ": " + (true.Equals(reply["ok"]) ? "ok" : reply["error"]));
        await Send(reply, ticket);
    }

    /// <summary>
    /// Sends one JSON message on the ticket's connection; nothing is sent once that connection ended.
    /// </summary>
    async Task Send(object message, CommandLifetime.Ticket ticket) {
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(message));
        await sending.WaitAsync();
        try {
            HostSocket target = socket;
            if (target == null || ticket == null || ticket != current || ticket.Token.IsCancellationRequested) return;
            await target.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ticket.Token);
        } catch (Exception) {
            // A failed send ends the connection; the receive loop reports it.
        } finally { sending.Release(); }
    }

    /// <summary>
    /// The process list, sent as {"type":"telemetry", count, processes} when a new sample is taken
    /// (HostProcessCache: every 10 seconds while idle).
    /// </summary>
    async Task Telemetry() {
        HostProcessSample sent = null;
        while (await HostConnectionWorkers.Backoff(2000, stop.Token)) {
            CommandLifetime.Ticket ticket = current;
            if (!Connected || ticket == null) { sent = null; continue; }
            try {
                HostProcessSample sample = processes.Get(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, false);
                if (sample == sent) continue;
                await Send(new Dictionary<string, object> { { "type", "telemetry" }, { "count", sample.Count }, { "processes", sample.Processes } }, ticket);
                sent = sample;
            } catch (Exception error) { LastError = error.Message; }
        }
    }

    static Dictionary<int, TimeSpan> cpu = new Dictionary<int, TimeSpan>();

    /// <summary>
    /// Each process with its memory and its share of all processors since the last sample.
    /// </summary>
    static HostProcessSample Sample(double elapsed) {
        List<object> list = new List<object>();
        Dictionary<int, TimeSpan> times = new Dictionary<int, TimeSpan>();
        foreach (Process process in Process.GetProcesses())
            using (process) {
                try {
                    TimeSpan total = process.TotalProcessorTime, previous;
                    times[process.Id] = total;
                    double share = cpu.TryGetValue(process.Id, out previous) ? (total - previous).TotalSeconds / elapsed / Environment.ProcessorCount * 100 : 0;
                    list.Add(new Dictionary<string, object> { { "pid", process.Id }, { "name", process.ProcessName }, { "memory_bytes", process.WorkingSet64 }, { "cpu_percent", Math.Round(Math.Max(0, share), 1) } });
                } catch (Exception) {
                    // A process that ended or is not accessible is left out.
                }
            }
        cpu = times;
        return new HostProcessSample { Count = list.Count, Processes = list.ToArray() };
    }

    public void Dispose() {
        stop.Cancel();
        lifetime.Invalidate(null);
        HostSocket open = socket;
        if (open != null) open.Abort();
        if (workers != null) try { workers.Completion().Wait(5000); } catch (AggregateException) { }
    }
}
