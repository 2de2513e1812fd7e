using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>One Local Pi install (by the installer stand-in) at the service's fixed location; needs root.</summary>
public sealed class LocalPiInstall : IDisposable
{
    /// <summary>
    /// A short random id, so each fixture installs under a computer id of its own.
    /// </summary>
    public readonly string Id = "xunit-" + Guid.NewGuid().ToString("N").Substring(0, 8), Folder;

    public LocalPiInstall()
    {
        string[] result = LauncherTests.Mono("\"" + Path.Combine(LauncherTests.Bin, "LocalPiInstaller.exe") + "\" " + Id + " \"" + LauncherTests.Bin + "\"", LauncherTests.Bin);
        Assert.Equal("0", result[0]);
        // The installer prints a file path; its directory is the install folder.
        Folder = Path.GetDirectoryName(result[1].Trim());
    }

    public void Dispose() { Directory.Delete(Folder, true); }
}

public class LocalPiTests : IClassFixture<LocalPiInstall>
{
    private readonly LocalPiInstall install;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public LocalPiTests(LocalPiInstall install) { this.install = install; }

    private Dictionary<string, object> Received(string folder, int after)
    {
        string report = Path.Combine(folder, "worker-received.json");
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(50))
        {
            // Only a report whose pid differs from after is returned; after = 0 accepts any
            // worker, the old pid waits for a restarted one. A half-written file fails to parse
            // and is read again.
            try { var value = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(report)); if ((int)value["pid"] != after) return value; }
            catch (Exception) { }
        }
        return null;
    }

    [Fact]
    public void ServiceStartsTheVerifiedWorkerInItsJobRestartsItAndEndsItOnStop()
    {
        string folder = install.Folder, lockFile = Path.Combine(folder, "service.lock");
        // Removes any earlier report, so the first read cannot return a stale worker.
        File.Delete(Path.Combine(folder, "worker-received.json"));
        // mono-service writes its pid to service.lock, which is used later to stop it.
        var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -l:service.lock LocalPi.exe --config \"" + Path.Combine(folder, "service.json") + "\" --computer " + install.Id) { WorkingDirectory = folder, UseShellExecute = false };
        // All four are set so the report shows which names reach the worker: only KEEP_SETTING
        // may.
        foreach (string name in new[] { "SERVICE_TOKEN", "API_KEY", "CONNECTOR_URL", "KEEP_SETTING" }) start.EnvironmentVariables[name] = "1";
        using (Process service = Process.Start(start))
        {
            try
            {
                var received = Received(folder, 0);
                var input = (Dictionary<string, object>)received["input"];
                Assert.Equal(install.Id, input["computer_id"]);
                Assert.Matches(new Regex(@"\A[A-Za-z0-9_-]{64}\z"), (string)input["credential"]);
                Assert.Equal(Path.Combine(folder, "tasks"), input["tasks"]);
                Assert.Equal(Path.Combine(folder, "LocalPi.exe"), input["secure_file"]);
                var names = ((System.Collections.ArrayList)received["environment"]).Cast<string>().ToList();
                Assert.Contains("KEEP_SETTING", names);
                Assert.DoesNotContain("SERVICE_TOKEN", names); Assert.DoesNotContain("API_KEY", names); Assert.DoesNotContain("CONNECTOR_URL", names);
                int first = (int)received["pid"];
                Process.Start("kill", first.ToString()).WaitForExit();
                DateTime killed = DateTime.UtcNow;
                int second = (int)Received(folder, first)["pid"];
                // The restart must come no sooner than 10 s and no later than 40 s after the kill.
                Assert.InRange((DateTime.UtcNow - killed).TotalSeconds, 10, 40);
                // SIGTERM to the service's pid stops it, and the restarted worker must end with
                // it.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.True(LauncherTests.Gone(second));
            }
            finally { if (!service.HasExited) service.Kill(); }
        }
    }

    [Theory]
    [InlineData("location")]
    [InlineData("manifest")]
    [InlineData("hash")]
    [InlineData("unsafe")]
    [InlineData("link")]
    public void ServiceRefusesAnAlteredInstallAndReconnects(string alteration)
    {
        string folder = install.Folder, config = Path.Combine(folder, "service.json"), package = Path.Combine(folder, "package");
        string manifest = Path.Combine(package, "payload-manifest.json"), worker = Path.Combine(package, "worker.mjs"), run = folder;
        // The saved bytes are written back in finally, so the shared install stays valid for the
        // other tests.
        var saved = new[] { config, manifest, worker }.ToDictionary(f => f, File.ReadAllBytes);
        var settings = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(config));
        try
        {
            // A hard-linked copy elsewhere: identical contents, different location.
            if (alteration == "location") { run = LauncherTests.Temp(); Process.Start("cp", "-al \"" + folder + "/.\" \"" + run + "\"").WaitForExit(); }
            if (alteration == "manifest") settings["manifest_sha256"] = new string('0', 64);
            if (alteration == "hash") File.AppendAllText(worker, "\n");
            if (alteration == "unsafe")
            {
                var entries = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
                // An entry that escapes the package through "../", given a correct digest and a
                // matching manifest hash, so only the path rule can refuse it.
                entries["../LocalPi.exe"] = Digest(Path.Combine(folder, "LocalPi.exe"));
                File.WriteAllText(manifest, json.Serialize(entries));
                settings["manifest_sha256"] = Digest(manifest);
            }
            // worker.mjs becomes a symlink to the same content.
            if (alteration == "link") { File.Move(worker, worker + ".real"); Process.Start("ln", "-s worker.mjs.real \"" + worker + "\"").WaitForExit(); }
            File.WriteAllText(config, json.Serialize(settings));
            string status = Path.Combine(run, "service-status.txt"), report = Path.Combine(run, "worker-received.json");
            File.Delete(status); File.Delete(report);
            var service = new LocalPiService(Path.Combine(run, "service.json"), "refusal-" + alteration);
            // OnStart and OnStop are protected; reflection runs the service in-process without a
            // service host.
            typeof(LocalPiService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            for (DateTime end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !File.Exists(status);) Thread.Sleep(50);
            typeof(LocalPiService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // Every alteration must leave the service reconnecting without ever starting a worker.
            Assert.EndsWith(" reconnecting", File.ReadAllText(status));
            Assert.False(File.Exists(report));
        }
        finally
        {
            if (run != folder) Directory.Delete(run, true);
            File.Delete(Path.Combine(folder, "service-status.txt"));
            // Removes the link or the changed file before the saved bytes are restored.
            File.Delete(worker + ".real"); File.Delete(worker);
            foreach (var file in saved) File.WriteAllBytes(file.Key, file.Value);
        }
    }

    private static string Digest(string file)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void TaskJobAdoptsTheServicesNodeUntilReleased()
    {
        using (Process node = Process.Start(new ProcessStartInfo(Path.Combine(install.Folder, "package", "node.exe"), "-e \"setInterval(() => {}, 1000)\"") { UseShellExecute = false }))
        using (Process helper = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(install.Folder, "LocalPi.exe") + "\" --task-job " + node.Id) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
        {
            // "ready" means the helper has adopted the node process into its job.
            Assert.Equal("ready", helper.StandardOutput.ReadLine());
            Assert.False(node.HasExited);
            // Closing standard input releases the job: the helper exits 0 and the adopted node
            // ends with it.
            helper.StandardInput.Close();
            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(0, helper.ExitCode);
            Assert.True(node.WaitForExit(5000));
        }
    }

    /// <summary>
    /// A non-numeric or zero pid exits 2; the test's own pid and the largest int, which no running
    /// process has here, exit 1.
    /// </summary>
    [Theory]
    [InlineData("abc", "2")]
    [InlineData("0", "2")]
    [InlineData("self", "1")]
    [InlineData("2147483647", "1")]
    public void TaskJobRefusesOtherProcesses(string pid, string code)
    {
        string value = pid == "self" ? Process.GetCurrentProcess().Id.ToString() : pid;
        Assert.Equal(code, LauncherTests.Mono("\"" + Path.Combine(install.Folder, "LocalPi.exe") + "\" --task-job " + value, install.Folder)[0]);
    }
}
