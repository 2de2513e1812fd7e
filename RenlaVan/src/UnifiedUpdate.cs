/// <summary>
/// Runs a background update cycle for an installed package: Maybe is polled, and when settings
/// exist, the schedule is due, the idle predicate holds and no other check is running, it starts
/// Check on a worker thread. Check validates the configured directories and script, posts to the
/// current access point's builder-update endpoint, verifies the signed release with Validate and
/// the enrollment URLs against the configured base URL, downloads the installer with size and
/// SHA-256 checks, and has PowerShell run the script in verify-only mode. Only after all of that
/// does Schedule register and start a Task Scheduler task that launches the background launcher
/// with the request file. The fields state, last, next and active are shared between the polling
/// thread, the worker and Status, and Dispose cancels a token that aborts in-flight requests and
/// blocks further checks.
/// </summary>
internal sealed class UnifiedUpdate : System.IDisposable
{
    private readonly string hostRoot, token, publicKey;
    /// <summary>
    /// A null settings dictionary disables the whole updater: Maybe returns at once and Status
    /// reports enabled as false.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, object> config;
    /// <summary>
    /// Predicate consulted before a check starts, after the download and again after verification;
    /// a false result at either later point leaves the state "deferred" and removes the operation's
    /// files.
    /// </summary>
    private readonly System.Func<bool> idle;
    /// <summary>
    /// Single-run slot: 0 means free, 1 means a check is running; it is only changed through
    /// Interlocked calls.
    /// </summary>
    private int active;
    private readonly System.Threading.CancellationTokenSource stopped = new System.Threading.CancellationTokenSource();
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    /// <summary>
    /// The first check can happen no sooner than two minutes after construction; last stays
    /// MinValue until a check actually begins.
    /// </summary>
    private System.DateTime next = System.DateTime.UtcNow.AddMinutes(2), last = System.DateTime.MinValue;
    private string state = "disabled";
    public UnifiedUpdate(string root, string credential, System.Collections.Generic.Dictionary<string, object> settings, string key, System.Func<bool> available)
    { hostRoot = root; token = credential; config = settings; publicKey = key; idle = available; if (settings != null) state = "scheduled"; }
    /// <summary>
    /// An anonymous object for serialization; last is null until the first check, and both times
    /// use the round-trip "o" format.
    /// </summary>
    public object Status() { return new { enabled = config != null, state, last = last == System.DateTime.MinValue ? null : last.ToString("o"), next = next.ToString("o") }; }
    public void Maybe()
    {
        // The conditions are ordered so the CompareExchange comes last: the slot is only taken
        // when every cheaper check has passed, so a call that returns early never leaves active
        // set to 1.
        if (config == null || stopped.IsCancellationRequested || System.DateTime.UtcNow < next || !idle() || System.Threading.Interlocked.CompareExchange(ref active, 1, 0) != 0) return;
        // Moving next forward before the task starts means later polls return early even after the
        // slot is freed; a successful, current, deferred or paused run keeps this one-hour gap,
        // and only the generic failure path below shortens it.
        next = System.DateTime.UtcNow.AddHours(1);
        System.Threading.Tasks.Task.Run(() =>
        {
            // A cancellation from Dispose, or the failure of the request it aborts, leaves the state
            // "paused" without moving the schedule; any other failure retries after 15 minutes
            // instead of the hour set above. The slot is always released.
            try { Check(); }
            catch (System.Exception error) when (error is System.OperationCanceledException || stopped.IsCancellationRequested) { state = "paused"; }
            catch (System.Exception) { state = "verification_failed"; next = System.DateTime.UtcNow.AddMinutes(15); }
            finally { System.Threading.Interlocked.Exchange(ref active, 0); }
        });
    }
    /// <summary>
    /// BitConverter yields "AB-01" for the bytes 0xAB and 0x01; removing the dashes and lowering
    /// gives "ab01", the form the sha256 regex and comparisons expect.
    /// </summary>
    private static string Hex(byte[] bytes) { return System.BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Returns "" for a missing key or a non-string value, so a numeric "version" becomes "" and is
    /// then rejected by the version regex in Validate.
    /// </summary>
    private static string String(System.Collections.Generic.Dictionary<string, object> value, string key) { object output; return value.TryGetValue(key, out output) && output is string ? (string)output : ""; }
    /// <summary>
    /// Quotes, CR and LF are refused because they would break out of a single command-line
    /// argument; trailing backslashes are trimmed so that, for example, a directory ending in a
    /// backslash does not escape the closing quote under Windows argument parsing.
    /// </summary>
    private static string Quote(string value) { if (value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new System.IO.IOException("Invalid update path"); return "\"" + value.TrimEnd('\\') + "\""; }
    private static void DirectorySafe(string path)
    {
        // A path such as "C:\" is refused because its full path and its root are both "C:" once
        // trailing backslashes are removed.
        if (!System.IO.Path.IsPathRooted(path) || System.IO.Path.GetFullPath(path).TrimEnd('\\') == System.IO.Path.GetPathRoot(path).TrimEnd('\\')) throw new System.IO.IOException("Invalid update directory");
        // Walks from the full path up through each parent until GetDirectoryName returns null past
        // the root; components that do not exist yet are skipped, and any existing one marked as a
        // reparse point fails the check.
        for (string current = System.IO.Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = System.IO.Path.GetDirectoryName(current))
            if ((System.IO.Directory.Exists(current) || System.IO.File.Exists(current)) && (System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("Update paths cannot contain links or junctions");
    }
    public static System.Collections.Generic.Dictionary<string, object> Validate(System.Collections.Generic.Dictionary<string, object> envelope, string key, string current, string origin, System.DateTime now, string expectedProfile = "attached")
    {
        if (expectedProfile != "attached" && expectedProfile != "modern") throw new System.IO.IOException("Installed package profile is invalid");
        byte[] payload = System.Convert.FromBase64String(String(envelope, "payload"));
        byte[] signature = System.Convert.FromBase64String(String(envelope, "signature"));
        // The 256 KiB cap is checked before the signature, so oversized payloads are refused
        // without running verification.
        if (payload.Length > 256 * 1024 || !HostOperations.Verify(payload, signature, key)) throw new System.IO.IOException("Update release signature is invalid");
        var release = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(payload));
        // Version must be three numeric parts and strictly newer; with current "1.2.3", "1.2.10"
        // passes because System.Version compares numerically, while "1.2.3" itself is refused.
        if (String(release, "purpose") != "ixvonia-unified-desktop-update" || String(release, "profile") != expectedProfile || !System.Text.RegularExpressions.Regex.IsMatch(String(release, "version"), @"^[0-9]+\.[0-9]+\.[0-9]+$") || new System.Version(String(release, "version")) <= new System.Version(current)) throw new System.IO.IOException("Update profile or version is invalid");
        var expected = new System.Uri(origin); var requested = new System.Uri(String(release, "url"));
        // The configured origin must be a bare https root on the default port, and the release URL
        // must share its scheme, host and port exactly and carry no credentials, query or
        // fragment; a URL on another port fails because GetLeftPart(Authority) then differs.
        if (expected.Scheme != "https" || !expected.IsDefaultPort || expected.UserInfo.Length != 0 || expected.Query.Length != 0 || expected.Fragment.Length != 0 || expected.AbsolutePath != "/" || requested.Scheme != "https" || requested.GetLeftPart(System.UriPartial.Authority) != expected.GetLeftPart(System.UriPartial.Authority) || requested.UserInfo.Length != 0 || requested.Query.Length != 0 || requested.Fragment.Length != 0) throw new System.IO.IOException("Update origin is invalid");
        // A missing "size" key makes the indexer throw, so the release is refused before any
        // download starts.
        long size = System.Convert.ToInt64(release["size"]);
        // The installer may be 1 byte to 512 MiB, and both digests must already be 64 lowercase
        // hex characters to match the output of Hex.
        if (size <= 0 || size > 512L * 1024 * 1024 || !System.Text.RegularExpressions.Regex.IsMatch(String(release, "sha256"), "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(String(release, "publisher_sha256"), "^[a-f0-9]{64}$")) throw new System.IO.IOException("Update integrity metadata is invalid");
        if (release.ContainsKey("expires_at"))
        {
            // expires_at is optional and is read as seconds since the Unix epoch; the release must
            // expire strictly after the supplied now.
            double expiry = System.Convert.ToDouble(release["expires_at"]), value = (now - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;
            if (double.IsNaN(expiry) || double.IsInfinity(expiry) || expiry <= value) throw new System.IO.IOException("Update release expired");
        }
        return release;
    }
    private System.Collections.Generic.Dictionary<string, object> CheckAuthorization(string version, string profile, string operation)
    {
        var access = Velvimex.AccessPoints.Current;
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(access.Url + "/host/builder-update");
        // Redirects are disabled so the bearer token is only sent to the access point's own URL.
        request.Proxy = access.Proxy; request.AllowAutoRedirect = false; request.Method = "POST"; request.ContentType = "application/json"; request.Headers["Authorization"] = "Bearer " + token; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
        byte[] body = System.Text.Encoding.UTF8.GetBytes(json.Serialize(new { version, profile, operation })); request.ContentLength = body.Length;
        // Dispose aborts the request through this registration; the resulting web exception
        // reaches Maybe's filter while the token is cancelled, so the state becomes "paused".
        using (System.Threading.CancellationTokenRegistration cancellation = stopped.Token.Register(() => request.Abort()))
        {
            // HttpWebRequest throws on error status codes from GetResponse, so only a successful
            // response body is read here.
            using (System.IO.Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            using (System.IO.Stream stream = response.GetResponseStream())
            using (var output = new System.IO.MemoryStream())
            {
                // The size test runs after each write, so reading stops as soon as the body
                // exceeds 256 KiB, with at most one 8 KB buffer beyond it.
                byte[] data = new byte[8192]; int count; while ((count = stream.Read(data, 0, data.Length)) > 0) { stopped.Token.ThrowIfCancellationRequested(); output.Write(data, 0, count); if (output.Length > 256 * 1024) throw new System.IO.IOException("Update response is too large"); }
                return json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(output.ToArray()));
            }
        }
    }
    private void Download(System.Collections.Generic.Dictionary<string, object> release, string destination)
    {
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(String(release, "url"));
        request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
        // expected comes from the validated release, so it is already between 1 byte and 512 MiB.
        long expected = System.Convert.ToInt64(release["size"]), received = 0;
        using (System.Threading.CancellationTokenRegistration cancellation = stopped.Token.Register(() => request.Abort()))
        using (var response = (System.Net.HttpWebResponse)request.GetResponse())
        using (System.IO.Stream source = response.GetResponseStream())
        using (var output = new System.IO.FileStream(destination, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
        using (var digest = System.Security.Cryptography.SHA256.Create())
        {
            // With redirects disabled, a 3xx response arrives here instead of throwing; requiring
            // exactly 200 refuses it.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new System.IO.IOException("Update download was not accepted");
            byte[] data = new byte[65536]; int count;
            // The download stops as soon as more bytes than the signed size arrive, and each chunk
            // is hashed incrementally, so the file is never read back.
            while ((count = source.Read(data, 0, data.Length)) > 0) { stopped.Token.ThrowIfCancellationRequested(); received += count; if (received > expected) throw new System.IO.IOException("Update download is oversized"); output.Write(data, 0, count); digest.TransformBlock(data, 0, count, data, 0); }
            // Flush(true) pushes the file to disk before the digest comparison, so a verified
            // installer is fully written when scheduled.
            digest.TransformFinalBlock(new byte[0], 0, 0); output.Flush(true);
            if (received != expected || Hex(digest.Hash) != String(release, "sha256")) throw new System.IO.IOException("Update checksum does not match");
        }
    }
    private void Check()
    {
        // last records the start of the attempt even if it later fails.
        last = System.DateTime.UtcNow; state = "checking";
        // The operation GUID names every file and the scheduled task and is sent with the
        // authorization request, tying them to one attempt.
        string version = String(config, "version"), profile = String(config, "profile"), baseUrl = String(config, "base_url"), operation = System.Guid.NewGuid().ToString("N");
        if (profile != "attached" && profile != "modern") throw new System.IO.IOException("Installed package profile is invalid");
        string data = System.IO.Path.GetFullPath(String(config, "data")), install = System.IO.Path.GetFullPath(String(config, "install_root"));
        // All three directories are checked before anything is written to them.
        DirectorySafe(data); DirectorySafe(install); DirectorySafe(hostRoot);
        string script = BuilderWorker.VerifyFile(String(config, "root"), String(config, "script"), String(config, "sha256"));
        var response = CheckAuthorization(version, profile, operation);
        if (!response.ContainsKey("available") || !(response["available"] is bool)) throw new System.IO.IOException("Invalid update authorization");
        // An explicit false means no newer release; the schedule keeps the one-hour gap set in
        // Maybe.
        if (!(bool)response["available"]) { state = "current"; return; }
        var release = response["release"] as System.Collections.Generic.Dictionary<string, object>;
        var validated = Validate(release, publicKey, version, baseUrl, System.DateTime.UtcNow, profile);
        var enrollment = response["enrollment"] as System.Collections.Generic.Dictionary<string, object>;
        // builder_url is compared ignoring trailing slashes, while maintenance_url must equal the
        // base URL plus the maintenance path exactly.
        if (enrollment == null || String(enrollment, "builder_url").TrimEnd('/') != baseUrl.TrimEnd('/') || String(enrollment, "maintenance_url") != baseUrl.TrimEnd('/') + "/api/computers/installation/maintenance") throw new System.IO.IOException("Update enrollment origin changed");
        string updates = System.IO.Path.Combine(data, "updates");
        // The updates folder is checked after creation as well, since it may already have existed
        // as a link.
        System.IO.Directory.CreateDirectory(updates); DirectorySafe(updates);
        string installer = System.IO.Path.Combine(updates, operation + ".exe"), request = System.IO.Path.Combine(updates, operation + ".enrollment.json"), requestFile = System.IO.Path.Combine(updates, operation + ".request.json"), receipt = System.IO.Path.Combine(updates, operation + ".receipt.json");
        // Stays false on every early return or exception, so the finally block deletes the
        // installer and request files; once a task is scheduled, it needs them.
        bool scheduled = false;
        try
        {
            // Idle is checked again because the download can take long; returning here still
            // deletes the downloaded installer.
            state = "downloading"; Download(validated, installer); if (!idle()) { state = "deferred"; return; }
            System.IO.File.WriteAllText(request, json.Serialize(new { enrollment }), new System.Text.UTF8Encoding(false));
            // The request file carries the original signed release envelope and a deadline 30
            // minutes ahead in Unix seconds, which matches the task's PT30M execution limit.
            System.IO.File.WriteAllText(requestFile, json.Serialize(new { schema = 1, operation, release, installer = installer, install_root = install, data, receipt, version, profile, base_url = baseUrl, deadline = (System.DateTime.UtcNow.AddMinutes(30) - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds, request }), new System.Text.UTF8Encoding(false));
            // PowerShell is taken from the system folder by full path instead of being resolved
            // through PATH.
            string powershell = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            var info = new System.Diagnostics.ProcessStartInfo(powershell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " -RequestFile " + Quote(requestFile) + " -VerifyOnly") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                // Both streams are drained asynchronously before waiting, so a script that writes
                // a lot cannot block on a full pipe.
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                // After 60 seconds the process is killed and the check fails, so a hung
                // verification cannot hold the slot.
                if (!process.WaitForExit(60000)) { process.Kill(); process.WaitForExit(5000); throw new System.IO.IOException("Update verification did not finish"); }
                System.Threading.Tasks.Task.WaitAll(output, error); if (process.ExitCode != 0) throw new System.IO.IOException("Signed installer verification was refused");
            }
            if (!idle()) { state = "deferred"; return; }
            // scheduled is set only after Schedule returns, so a failed registration still cleans
            // up the files.
            Schedule(config, script, requestFile, operation, data); scheduled = true; state = "scheduled_installation";
        }
        finally { if (!scheduled) foreach (string file in new[] { installer, request, requestFile }) { try { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); } catch { } } }
    }
    private static object Get(object value, string name) { return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, value, null); }
    private static void Put(object value, string name, object content) { value.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, value, new object[] { content }); }
    /// <summary>
    /// OptionalParamBinding lets calls such as Connect omit the COM method's optional parameters.
    /// </summary>
    private static object Call(object value, string name, params object[] args) { return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.OptionalParamBinding, null, value, args); }
    internal static System.Diagnostics.ProcessStartInfo ScheduleAction(System.Collections.Generic.Dictionary<string, object> settings, string script, string request, string name, string data)
    {
        // The launcher path comes from BuilderWorker.VerifyFile with its configured hash, and must
        // also carry the fixed executable name, compared case-insensitively.
        string launcher = BuilderWorker.VerifyFile(String(settings, "root"), String(settings, "launcher"), String(settings, "launcher_sha256"));
        if (!string.Equals(System.IO.Path.GetFileName(launcher), "IXVONIA-Builder-Background.exe", System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.IOException("The background update launcher is invalid");
        return new System.Diagnostics.ProcessStartInfo(launcher, "--update " + Quote(script) + " " + Quote(request) + " " + Quote(name)) { WorkingDirectory = data, UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
    }
    private static void Schedule(System.Collections.Generic.Dictionary<string, object> config, string script, string request, string operation, string data)
    {
        // The SID is hashed and cut to 16 hex characters, so task names differ per user without
        // containing the SID itself.
        string user = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value, profile; using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create()) profile = Hex(digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(user))).Substring(0, 16);
        // With the operation GUID appended, each check gets its own task name, for example a
        // 16-character user tag, a dash and 32 hex digits.
        string task = @"IXVONIA Desktop Update " + profile + "-" + operation;
        var action = ScheduleAction(config, script, request, task, data);
        // Every COM object obtained is recorded so the finally block can release them in reverse
        // order, even when registration fails partway.
        var created = new System.Collections.Generic.List<object>();
        try
        {
            object service = System.Activator.CreateInstance(System.Type.GetTypeFromProgID("Schedule.Service")); created.Add(service); Call(service, "Connect");
            object folder = Call(service, "GetFolder", @"\"); created.Add(folder);
            object definition = Call(service, "NewTask", 0); created.Add(definition);
            object registration = Get(definition, "RegistrationInfo"), principal = Get(definition, "Principal"), settings = Get(definition, "Settings"); created.Add(registration); created.Add(principal); created.Add(settings);
            // The task runs as the current account, using the numeric logon type and run level
            // that the scheduler's COM interface expects.
            Put(registration, "Description", "IXVONIA Builder signed update"); Put(principal, "UserId", System.Security.Principal.WindowsIdentity.GetCurrent().Name); Put(principal, "LogonType", 3); Put(principal, "RunLevel", 0);
            // The battery settings are false, so the update starts and keeps running on battery
            // power.
            Put(settings, "ExecutionTimeLimit", "PT30M"); Put(settings, "DisallowStartIfOnBatteries", false); Put(settings, "StopIfGoingOnBatteries", false); Put(settings, "MultipleInstances", 2);
            object actions = Get(definition, "Actions"), entry = Call(actions, "Create", 0); created.Add(actions); created.Add(entry);
            Put(entry, "Path", action.FileName); Put(entry, "Arguments", action.Arguments); Put(entry, "WorkingDirectory", action.WorkingDirectory);
            // The task is registered in the root folder under the current account name, with no
            // password.
            object registered = Call(folder, "RegisterTaskDefinition", task, definition, 6, System.Security.Principal.WindowsIdentity.GetCurrent().Name, null, 3); created.Add(registered);
            // The task is started at once instead of waiting for a trigger; a single null fills
            // the Run method's parameter.
            Call(registered, "Run", new object[] { null });
        }
        finally { for (int i = created.Count - 1; i >= 0; i--) try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(created[i]); } catch { } }
    }
    /// <summary>
    /// Cancelling makes later Maybe calls return at once and aborts requests registered with the
    /// token; a running PowerShell verification is not interrupted.
    /// </summary>
    public void Dispose() { stopped.Cancel(); }
}
