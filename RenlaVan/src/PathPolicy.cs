using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Which local paths remote support tools may read or change. Refused: anything but an absolute
/// local path, alternate data streams, paths through a junction or symbolic link, the protected
/// folders of the host, the Bridge and the administrator (their parents and system folders may be
/// read but not changed), and credential stores anywhere. Refusals are
/// UnauthorizedAccessException.
/// </summary>
internal static class PathPolicy {
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetLongPathName(string path, StringBuilder value, uint length);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    const uint ShareRead = 1, ShareWrite = 2, ShareDelete = 4, OpenExisting = 3, BackupSemantics = 0x02000000;
    static readonly string[] CredentialFolders = { ".ssh", ".aws", ".azure", ".codex", ".gnupg", ".docker", ".kube" };

    /// <summary>
    /// Turns a full path into its canonical form (8.3 aliases expanded) for the protection checks.
    /// </summary>
    internal static Func<string, string> Canonicalizer = LongPath;

    static string LongPath(string full) {
        // Short names can only be expanded for the part that exists; the rest is appended as typed.
        string existing = full, rest = "";
        while (existing != null && !File.Exists(existing) && !Directory.Exists(existing)) {
            rest = Path.Combine(Path.GetFileName(existing), rest);
            existing = Path.GetDirectoryName(existing);
        }
        if (existing == null) return full;
        StringBuilder value = new StringBuilder(32768);
        uint length = GetLongPathName(existing, value, (uint)value.Capacity);
        if (length == 0 || length >= value.Capacity) return full;
        return rest.Length == 0 ? value.ToString() : Path.Combine(value.ToString(), rest.TrimEnd(Path.DirectorySeparatorChar));
    }

    static UnauthorizedAccessException Refuse(string message) { return new UnauthorizedAccessException(message); }

    /// <summary>
    /// Folders that may be neither read nor changed.
    /// </summary>
    static IEnumerable<string> ProtectedRoots(string hostRoot, string bridgeExe) {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return hostRoot;
        yield return Path.GetDirectoryName(Path.GetFullPath(bridgeExe));
        if (profile.Length > 0) yield return Path.Combine(profile, ".velvono", "SolidWorksBridge");
        if (common.Length > 0) yield return Path.Combine(common, "VELVIMEXAdministrator");
        if (local.Length > 0) yield return Path.Combine(local, "Velvono", "SolidWorksBridge");
        if (local.Length > 0) yield return Path.Combine(local, "OpenAI", "Codex");
    }

    /// <summary>
    /// Folders that may be read but not changed, besides the parents of the protected roots.
    /// </summary>
    static IEnumerable<string> ReadOnlyRoots() {
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup }) {
            string path = Environment.GetFolderPath(folder);
            if (path.Length > 0) yield return path;
        }
    }

    /// <summary>
    /// Returns the full path when it may be used; mutate asks for the right to change it.
    /// </summary>
    internal static string Validate(string path, string hostRoot, string bridgeExe, bool mutate) {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\") || path.StartsWith("//") || !Path.IsPathRooted(path))
            throw Refuse("Only absolute local paths are allowed");
        string root = Path.GetPathRoot(path);
        if (!(root == "/" || (root.Length == 3 && root[1] == ':'))) throw Refuse("Only absolute local paths are allowed");
        if (path.IndexOf(':', root.Length) >= 0) throw Refuse("Alternate data streams are not allowed");
        string full = Path.GetFullPath(path);
        string canonical = Canonicalizer(full);
        foreach (string item in ProtectedRoots(hostRoot, bridgeExe)) {
            string guarded = Canonicalizer(Path.GetFullPath(item));
            if (HostOperations.Inside(guarded, canonical) || (mutate && HostOperations.Inside(canonical, guarded)))
                throw Refuse("The path is protected");
        }
        if (mutate && ReadOnlyRoots().Any(item => HostOperations.Inside(Canonicalizer(Path.GetFullPath(item)), canonical)))
            throw Refuse("The path is protected against changes");
        List<string> segments = HostOperations.Segments(canonical);
        if (segments.Any(s => CredentialFolders.Contains(s, StringComparer.OrdinalIgnoreCase)) ||
            (segments.Count > 0 && segments[segments.Count - 1].StartsWith(".env", StringComparison.OrdinalIgnoreCase)))
            throw Refuse("Credential stores are not accessible");
        // Every existing step from the root down is checked, so no link can redirect the path.
        string step = root;
        foreach (string segment in HostOperations.Segments(full).Skip(HostOperations.Segments(root).Count)) {
            step = Path.Combine(step, segment);
            if (!File.Exists(step) && !Directory.Exists(step)) break;
            if ((File.GetAttributes(step) & FileAttributes.ReparsePoint) != 0) throw Refuse("Paths through a junction or symbolic link are not allowed");
        }
        return full;
    }

    /// <summary>
    /// Validates the path and holds its folders (and the target, when it exists) open without
    /// delete sharing, so nothing on the way can be renamed while the lease is held. A mutation
    /// may name a missing leaf in an existing folder.
    /// </summary>
    internal static PathLease Acquire(string path, string hostRoot, string bridgeExe, bool mutate) {
        return Lease(Validate(path, hostRoot, bridgeExe, mutate), mutate, false);
    }

    /// <summary>
    /// As Acquire for an existing source that is about to be moved: the source is shared for
    /// delete.
    /// </summary>
    internal static PathLease AcquireMoveSource(string path, string hostRoot, string bridgeExe) {
        return Lease(Validate(path, hostRoot, bridgeExe, true), false, true);
    }

    static PathLease Lease(string full, bool mutate, bool moveSource) {
        bool exists = File.Exists(full) || Directory.Exists(full);
        string parent = Path.GetDirectoryName(full);
        if (!exists && !mutate) throw new FileNotFoundException("The path does not exist", full);
        if (!exists && !Directory.Exists(parent)) throw new DirectoryNotFoundException("The parent directory does not exist");
        List<SafeFileHandle> handles = new List<SafeFileHandle>();
        try {
            List<string> folders = new List<string>();
            for (string folder = parent; folder != null; folder = Path.GetDirectoryName(folder)) folders.Insert(0, folder);
            foreach (string folder in folders) handles.Add(Open(folder, ShareRead | ShareWrite));
            if (exists) handles.Add(Open(full, ShareRead | ShareWrite | (moveSource ? ShareDelete : 0)));
            return new PathLease(full, handles);
        } catch {
            foreach (SafeFileHandle handle in handles) handle.Dispose();
            throw;
        }
    }

    static SafeFileHandle Open(string path, uint share) {
        SafeFileHandle handle = CreateFile(path, 0, share, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid) throw new IOException("The path could not be held open: " + path, Marshal.GetHRForLastWin32Error());
        return handle;
    }
}
