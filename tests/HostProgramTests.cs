extern alias host;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The desktop host's normal start run as a user runs it (mono RenlaVan.exe under Xvfb, the server
/// stand-in on free ports with a temporary data folder), then the rules of its command dispatcher.
/// Each host gets its own temporary folder (its instance pipe), tray table and data folder.
/// </summary>
public class HostProgramTests : IDisposable
{
    static string Folder { get { return Path.GetDirectoryName(new Uri(typeof(HostProgramTests).Assembly.CodeBase).LocalPath); } }
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly string temp = Path.Combine(Path.GetTempPath(), "HostProgramTests-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> started = new List<Process>();
    readonly int plain = FreePort(), secure = FreePort();
    Process server;

    public HostProgramTests() { Directory.CreateDirectory(temp); }

    public void Dispose()
    {
        foreach (Process process in started) try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(200))
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
    }

    Process Launch(ProcessStartInfo start)
    {
        start.UseShellExecute = false;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        Process process = Process.Start(start);
        process.OutputDataReceived += delegate { };
        process.ErrorDataReceived += delegate { };
        process.BeginErrorReadLine();
        started.Add(process);
        return process;
    }

    ProcessStartInfo HostStart(string arguments, bool connect)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "RenlaVan.exe " + arguments) { WorkingDirectory = Folder };
        start.EnvironmentVariables["TMPDIR"] = temp;
        start.EnvironmentVariables["WIN32_TRAY"] = Path.Combine(temp, "tray");
        start.EnvironmentVariables["WIN32_AUDIO"] = Path.Combine(temp, "audio");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temp, "data");
        start.EnvironmentVariables["IXVONIA_BUILDER_URL"] = connect ? "https://127.0.0.1:" + secure : "";
        start.EnvironmentVariables["IXVONIA_BUILDER_TOKEN"] = "test-token";
        return start;
    }

    Process Host(string arguments, bool connect = false)
    {
        Process process = Launch(HostStart(arguments, connect));
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// A later start: its exit code once it has handed its request to the running host.
    /// </summary>
    int Again(string arguments)
    {
        Process process = Launch(HostStart(arguments, false));
        process.BeginOutputReadLine();
        Assert.True(process.WaitForExit(30000), "A second start did not end");
        return process.ExitCode;
    }

    void StartServer() { server = StartServer(Launch, plain, secure, Path.Combine(temp, "server")); }

    /// <summary>
    /// The server stand-in (stubs/server/server.js) on the given ports with its own data folder, once it listens.
    /// </summary>
    internal static Process StartServer(Func<ProcessStartInfo, Process> launch, int plain, int secure, string data)
    {
        string script = Path.GetFullPath(Path.Combine(Folder, "..", "..", "..", "..", "stubs", "server", "server.js"));
        ProcessStartInfo start = new ProcessStartInfo("node", "\"" + script + "\"");
        start.EnvironmentVariables["STUB_SERVER_PORT"] = plain.ToString();
        start.EnvironmentVariables["STUB_SERVER_TLS_PORT"] = secure.ToString();
        start.EnvironmentVariables["STUB_SERVER_DATA"] = data;
        start.EnvironmentVariables["STUB_SERVER_TOKEN"] = "test-token";
        Process server = launch(start);
        using (ManualResetEventSlim ready = new ManualResetEventSlim())
        {
            server.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line) { if (line.Data != null && line.Data.StartsWith("stand-in server:")) ready.Set(); };
            server.BeginOutputReadLine();
            Assert.True(ready.Wait(60000), "The server stand-in did not start");
        }
        return server;
    }

    void StopServer()
    {
        server.Kill();
        server.WaitForExit();
    }

    /// <summary>
    /// The tray table's line of the host process, or null.
    /// </summary>
    string Icon(Process hostProcess)
    {
        string table = Path.Combine(temp, "tray");
        if (!File.Exists(table)) return null;
        return File.ReadAllLines(table).FirstOrDefault(line => line.Contains(" pid=" + hostProcess.Id + " "));
    }

    string Tip(Process hostProcess)
    {
        string line = Icon(hostProcess);
        return line == null ? null : line.Substring(line.IndexOf(" tip=") + 5);
    }

    static IntPtr Window(string icon)
    {
        return new IntPtr(Convert.ToInt64(Regex.Match(icon, "hwnd=0x([0-9a-f]+)").Groups[1].Value, 16));
    }

    Dictionary<string, object> Send(string command, object args)
    {
        using (WebClient client = new WebClient())
        {
            client.Proxy = null;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            string body = Json.Serialize(new { message = new { type = "command", command, args }, timeout_seconds = 60 });
            return (Dictionary<string, object>)Json.DeserializeObject(client.UploadString("http://127.0.0.1:" + plain + "/admin/host/send", body));
        }
    }

    static Dictionary<string, object> Reply(Dictionary<string, object> exchange) { return (Dictionary<string, object>)exchange["reply"]; }

    static Dictionary<string, object> Result(Dictionary<string, object> exchange)
    {
        Dictionary<string, object> reply = Reply(exchange);
        Assert.True(true.Equals(reply["ok"]), "The command failed: " + (reply.ContainsKey("error") ? reply["error"] : ""));
        return (Dictionary<string, object>)reply["result"];
    }

    static string Error(Dictionary<string, object> exchange)
    {
        Dictionary<string, object> reply = Reply(exchange);
        Assert.False(true.Equals(reply["ok"]));
        return (string)reply["error"];
    }

    [Fact]
    public void StartShowsTheWindowRegistersTheTrayIconAndALaterStartBringsItForward()
    {
        Process visible = Host("");
        // The icon is added, then set to version 4.
        WaitFor(() => Icon(visible) != null && Icon(visible).Contains(" version=4 "), 60, "the tray icon");
        string icon = Icon(visible);
        Assert.Contains("callback=0x8051 version=4 flags=0xa7", icon);
        Assert.EndsWith("tip=IXVONIA Builder: Connecting...", icon);
        WaitFor(() => host::Native.IsWindowVisible(Window(icon)), 30, "the status window");
        // A key press reaches the host's low-level hooks; the host still ends on --exit.
        Thread.Sleep(1000);
        Process.Start("xdotool", "key shift").WaitForExit();
        Assert.Equal(0, Again("--exit"));
        Assert.True(visible.WaitForExit(30000), "The host did not exit");
        Assert.Null(Icon(visible));

        Process quiet = Host("--minimized");
        WaitFor(() => Icon(quiet) != null, 60, "the tray icon of the quiet start");
        IntPtr window = Window(Icon(quiet));
        Thread.Sleep(1000);
        Assert.False(host::Native.IsWindowVisible(window), "A quiet start showed its window");
        Assert.Equal(0, Again(""));
        Assert.False(quiet.HasExited);
        WaitFor(() => host::Native.IsWindowVisible(window), 30, "the window brought forward");
        Assert.Equal(0, Again("--exit"));
        Assert.True(quiet.WaitForExit(30000), "The host did not exit");
        Assert.Null(Icon(quiet));
        Assert.Equal(1, Again("--exit"));
    }

    [Fact]
    public void ConnectsAndReconnectsWhenTheServerReturns()
    {
        StartServer();
        Process running = Host("--minimized", true);
        WaitFor(() => Tip(running) == "IXVONIA Builder: Connected", 60, "Connected");
        StopServer();
        WaitFor(() => Tip(running) == "IXVONIA Builder: Connecting...", 30, "Connecting... after the server stopped");
        StartServer();
        WaitFor(() => Tip(running) == "IXVONIA Builder: Connected", 60, "Connected after the server returned");
        Assert.Equal(true, Result(Send("audio_get", null))["available"]);
    }

    [Fact]
    public void CommandsGetTheirRepliesOverTheConnection()
    {
        StartServer();
        Process running = Host("--minimized", true);
        WaitFor(() => Tip(running) == "IXVONIA Builder: Connected", 60, "Connected");

        Assert.Equal("text is required", Error(Send("clipboard_set", new { })));
        Assert.Equal("Unsupported argument: txt", Error(Send("clipboard_set", new { txt = 1 })));
        Assert.Equal(20, Result(Send("clipboard_set", new { text = "copied by the server" }))["written"]);
        Assert.Equal("copied by the server", Result(Send("clipboard_get", null))["text"]);

        string root = Path.Combine(temp, "scan"), audit = Path.Combine(root, "audit");
        Directory.CreateDirectory(Path.Combine(root, "a"));
        Directory.CreateDirectory(audit);
        File.WriteAllText(Path.Combine(root, "one.txt"), "same");
        File.WriteAllText(Path.Combine(root, "a", "two.txt"), "same");
        File.WriteAllText(Path.Combine(root, "a", "other.txt"), "different");
        Dictionary<string, object> scan = Send("duplicate_scan", new { root, audit });
        Dictionary<string, object> result = Result(scan);
        Assert.Equal(1, result["duplicate_groups"]);
        Assert.Equal("completed", ((Dictionary<string, object>)((object[])scan["progress"]).Last())["phase"]);
        string[] report = File.ReadAllLines((string)result["report_path"]);
        Assert.Equal("sha256,size,copies,path", report[0]);
        Assert.Equal(3, report.Length);
        Assert.Contains(report, line => line.EndsWith(",4,2,\"" + Path.Combine(root, "a", "two.txt") + "\""));

        Assert.Equal("Unknown command: volume_up", Error(Send("volume_up", null)));
        Assert.Equal("Unsupported argument: loud", Error(Send("audio_set", new { loud = true })));
    }

    [Fact]
    public void AudioSetIsWhatTheNextGetReads()
    {
        StartServer();
        Process running = Host("--minimized", true);
        WaitFor(() => Tip(running) == "IXVONIA Builder: Connected", 60, "Connected");
        Assert.Equal("available=True volume=35 mute=True unavailable_reason=", string.Join(" ", Result(Send("audio_set", new { volume = 35, mute = true })).Select(p => p.Key + "=" + p.Value)));
        Assert.Equal("available=True volume=35 mute=True unavailable_reason=", string.Join(" ", Result(Send("audio_get", null)).Select(p => p.Key + "=" + p.Value)));
        Assert.Equal("volume must be 0 through 100", Error(Send("audio_set", new { volume = 400 })));
    }

    [Fact]
    public void SupervisionRestartsTheBridgeNoSoonerThanTheThrottleAllows()
    {
        string folder = Path.GetFullPath(Path.Combine(Folder, "..", "Bridge", "current")), log = Path.Combine(temp, "bridge.log");
        Directory.CreateDirectory(folder);
        string bridge = Path.Combine(folder, "SolidWorksBridge.exe");
        File.WriteAllText(bridge, "#!/bin/sh\necho \"$$ $*\" >> '" + log + "'\nexec sleep 600\n");
        Process.Start("chmod", "+x \"" + bridge + "\"").WaitForExit();
        try
        {
            Host("--minimized");
            WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 1, 60, "the Bridge start");
            DateTime first = DateTime.UtcNow;
            string[] start = File.ReadAllLines(log)[0].Split(' ');
            Assert.Equal("--managed", start[1]);
            Process.GetProcessById(int.Parse(start[0])).Kill();
            WaitFor(() => File.ReadAllLines(log).Length == 2, 60, "the Bridge restart");
            Assert.True(DateTime.UtcNow - first >= TimeSpan.FromSeconds(29), "The Bridge was restarted before the throttle allowed");
            Assert.EndsWith(" --managed", File.ReadAllLines(log)[1]);
            Process.GetProcessById(int.Parse(File.ReadAllLines(log)[1].Split(' ')[0])).Kill();
        }
        finally { Directory.Delete(Path.GetDirectoryName(folder), true); }
    }

    static host::HostCommands Commands() { return host::HostCommands.Support(action => action()); }

    static Dictionary<string, object> Message(string command, object args)
    {
        return new Dictionary<string, object> { { "type", "command" }, { "id", "c1" }, { "command", command }, { "args", args } };
    }

    [Theory]
    [InlineData("volume_up", null, "Unknown command: volume_up")]
    [InlineData(null, null, "Unknown command: ")]
    [InlineData("audio_get", "loud", "args must be an object")]
    [InlineData("clipboard_get", "{\"text\":\"x\"}", "Unsupported argument: text")]
    [InlineData("clipboard_set", "{}", "text is required")]
    [InlineData("duplicate_scan", "{\"root\":\"/tmp\"}", "audit is required")]
    [InlineData("duplicate_scan", "{\"root\":1,\"audit\":\"/tmp\"}", "root must be a non-empty string")]
    public void TheDispatcherRefusesUnknownCommandsAndBadArguments(string command, string args, string error)
    {
        host::CommandLifetime lifetime = new host::CommandLifetime();
        host::CommandLifetime.Ticket ticket = lifetime.Begin(CancellationToken.None);
        object value = args != null && args.StartsWith("{") ? Json.DeserializeObject(args) : args;
        ArgumentException refused = Assert.Throws<ArgumentException>(() => Commands().Run(lifetime, ticket, Message(command, value), delegate { }));
        Assert.Equal(error, refused.Message);
    }

    [Fact]
    public void AnEndedConnectionsTicketRunsNoCommandAndStopsARunningScan()
    {
        host::CommandLifetime lifetime = new host::CommandLifetime();
        host::HostCommands commands = new host::HostCommands();
        int runs = 0;
        commands.Add("count", delegate { return ++runs; });
        host::CommandLifetime.Ticket old = lifetime.Begin(CancellationToken.None);
        host::CommandLifetime.Ticket current = lifetime.Begin(CancellationToken.None);
        Assert.Throws<OperationCanceledException>(() => commands.Run(lifetime, old, Message("count", null), delegate { }));
        Assert.Equal(1, commands.Run(lifetime, current, Message("count", null), delegate { }));
        lifetime.Invalidate(current);
        Assert.Throws<OperationCanceledException>(() => commands.Run(lifetime, current, Message("count", null), delegate { }));
        Assert.Equal(1, runs);

        // A disconnect during a scan ends it without a result (the scanner records a step that throws
        // inside its hashing as a file error and stops at the next one outside).
        string root = Path.Combine(temp, "scan"), audit = Path.Combine(root, "audit");
        Directory.CreateDirectory(audit);
        byte[] large = new byte[3 << 20];
        new Random(7).NextBytes(large);
        File.WriteAllBytes(Path.Combine(root, "first.bin"), large);
        File.WriteAllBytes(Path.Combine(root, "second.bin"), large);
        host::CommandLifetime.Ticket scan = lifetime.Begin(CancellationToken.None);
        List<object> steps = new List<object>();
        Assert.ThrowsAny<OperationCanceledException>(() => Commands().Run(lifetime, scan, Message("duplicate_scan", new Dictionary<string, object> { { "root", root }, { "audit", audit } }),
            delegate(Dictionary<string, object> step) { steps.Add(step["phase"]); lifetime.Invalidate(scan); }));
        Assert.Equal(new object[] { "verifying" }, steps.ToArray());
    }
}
