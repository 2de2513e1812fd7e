using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SybeTo {
    /// <summary>
    /// Where the bridge keeps its data, and the checks every server-supplied id and path passes.
    /// </summary>
    public static class Paths {
        static string data;

        /// <summary>
        /// The data root, %LOCALAPPDATA%\IXVONIA Builder unless --data set it first; it is resolved
        /// on first use, so a set before that takes effect everywhere.
        /// </summary>
        public static string Data {
            get { return data ?? (data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVONIA Builder")); }
            set { data = value; }
        }

        /// <summary>
        /// One pipe (and single-instance mutex) per logon session; no backslash, so it is also a
        /// valid kernel object name.
        /// </summary>
        public static string PipeName {
            get { using (Process self = Process.GetCurrentProcess()) return "IXVONIA-Builder-Bridge-" + self.SessionId; }
        }

        /// <summary>
        /// Returns the id unchanged when it is safe as a URL segment and a file name, and throws
        /// otherwise: a rewritten id would address another job.
        /// </summary>
        public static string SafeId(string id) {
            if (string.IsNullOrEmpty(id) || id.Length > 128 || id.Contains("..") || id.Any(c =>
                (!char.IsLetterOrDigit(c) || c >= 128) && c != '-' && c != '_' && c != '.'))
                throw new InvalidDataException("The server sent an invalid id.");
            return id;
        }

        /// <summary>
        /// True when path lies strictly inside directory; both are made full first and compared
        /// without case, with a separator at the boundary.
        /// </summary>
        public static bool IsWithin(string path, string directory) {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(directory)) return false;
            string full = Path.GetFullPath(path), root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Length > root.Length + 1 && full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The full form of a path inside one of the access roots; network, stream and linked paths
        /// are refused. With mustExist the path must be an existing file.
        /// </summary>
        public static string Validate(string path, IEnumerable<string> roots, bool mustExist) {
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
                || path.IndexOf(':', Path.IsPathRooted(path) && path.Length > 1 && path[1] == ':' ? 2 : 0) >= 0 || path.Any(c => c < ' '))
                throw new ArgumentException("A local path is required.");
            string full = Path.GetFullPath(path);
            string root = (roots ?? new string[0]).Where(r => !string.IsNullOrWhiteSpace(r)).FirstOrDefault(r => IsWithin(full, r));
            if (root == null) throw new ArgumentException("The path is outside the folders this bridge may use.");
            if (mustExist && !File.Exists(full)) throw new ArgumentException("The file does not exist.");
            // Every existing level below the access root is checked, so no link inside it is followed.
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            for (string level = full; level != null && level.Length > top.Length; level = Path.GetDirectoryName(level))
                if ((File.Exists(level) || Directory.Exists(level)) && (File.GetAttributes(level) & FileAttributes.ReparsePoint) != 0)
                    throw new ArgumentException("Linked paths are not supported.");
            return full;
        }
    }
}
