/*
 * Self-test harness for the support tools and the path policy. Run swaps SupportTools' audio and
 * clipboard factories and PathPolicy's canonicalizer for fakes, drives the validation, get/set and
 * path checks through them, and restores the originals in finally. Check throws on any false
 * condition and Reject demands a matching error message, so the first failed assertion ends the
 * run. The path tests build a folder tree under the temp directory, including a real reparse
 * point, and delete it afterwards. Run returns 0 on success and 1 after writing the exception to
 * standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class SupportToolsTests
{
    /// <summary>
    /// Value GetFileAttributes returns when a path cannot be queried; IsReparse treats it as "not a
    /// reparse point".
    /// </summary>
    private const uint InvalidFileAttributes = 0xffffffffU;
    private const uint ReparsePointAttribute = 0x00000400U;
    /// <summary>
    /// Builds an argument dictionary from alternating key/value items, so O("volume", 75, "mute",
    /// true) gives two entries. Keys must be strings. An odd count throws IndexOutOfRangeException
    /// on the missing last value, and a repeated key throws from Dictionary.Add.
    /// </summary>
    private static Dictionary<string, object> O(params object[] pairs)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2)
            result.Add((string)pairs[i], pairs[i + 1]);
        return result;
    }

    private static void Check(bool value, string message)
    {
        if (!value)
            throw new Exception(message);
    }

    /// <summary>
    /// Passes only if action throws and the exception message contains the fragment, ignoring case.
    /// The harness's own "Expected rejection" exception is rethrown, so a call that does not throw
    /// still fails. A throw with any other message is reported as the wrong rejection.
    /// </summary>
    private static void Reject(Action action, string contains)
    {
        try
        {
            action();
            throw new Exception("Expected rejection: " + contains);
        }
        catch (Exception error)
        {
            if (error.Message.StartsWith("Expected rejection", StringComparison.Ordinal))
                throw;
            if (error.Message.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0)
                throw new Exception("Wrong rejection for " + contains + ": " + error.Message);
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CreateSymbolicLink(string link, string target, int flags);

    [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFileAttributes(string path);
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, StringBuilder value, uint length);

    /// <summary>
    /// True only when the attributes can be read and include the reparse-point bit, so a missing
    /// path gives false.
    /// </summary>
    private static bool IsReparse(string path)
    {
        uint attributes = GetFileAttributes(path);
        return attributes != InvalidFileAttributes && (attributes & ReparsePointAttribute) != 0;
    }

    /// <summary>
    /// Tries a symbolic link first and falls back to a directory junction made with mklink /J,
    /// returning whether link ends up a reparse point. If the first call left anything at link, the
    /// fallback is skipped and only that entry is checked. An mklink running past five seconds is
    /// killed and counts as failure, as does any exception.
    /// </summary>
    private static bool CreateTestReparse(string link, string target)
    {
        if (CreateSymbolicLink(link, target, 3) && IsReparse(link))
            return true;
        if (Directory.Exists(link) || File.Exists(link))
            return IsReparse(link);
        // Uses the ComSpec interpreter, or cmd.exe in the System folder when ComSpec is unset or
        // blank.
        string command = Environment.GetEnvironmentVariable("ComSpec");
        if (string.IsNullOrWhiteSpace(command))
            command = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        try
        {
            ProcessStartInfo info = new ProcessStartInfo(command,
                "/d /c mklink /J \"" + link + "\" \"" + target + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                    return false;
                }
                return process.ExitCode == 0 && IsReparse(link);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the 8.3 short form of path, or null when the API fails. The first call, with no
    /// buffer, reports the size needed including the terminator. The second returns the copied
    /// length without it, so a value below the capacity means the whole name fit.
    /// </summary>
    private static string ShortPath(string path)
    {
        uint needed = GetShortPathName(path, null, 0);
        if (needed == 0)
            return null;
        StringBuilder builder = new StringBuilder((int)needed);
        uint copied = GetShortPathName(path, builder, (uint)builder.Capacity);
        if (copied != 0 && copied < builder.Capacity)
            return builder.ToString();
        return null;
    }
    /// <summary>
    /// Passes when action throws anything at all, since the exception type and text depend on the
    /// file system. Only the exception carrying message, thrown when action completes, is rethrown.
    /// </summary>
    private static void RejectAny(Action action, string message)
    {
        try
        {
            action();
            throw new Exception(message);
        }
        catch (Exception error)
        {
            if (error.Message == message)
                throw;
        }
    }

    public static int Run()
    {
        // The static hooks are captured first so finally can restore them even when an assertion
        // throws midway.
        Func<ISupportAudioEndpoint> originalFactory = SupportTools.AudioFactory;
        Func<ISupportClipboard> originalClipboard = SupportTools.ClipboardFactory;
        Func<string, string> originalCanonicalizer = PathPolicy.Canonicalizer;
        string temp = null;
        string testLink = null;
        try
        {
            {
                AudioSetRequest request = SupportTools.ValidateAudioSet(O("volume", 37.5, "mute", true));
                // Volume and mute parse together, and 37.5 must come back unchanged as a double
                // rather than being rounded.
                Check(request.HasVolume && Math.Abs(request.Volume - 37.5) < 0.001 && request.HasMute &&
                    request.Mute, "Audio arguments were not parsed exactly");
                // Each of these is rejected with its own message: empty arguments, a volume
                // outside 0–100, a Boolean or string volume, NaN, a non-Boolean mute, and any
                // unknown key.
                Reject(delegate { SupportTools.ValidateAudioSet(O()); }, "volume or mute");
                Reject(delegate { SupportTools.ValidateAudioSet(O("volume", -1)); }, "0 through 100");
                Reject(delegate { SupportTools.ValidateAudioSet(O("volume", 101)); }, "0 through 100");
                Reject(delegate { SupportTools.ValidateAudioSet(O("volume", true)); }, "number");
                Reject(delegate { SupportTools.ValidateAudioSet(O("volume", "50")); }, "number");
                Reject(delegate { SupportTools.ValidateAudioSet(O("volume", double.NaN)); }, "finite");
                Reject(delegate { SupportTools.ValidateAudioSet(O("mute", 1)); }, "Boolean");
                Reject(delegate { SupportTools.ValidateAudioSet(O("mute", false, "extra", 1)); },
                    "Unsupported");

                // The fake endpoint holds a 0–1 scalar that the tools report on a 0–100 scale:
                // 0.42 reads back as 42, and setting 75 stores 0.75.
                FakeAudio audio = new FakeAudio { Volume = 0.42F, Mute = false };
                SupportTools.AudioFactory = delegate { return audio; };
                Dictionary<string, object> get = SupportTools.AudioGet();
                Check((bool)get["available"] && Convert.ToInt32(get["volume"]) == 42 &&
                    !(bool)get["mute"] && get["unavailable_reason"] == null, "Available audio state is wrong");
                Dictionary<string, object> set = SupportTools.AudioSet(O("volume", 75, "mute", true));
                Check(Math.Abs(audio.Volume - 0.75F) < 0.001 && audio.Mute &&
                    Convert.ToInt32(set["volume"]) == 75, "Audio set did not apply both fields");
                // When the factory throws, AudioGet must report available false with the exception
                // text as the reason, while AudioSet refuses outright.
                SupportTools.AudioFactory = delegate { throw new InvalidOperationException("disabled fixture"); };
                Dictionary<string, object> unavailable = SupportTools.AudioGet();
                Check(!(bool)unavailable["available"] && Convert.ToString(unavailable["unavailable_reason"]).Contains("disabled fixture"), "Unavailable audio was not reported");
                Reject(delegate { SupportTools.AudioSet(O("mute", true)); }, "unavailable");

                FakeClipboard clipboard = new FakeClipboard();
                SupportTools.ClipboardFactory = delegate { return clipboard; };
                // Reads return the fake's Text. Writing "hello" sets it and reports 5 characters
                // written.
                Dictionary<string, object> read = SupportTools.GetClipboard();
                Check(Convert.ToString(read["text"]) == "fixture", "Unicode clipboard text was not read");
                Dictionary<string, object> write = SupportTools.SetClipboard(O("text", "hello"));
                Check(clipboard.SetCalled && clipboard.Text == "hello" && Convert.ToInt32(write["written"]) == 5, "Clipboard text was not written");
                // Reset so the empty write below can prove that SetUnicodeText was not called.
                clipboard.SetCalled = false;
                // An empty string must clear the clipboard instead of setting empty text, and
                // report 0 written.
                write = SupportTools.SetClipboard(O("text", ""));
                Check(clipboard.ClearCalled && !clipboard.SetCalled && Convert.ToInt32(write["written"]) == 0, "Empty clipboard text did not clear it");
                Reject(delegate { SupportTools.SetClipboard(O()); }, "text");
                Reject(delegate { SupportTools.SetClipboard(O("text", 1)); }, "string");
                Reject(delegate { SupportTools.SetClipboard(O("text", "x", "extra", 1)); }, "Unsupported");
                // 10001 characters is one over the limit that the error message is expected to
                // name.
                Reject(delegate { SupportTools.SetClipboard(O("text", new string('x', 10001))); }, "10000");
                // Read failures each have their own message: no Unicode text, text over 10000
                // characters, and a busy clipboard. Busy is cleared first so the Unicode check is
                // the one that fires.
                clipboard.HasUnicode = false;
                clipboard.Busy = false;
                Reject(delegate { SupportTools.GetClipboard(); }, "Unicode text");
                clipboard.HasUnicode = true;
                clipboard.Text = new string('x', 10001);
                Reject(delegate { SupportTools.GetClipboard(); }, "10000");
                clipboard.Busy = true;
                Reject(delegate { SupportTools.GetClipboard(); }, "busy");

                // A unique folder per run keeps the fixtures apart; finally removes it. It holds a
                // host root, a bridge executable folder and a documents folder with one part file.
                temp = Path.Combine(Path.GetTempPath(), "VelvonoSupportTools-" +
                    Guid.NewGuid().ToString("N"));
                string hostRoot = Path.Combine(temp, "DesktopHost");
                string bridgeFolder = Path.Combine(temp, "Bridge", "current");
                string bridgeExe = Path.Combine(bridgeFolder, "SolidWorksBridge.exe");
                string documents = Path.Combine(temp, "Documents");
                Directory.CreateDirectory(hostRoot);
                Directory.CreateDirectory(bridgeFolder);
                Directory.CreateDirectory(documents);
                File.WriteAllText(bridgeExe, "fixture");
                string cad = Path.Combine(documents, "Part.SLDPRT");
                File.WriteAllText(cad, "fixture");
                // Validate returns the full path for an allowed target; the last argument switches
                // to the stricter mutation rules.
                Check(PathPolicy.Validate(cad, hostRoot, bridgeExe, false) == Path.GetFullPath(cad), "Ordinary CAD path was rejected");
                Check(PathPolicy.Validate(documents, hostRoot, bridgeExe, false) == Path.GetFullPath(documents), "Ordinary Explorer folder was rejected");
                // Relative, UNC and \\?\ device paths are refused as not absolute local. A colon
                // suffix after a file name is refused as an alternate data stream.
                Reject(delegate { PathPolicy.Validate("relative.txt", hostRoot, bridgeExe, false); }, "absolute local");
                Reject(delegate { PathPolicy.Validate("\\\\server\\share\\part.sldprt", hostRoot, bridgeExe, false); }, "absolute local");
                Reject(delegate { PathPolicy.Validate("\\\\?\\C:\\Windows\\file.txt", hostRoot, bridgeExe, false); }, "absolute local");
                Reject(delegate { PathPolicy.Validate(cad + ":secret", hostRoot, bridgeExe, false); }, "alternate data");
                // The host root and everything under it are protected, and the upper-case variant
                // shows the match ignores case.
                Reject(delegate { PathPolicy.Validate(hostRoot, hostRoot, bridgeExe, false); }, "protected");
                Reject(delegate { PathPolicy.Validate(Path.Combine(hostRoot.ToUpperInvariant(), "config.json"), hostRoot, bridgeExe, false); }, "protected");
                // Parents of protected folders may be read but not mutated. A sibling such as
                // DesktopHost-safe, which only shares the name prefix, is allowed either way, so
                // matching must work on whole path segments.
                string hostParent = Path.GetDirectoryName(hostRoot);
                Check(PathPolicy.Validate(hostParent, hostRoot, bridgeExe, false) == Path.GetFullPath(hostParent), "Reading the host parent was rejected");
                Reject(delegate { PathPolicy.Validate(hostParent, hostRoot, bridgeExe, true); }, "protected");
                Check(PathPolicy.Validate(hostRoot + "-safe", hostRoot, bridgeExe, false) == Path.GetFullPath(hostRoot + "-safe"), "Sibling prefix was treated as protected");
                Check(PathPolicy.Validate(hostRoot + "-safe", hostRoot, bridgeExe, true) == Path.GetFullPath(hostRoot + "-safe"), "Safe sibling mutation was rejected");
                // The bridge executable's folder is protected even for reads, and its parent is
                // protected for mutation.
                Reject(delegate { PathPolicy.Validate(Path.Combine(bridgeFolder, "source.cs"), hostRoot, bridgeExe, false); }, "protected");
                Reject(delegate { PathPolicy.Validate(Path.GetDirectoryName(bridgeFolder), hostRoot, bridgeExe, true); }, "protected");
                // The canonicalizer is replaced so that a made-up short name maps onto the host
                // root. The rejection proves Validate compares canonical paths, not the literal
                // text. The original is put back straight afterwards.
                string fakeAlias = Path.Combine(temp, "HOSTAL~1");
                PathPolicy.Canonicalizer = delegate(string value)
                {
                    return string.Equals(Path.GetFullPath(value), Path.GetFullPath(fakeAlias),
                        StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(hostRoot) :
                        originalCanonicalizer(value);
                };
                Reject(delegate { PathPolicy.Validate(fakeAlias, hostRoot, bridgeExe, false); }, "protected");
                PathPolicy.Canonicalizer = originalCanonicalizer;
                // A real 8.3 alias is tested only where the volume produces one that differs from
                // the long path; otherwise a note is printed and the check is skipped.
                string shortHost = ShortPath(hostRoot);
                if (!string.IsNullOrEmpty(shortHost) && !string.Equals(shortHost,
                    Path.GetFullPath(hostRoot), StringComparison.OrdinalIgnoreCase))
                    Reject(delegate { PathPolicy.Validate(shortHost, hostRoot, bridgeExe, false); }, "protected");
                else
                    Console.WriteLine("8.3 alias fixture not created because short names are disabled on this volume.");
                // Per-user state is protected: the bridge token under the profile, legacy
                // credentials and a tool binary under local app data, and the shared administrator
                // secrets folder. Common credential files are refused as credentials wherever they
                // sit, including SSH keys, cloud CLI credentials and an .env file in documents.
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".velvono", "SolidWorksBridge",
                        "connector", "agent-token.dpapi"), hostRoot, bridgeExe, false);
                }, "protected");
                // The parents of these state folders, and the profile root itself, stay readable
                // but refuse mutation.
                Check(PathPolicy.Validate(Path.Combine(profile, ".velvono"), hostRoot, bridgeExe,
                    false) == Path.GetFullPath(Path.Combine(profile, ".velvono")),
                    "Reading the Bridge state parent was rejected");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".velvono"), hostRoot, bridgeExe, true);
                }, "protected");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData), "VELVIMEXAdministrator", "test", "secrets",
                        "credential.json"), hostRoot, bridgeExe, false);
                }, "protected");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".ssh", "id_ed25519"),
                        hostRoot, bridgeExe, false);
                }, "credential");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".codex", "auth.json"),
                        hostRoot, bridgeExe, false);
                }, "credential");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".aws", "credentials"),
                        hostRoot, bridgeExe, false);
                }, "credential");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(profile, ".azure", "accessTokens.json"),
                        hostRoot, bridgeExe, false);
                }, "credential");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(documents, ".env.production"),
                        hostRoot, bridgeExe, false);
                }, "credential");
                Reject(delegate
                {
                    PathPolicy.Validate(Path.Combine(local, "Velvono", "SolidWorksBridge",
                        "credentials.json"), hostRoot, bridgeExe, false);
                }, "protected");
                Check(PathPolicy.Validate(Path.Combine(local, "Velvono"), hostRoot, bridgeExe,
                    false) == Path.GetFullPath(Path.Combine(local, "Velvono")),
                    "Reading the legacy Bridge parent was rejected");
                Reject(delegate { PathPolicy.Validate(Path.Combine(local, "Velvono"), hostRoot, bridgeExe, true); }, "protected");
                Reject(delegate { PathPolicy.Validate(Path.Combine(local, "OpenAI", "Codex", "bin", "codex.exe"), hostRoot, bridgeExe, false); }, "protected");
                Check(PathPolicy.Validate(profile, hostRoot, bridgeExe, false) == Path.GetFullPath(profile),
                    "Reading the profile root was rejected");
                Reject(delegate { PathPolicy.Validate(profile, hostRoot, bridgeExe, true); }, "protected");

                // Windows system files are readable but the folder refuses new files, and the
                // Startup folder refuses a new shortcut.
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                Check(PathPolicy.Validate(Path.Combine(windows, "notepad.exe"), hostRoot, bridgeExe, false).Length > 0, "Read-only Windows path was rejected");
                Reject(delegate { PathPolicy.Validate(Path.Combine(windows, "remote-change.txt"), hostRoot, bridgeExe, true); }, "protected");
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                Reject(delegate { PathPolicy.Validate(Path.Combine(startup, "remote.lnk"), hostRoot, bridgeExe, true); }, "protected");

                // A reparse point inside documents points at a folder outside it, and any path
                // through it must be refused with a junction message. The run fails outright if
                // neither link method works.
                string outside = Path.Combine(temp, "Outside");
                testLink = Path.Combine(documents, "Linked");
                Directory.CreateDirectory(outside);
                Check(CreateTestReparse(testLink, outside) && IsReparse(testLink), "Could not create a real reparse-point fixture");
                Reject(delegate { PathPolicy.Validate(Path.Combine(testLink, "file.txt"), hostRoot, bridgeExe, false); }, "junction");

                // While a lease on the file is open, renaming its folder must fail. After disposal
                // the same rename succeeds and is undone.
                string movedDocuments = documents + "-moved";
                using (PathLease lease = PathPolicy.Acquire(cad, hostRoot, bridgeExe, false))
                {
                    Check(lease.CanonicalPath == Path.GetFullPath(cad), "Lease did not return the canonical path");
                    RejectAny(delegate
                    {
                        Directory.Move(documents, movedDocuments);
                    }, "Path lease did not prevent a directory rename");
                }
                Directory.Move(documents, movedDocuments);
                Directory.Move(movedDocuments, documents);

                string moved = Path.Combine(documents, "Part-moved.SLDPRT");
                // A move-source lease on the file and a mutation lease on a destination that does
                // not exist yet let File.Move run between the two canonical paths. The move is
                // reversed afterwards.
                using (PathLease source = PathPolicy.AcquireMoveSource(cad, hostRoot, bridgeExe))
                using (PathLease destination = PathPolicy.Acquire(moved, hostRoot, bridgeExe, true))
                {
                    Check(source.CanonicalPath == Path.GetFullPath(cad), "Move-source lease changed the source");
                    File.Move(source.CanonicalPath, destination.CanonicalPath);
                }
                File.Move(moved, cad);

                string copy = Path.Combine(documents, "copy.txt");
                // A mutation lease may name a missing leaf when its parent exists, and it returns
                // the path unchanged so a copy can create the file.
                using (PathLease destination = PathPolicy.Acquire(copy, hostRoot, bridgeExe, true))
                {
                    Check(destination.CanonicalPath == copy, "Missing-leaf mutation lease changed the destination");
                    File.Copy(cad, destination.CanonicalPath, false);
                }
                File.Delete(copy);

                string created = Path.Combine(documents, "Created");
                // The same holds for a new directory, which is then removed.
                using (PathLease destination = PathPolicy.Acquire(created, hostRoot, bridgeExe, true))
                    Directory.CreateDirectory(destination.CanonicalPath);
                Directory.Delete(created);

                // Acquire applies the same junction check as Validate. It also requires an
                // existing parent for a mutation and an existing target for a read.
                Reject(delegate
                {
                    using (PathPolicy.Acquire(Path.Combine(testLink, "file.txt"), hostRoot, bridgeExe, false)) { }
                }, "junction");
                Reject(delegate
                {
                    using (PathPolicy.Acquire(Path.Combine(documents, "missing", "new.txt"), hostRoot, bridgeExe, true)) { }
                }, "parent directory");
                Reject(delegate
                {
                    using (PathPolicy.Acquire(Path.Combine(documents, "missing.txt"), hostRoot, bridgeExe, false)) { }
                }, "does not exist");
            }
            Console.WriteLine("Support tools self-tests passed: audio validation, unavailable audio, Unicode clipboard and limits.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.ToString());
            return 1;
        }
        finally
        {
            // The hooks are restored before cleanup. Deleting the link on its own removes just the
            // link, and the recursive delete then clears the temp tree. Cleanup errors are
            // swallowed so they cannot change the result.
            SupportTools.AudioFactory = originalFactory;
            SupportTools.ClipboardFactory = originalClipboard;
            PathPolicy.Canonicalizer = originalCanonicalizer;
            try
            {
                if (!string.IsNullOrEmpty(testLink) && IsReparse(testLink))
                    Directory.Delete(testLink);
                if (!string.IsNullOrEmpty(temp) && Directory.Exists(temp))
                    Directory.Delete(temp, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// In-memory endpoint that keeps whatever SupportTools writes; Dispose has nothing to release.
    /// </summary>
    private sealed class FakeAudio : ISupportAudioEndpoint
    {
        public float Volume { get; set; }
        public bool Mute { get; set; }
        public void Dispose() { }
    }

    /// <summary>
    /// Scriptable clipboard. HasUnicode and Text decide what reads return, ClearCalled and
    /// SetCalled record writes, and Busy makes every call throw an ExternalException, which
    /// GetClipboard is expected to report as busy.
    /// </summary>
    private sealed class FakeClipboard : ISupportClipboard
    {
        public bool HasUnicode = true;
        public string Text = "fixture";
        public bool ClearCalled;
        public bool SetCalled;
        public bool Busy;
        private void Check()
        {
            if (Busy)
                throw new ExternalException("clipboard locked");
        }
        public bool ContainsUnicodeText() { Check(); return HasUnicode; }
        public string GetUnicodeText() { Check(); return Text; }
        /// <summary>
        /// Clear and Set also update HasUnicode, so a later read sees the state the write left
        /// behind.
        /// </summary>
        public void Clear() { Check(); ClearCalled = true; Text = ""; HasUnicode = false; }
        public void SetUnicodeText(string text) { Check(); SetCalled = true; Text = text; HasUnicode = true; }
    }
}
