extern alias host;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The desktop host's server features as the host joins them, against the server stand-in: file
/// transfers (the host run as a user runs it, from its own folder with config.json), the signed update
/// check, the account panel and the announcements; then the rules the built-in checks leave out.
/// The update's origin must be https on the default port, so its tests run the stand-in on 443; no
/// other test uses that port. The in-process tests reach the stand-in through AccessPoints, that is
/// through this process's IXVONIA_BUILDER_URL.
/// </summary>
public class HostFeatureTests : IDisposable
{
    static string Folder { get { return Path.GetDirectoryName(new Uri(typeof(HostFeatureTests).Assembly.CodeBase).LocalPath); } }
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly string temp = Path.Combine(Path.GetTempPath(), "HostFeatureTests-" + Guid.NewGuid().ToString("N"));
    readonly string root, release;
    readonly List<Process> started = new List<Process>();
    int plain, secure;
    string key;

    [DllImport("libc", SetLastError = true)]
    static extern int symlink(string target, string link);

    public HostFeatureTests()
    {
        root = Path.Combine(temp, "host");
        release = Path.Combine(temp, "release");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(release);
    }

    public void Dispose()
    {
        // A process object with no live process can throw InvalidOperationException, and teardown
        // carries on past it.
        foreach (Process process in started) try { if (!process.HasExited) { process.Kill(); process.WaitForExit(10000); } } catch (InvalidOperationException) { }
        Environment.SetEnvironmentVariable("IXVONIA_BUILDER_URL", null);
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    static int FreePort() { return HostProgramTests.FreePort(); }

    static void WaitFor(Func<bool> condition, int seconds, string what) { HostProgramTests.WaitFor(condition, seconds, what); }

    static string Digest(byte[] data)
    {
        // Lowercase hex without dashes, the form of the sha256 and launcher_sha256 settings.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    Process Launch(ProcessStartInfo start)
    {
        start.UseShellExecute = false;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        Process process = Process.Start(start);
        // Draining stderr keeps the child from blocking once the redirected pipe fills.
        process.ErrorDataReceived += delegate { };
        process.BeginErrorReadLine();
        started.Add(process);
        return process;
    }

    /// <summary>
    /// The server stand-in with a fresh data folder; update: TLS on 443 (the update origin).
    /// </summary>
    void StartServer(bool update)
    {
        plain = FreePort();
        // The update origin must be https on the default port, so only update tests take 443.
        secure = update ? 443 : FreePort();
        HostProgramTests.StartServer(Launch, plain, secure, Path.Combine(temp, "server"));
        key = File.ReadAllText(Path.Combine(temp, "server", "update-key.xml")).Trim();
        Environment.SetEnvironmentVariable("IXVONIA_BUILDER_URL", Url);
    }

    /// <summary>
    /// On 443 the port is left out of the URL, as an https origin on the default port is written.
    /// </summary>
    string Url { get { return secure == 443 ? "https://127.0.0.1" : "https://127.0.0.1:" + secure; } }

    object Admin(string method, string path, object body)
    {
        using (WebClient client = new WebClient())
        {
            client.Proxy = null;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            string url = "http://127.0.0.1:" + plain + path;
            return Json.DeserializeObject(method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, Json.Serialize(body)));
        }
    }

    Dictionary<string, object> Transfer(string id)
    {
        return ((object[])Admin("GET", "/admin/show?what=transfers", null)).Cast<Dictionary<string, object>>().Single(t => (string)t["id"] == id);
    }

    string Queue(string direction, string path, string source = null)
    {
        // source stays null for from_desktop, where the desktop file is the source.
        return (string)((Dictionary<string, object>)Admin("POST", "/admin/transfers", new { computer = "desk-1", direction, path, source }))["id"];
    }

    /// <summary>
    /// The update settings: the release folder holds the update script (here it can only record its
    /// request: Authenticode verification is Windows') and the background launcher, both pinned.
    /// </summary>
    Dictionary<string, object> UpdateSettings()
    {
        string script = Path.Combine(release, "unified-updater.ps1"), launcher = Path.Combine(release, "IXVONIA-Builder-Background.exe");
        // The script copies the request and the installer it names, then exits 1. The host reads
        // that as a refusal and removes what it staged.
        File.WriteAllText(script, "param([string]$RequestFile, [switch]$VerifyOnly)\nCopy-Item -LiteralPath $RequestFile -Destination '" + Path.Combine(temp, "verified.json") +
            "'\n$request = Get-Content -Raw -LiteralPath $RequestFile | ConvertFrom-Json\nCopy-Item -LiteralPath $request.installer -Destination '" + Path.Combine(temp, "verified.exe") + "'\nexit 1\n");
        File.Copy(Path.Combine(Folder, "IXVONIA-Builder-Background.exe"), launcher, true);
        // The digests pin the files as just written. Any later change to the script or launcher
        // breaks the pin.
        return new Dictionary<string, object>
        {
            { "version", "3.4.16" }, { "profile", "attached" }, { "base_url", "https://127.0.0.1/" }, { "data", Path.Combine(temp, "data") },
            { "install_root", Path.Combine(temp, "install") }, { "root", release }, { "script", script }, { "sha256", Digest(File.ReadAllBytes(script)) },
            { "launcher", launcher }, { "launcher_sha256", Digest(File.ReadAllBytes(launcher)) }
        };
    }

    /// <summary>
    /// The host in its own folder (the exe, its config and libwin32.so, the announcements, PowerShell)
    /// with config.json, run minimized from there as a user runs it.
    /// </summary>
    Process Host(Dictionary<string, object> settings)
    {
        foreach (string file in new[] { "RenlaVan.exe", "RenlaVan.exe.config", "libwin32.so", "builder-news.json" })
            File.Copy(Path.Combine(Folder, file), Path.Combine(root, file), true);
        // WindowsPowerShell is linked, not copied, into the host folder.
        symlink(Path.Combine(Folder, "WindowsPowerShell"), Path.Combine(root, "WindowsPowerShell"));
        File.WriteAllText(Path.Combine(root, "config.json"), Json.Serialize(settings));
        // Started from its own folder, the host reads config.json there.
        ProcessStartInfo start = new ProcessStartInfo("mono", "RenlaVan.exe --minimized") { WorkingDirectory = root };
        start.EnvironmentVariables["TMPDIR"] = temp;
        start.EnvironmentVariables["WIN32_TRAY"] = Path.Combine(temp, "tray");
        // The host's data lands in temp/data, the same folder UpdateSettings names and the update
        // tests check.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temp, "data");
        start.EnvironmentVariables["IXVONIA_BUILDER_URL"] = Url;
        start.EnvironmentVariables["IXVONIA_BUILDER_TOKEN"] = "test-token";
        Process process = Launch(start);
        process.OutputDataReceived += delegate { };
        process.BeginOutputReadLine();
        return process;
    }

    [Fact]
    public void FilesReachTheDesktopAndComeBackIntactAndAProtectedPathIsDenied()
    {
        StartServer(false);
        string desk = Path.Combine(temp, "desk");
        Directory.CreateDirectory(desk);
        // 2,621,440 bytes (2.5 MiB) go down and 1,500,000 go up. Fixed seeds make the contents
        // repeatable.
        byte[] down = new byte[(5 << 20) / 2], up = new byte[1500000];
        new Random(1).NextBytes(down);
        new Random(2).NextBytes(up);
        File.WriteAllBytes(Path.Combine(temp, "down.bin"), down);
        File.WriteAllBytes(Path.Combine(desk, "up.bin"), up);
        string download = Queue("to_desktop", Path.Combine(desk, "down.bin"), Path.Combine(temp, "down.bin"));
        string upload = Queue("from_desktop", Path.Combine(desk, "up.bin"));
        // The destination is inside the host's own folder, so the transfer must be refused and no
        // file written there (see the last assert).
        string denied = Queue("to_desktop", Path.Combine(root, "planted.bin"), Path.Combine(temp, "down.bin"));
        Host(new Dictionary<string, object> { { "computer_id", "desk-1" } });
        // Waits until no transfer is queued or active. Failed ones count as finished.
        WaitFor(() => new[] { download, upload, denied }.All(id => (string)Transfer(id)["state"] != "queued" && (string)Transfer(id)["state"] != "active"), 90, "the transfers");
        Assert.Equal("done", Transfer(download)["state"]);
        Assert.Equal(down, File.ReadAllBytes(Path.Combine(desk, "down.bin")));
        Assert.Equal("done", Transfer(upload)["state"]);
        Assert.Equal(up, File.ReadAllBytes(Path.Combine(temp, "server", "transfers", upload + ".bin")));
        Assert.Equal("path-denied", Transfer(denied)["error_code"]);
        Assert.False(File.Exists(Path.Combine(root, "planted.bin")));
    }

    [Fact]
    public void EachLocalFailureIsReportedWithItsCodeAndLaterTransfersStillRun()
    {
        StartServer(false);
        string desk = Path.Combine(temp, "desk"), source = Path.Combine(temp, "source.bin");
        Directory.CreateDirectory(desk);
        File.WriteAllText(source, "payload");
        File.WriteAllText(Path.Combine(desk, "taken.txt"), "already here");
        // The dictionary maps each transfer ID to its expected error code. A null code means
        // success.
        Dictionary<string, string> expected = new Dictionary<string, string>
        {
            { Queue("from_desktop", Path.Combine(root, "config.json")), "path-denied" },
            { Queue("from_desktop", Path.Combine(desk, "missing.bin")), "source-missing" },
            { Queue("to_desktop", Path.Combine(desk, "no folder", "x.bin"), source), "directory-missing" },
            { Queue("to_desktop", Path.Combine(desk, "taken.txt"), source), "destination-exists" },
            { Queue("to_desktop", Path.Combine(desk, "changed.bin"), source), "integrity-or-source-changed" },
            { Queue("to_desktop", Path.Combine(desk, "fine.bin"), source), null }
        };
        // The server's copy changes after it announced its SHA-256: every chunk matches its header,
        // the whole file does not.
        File.WriteAllText(Path.Combine(temp, "server", "transfers", expected.Keys.ElementAt(4) + ".bin"), "PAYLOAD");
        Host(new Dictionary<string, object> { { "computer_id", "desk-1" } });
        WaitFor(() => expected.Keys.All(id => (string)Transfer(id)["state"] == "done" || (string)Transfer(id)["state"] == "failed"), 90, "the transfers");
        foreach (KeyValuePair<string, string> row in expected) Assert.Equal(row.Value, Transfer(row.Key)["error_code"]);
        Assert.Equal("payload", File.ReadAllText(Path.Combine(desk, "fine.bin")));
        Assert.Equal("already here", File.ReadAllText(Path.Combine(desk, "taken.txt")));
        // No failure may leave a .part staging file behind.
        Assert.Empty(Directory.GetFiles(desk, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public void ADownloadResumesFromWhatAnEarlierRunStaged()
    {
        StartServer(false);
        string desk = Path.Combine(temp, "desk"), target = Path.Combine(desk, "big.bin");
        Directory.CreateDirectory(desk);
        byte[] data = new byte[3 << 20];
        new Random(3).NextBytes(data);
        File.WriteAllBytes(Path.Combine(temp, "big.bin"), data);
        string id = Queue("to_desktop", target, Path.Combine(temp, "big.bin"));
        // This is the staging name the host resumes from: the target, ".ixvonia-", the ID, then
        // ".part". It holds the first MiB of the 3 MiB.
        File.WriteAllBytes(target + ".ixvonia-" + id + ".part", data.Take(1 << 20).ToArray());
        // The server no longer has the first MiB right: only a transfer that resumes at the staged
        // offset completes.
        using (FileStream stored = new FileStream(Path.Combine(temp, "server", "transfers", id + ".bin"), FileMode.Open)) stored.Write(new byte[1 << 20], 0, 1 << 20);
        Host(new Dictionary<string, object> { { "computer_id", "desk-1" } });
        WaitFor(() => (string)Transfer(id)["state"] != "queued" && (string)Transfer(id)["state"] != "active", 90, "the transfer");
        Assert.Equal("done", Transfer(id)["state"]);
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public void TheHostsUpdateCheckDownloadsAndVerifiesTheSignedReleaseUpToTheWindowsVerifier()
    {
        StartServer(true);
        byte[] installer = new byte[200000];
        new Random(4).NextBytes(installer);
        File.WriteAllBytes(Path.Combine(temp, "installer.exe"), installer);
        // 3.5.0 is newer than the host's 3.4.16, so the check finds an update.
        Admin("POST", "/admin/update", new { installer = Path.Combine(temp, "installer.exe"), version = "3.5.0" });
        Dictionary<string, object> settings = new Dictionary<string, object> { { "update", UpdateSettings() }, { "update_key", key } };
        Host(settings);
        // The first check is due two minutes after the start, when the user is idle.
        WaitFor(() => File.Exists(Path.Combine(temp, "verified.exe")), 240, "the verifier's run");
        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(temp, "verified.exe")));
        Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(temp, "verified.json")));
        Assert.Equal("3.4.16", request["version"]);
        Assert.Equal(Path.Combine(temp, "install"), request["install_root"]);
        object[] checks = (object[])((Dictionary<string, object>)Admin("GET", "/admin/show?what=update", null))["checks"];
        Assert.Equal("attached", ((Dictionary<string, object>)checks[0])["profile"]);
        // The verifier refused: the staged installer and requests are removed.
        WaitFor(() => Directory.GetFiles(Path.Combine(temp, "data", "updates")).Length == 0, 30, "the staged files removed");
    }

    /// <summary>
    /// UnifiedUpdate as the host creates it, its check made due at once.
    /// </summary>
    Dictionary<string, object> Check(Func<bool> idle, out host::UnifiedUpdate update)
    {
        update = new host::UnifiedUpdate(root, "test-token", UpdateSettings(), key, idle);
        // Setting the private field next to the earliest time makes the check due now instead of
        // two minutes after start. The field name must match, or GetField returns null.
        typeof(host::UnifiedUpdate).GetField("next", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(update, DateTime.MinValue);
        update.Maybe();
        // An out parameter cannot be used inside a lambda, so the update is copied to a local
        // first.
        host::UnifiedUpdate running = update;
        // A JSON round trip turns whatever Status returns into a dictionary.
        Func<Dictionary<string, object>> status = () => Json.Deserialize<Dictionary<string, object>>(Json.Serialize(running.Status()));
        WaitFor(() => (string)status()["state"] != "scheduled" && (string)status()["state"] != "checking" && (string)status()["state"] != "downloading", 90, "the check");
        return status();
    }

    [Theory]
    [InlineData(null, true, "current", 60)]
    [InlineData("tampered", true, "verification_failed", 15)]
    [InlineData("valid", false, "deferred", 60)]
    [InlineData("valid", true, "verification_failed", 15)]
    public void AnUpdateCheckEndsInTheStateOfItsOutcome(string release, bool idleAfterDownload, string state, int minutesToNext)
    {
        StartServer(true);
        File.WriteAllBytes(Path.Combine(temp, "installer.exe"), new byte[] { 1, 2, 3 });
        if (release != null) Admin("POST", "/admin/update", new { installer = Path.Combine(temp, "installer.exe"), version = "3.5.0", tamper = release == "tampered" });
        int calls = 0;
        host::UnifiedUpdate update;
        DateTime begun = DateTime.UtcNow;
        // Only the first call reports idle, which lets the check start. Calls after the download
        // report idleAfterDownload.
        Dictionary<string, object> status = Check(() => ++calls == 1 || idleAfterDownload, out update);
        using (update)
        {
            Assert.Equal(state, status["state"]);
            // next must fall within a minute of the interval for this outcome: 60 minutes after
            // current or deferred, 15 after a failed verification.
            Assert.InRange(DateTime.Parse((string)status["next"]).ToUniversalTime() - begun, TimeSpan.FromMinutes(minutesToNext - 1), TimeSpan.FromMinutes(minutesToNext + 1));
            // The verifier runs only for a valid release while the user is still idle. There it
            // exits 1, so that case also ends in verification_failed.
            Assert.Equal(release == "valid" && idleAfterDownload, File.Exists(Path.Combine(temp, "verified.exe")));
            // The updates folder may never have been created. Either way, nothing staged may be
            // left.
            Assert.Empty(Directory.Exists(Path.Combine(temp, "data", "updates")) ? Directory.GetFiles(Path.Combine(temp, "data", "updates")) : new string[0]);
        }
    }

    static void Pump(Func<bool> condition, string what)
    {
        // Waits up to 40 s, pumping messages so the panel's updates to the window can run in the
        // meantime.
        for (DateTime end = DateTime.UtcNow.AddSeconds(40); !condition(); Thread.Sleep(20))
        {
            Application.DoEvents();
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
        }
    }

    [Fact]
    public void ThePanelLinksAnEmailAndUnlinksItOnlyOnPhysicalInput()
    {
        StartServer(false);
        bool physical = false;
        using (Form window = new Form())
        {
            host::BuilderAccountPanel panel = new host::BuilderAccountPanel(new host::BuilderAccountLink("test-token"), () => physical);
            window.Controls.Add(panel);
            window.Show();
            panel.Reload();
            Pump(() => panel.Heading.Text == "Connect your Builder account (optional)", "the account state");
            panel.Email.Text = " Ada@Example.com ";
            panel.ConnectButton.PerformClick();
            Pump(() => panel.ConnectButton.Enabled, "the refusal");
            Assert.Equal("Use the physical keyboard or mouse at this PC to change the email link.", panel.Message.Text);
            // A refusal without physical input leaves the server's account untouched.
            Assert.Equal("unassigned", ((Dictionary<string, object>)Admin("GET", "/admin/show?what=account", null))["state"]);

            physical = true;
            panel.ConnectButton.PerformClick();
            Pump(() => panel.ActionButton.Visible, "the pending link");
            Assert.Equal("Cancel pending link", panel.ActionButton.Text);
            Assert.Equal("ada@example.com", ((Dictionary<string, object>)Admin("GET", "/admin/show?what=account", null))["email"]);
            Admin("POST", "/admin/account/confirm", new { name = "Ada" });
            panel.Reload();
            Pump(() => panel.ActionButton.Text == "Unlink", "the linked account");
            Assert.Equal("Connected account", panel.Heading.Text);
            Assert.Equal("ada@example.com", panel.Message.Text);
            Assert.False(panel.Email.Visible);
            panel.ActionButton.PerformClick();
            Pump(() => panel.Email.Visible, "the unlinked account");
            Assert.Equal("unassigned", ((Dictionary<string, object>)Admin("GET", "/admin/show?what=account", null))["state"]);
        }
    }

    [Theory]
    [InlineData("429", "connect", "account-link-rate-limited")]
    [InlineData("token", "read", "account-link-revoked")]
    [InlineData("503 2", "read", "account-link-unavailable")]
    [InlineData("503 1", "read", null)]
    [InlineData("", "unlink", "account-link-unavailable")]
    [InlineData("", "long-email", "invalid-email")]
    public void AccountLinkRequestsMapTheServersAnswersToTheirCodes(string fault, string action, string code)
    {
        StartServer(false);
        // fault is "status count". "token" means a wrong token instead, and an empty string means
        // no fault.
        if (fault.Length > 0 && fault != "token")
            Admin("POST", "/admin/fail", new { prefix = "/remote/builder-account", status = int.Parse(fault.Split(' ')[0]), count = fault.Contains(' ') ? int.Parse(fault.Split(' ')[1]) : 1 });
        host::BuilderAccountLink link = new host::BuilderAccountLink(fault == "token" ? "wrong-token" : "test-token");
        Func<host::BuilderAccountState> call;
        if (action == "connect") call = () => link.Connect("ada@example.com", true, CancellationToken.None);
        else if (action == "unlink") call = () => link.Unlink(true, CancellationToken.None);
        else if (action == "long-email") call = () => link.Connect(new string('a', 70) + "@example.com", true, CancellationToken.None);
        else call = () => link.Read(CancellationToken.None);
        // A null code means the call succeeds. Read gets past one 503 but not two.
        if (code == null) { Assert.Equal("unassigned", call().State); return; }
        Assert.Equal(code, Assert.Throws<host::BuilderAccountLinkError>(() => call()).Code);
    }

    [Fact]
    public void TheAnnouncementsShowOnceOnAFreshDataFolderAndThenOnlyOnRequest()
    {
        string data = Path.Combine(temp, "data");
        using (Form window = new Form())
        {
            using (host::BuilderNews news = host::HostWindow.Announce(window, data))
            {
                // On a fresh data folder, the first Announce opens the popup by itself.
                Application.DoEvents();
                host::WhatsNewForm popup = Application.OpenForms.OfType<host::WhatsNewForm>().Single();
                popup.Close();
                Application.DoEvents();
            }
            using (host::BuilderNews news = host::HostWindow.Announce(window, data))
            {
                Application.DoEvents();
                // After it has been shown once, it opens only through Show.
                Assert.Empty(Application.OpenForms.OfType<host::WhatsNewForm>());
                news.Show();
                Application.DoEvents();
                Assert.Single(Application.OpenForms.OfType<host::WhatsNewForm>());
            }
        }
        // Disposing the news also closes the popup it opened.
        Assert.Empty(Application.OpenForms.OfType<host::WhatsNewForm>());
    }
}
