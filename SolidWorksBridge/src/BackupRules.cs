/*
 * Decides which folders and files the backup skips, which it reports with a reason, and which it
 * copies, working from names, attribute bits and reparse tags. Folder and File return an empty
 * string to skip quietly, a reason string to report, or null to go on. The constants are the
 * Windows file attribute bits, and BackupNative reuses two of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTo {
	public static class BackupRules {
		public const uint HiddenAttribute = 0x2;
		public const uint SystemAttribute = 0x4;
		public const uint DirectoryAttribute = 0x10;
		public const uint ReparseAttribute = 0x400;
		public const uint OfflineAttribute = 0x1000;
		public const uint RecallOnOpenAttribute = 0x40000;
		public const uint RecallOnDataAccessAttribute = 0x400000;
		/// <summary>
		/// Any of the offline or recall bits means the data may have to be downloaded when it is
		/// read.
		/// </summary>
		public static bool CloudOnly(uint attributes) { return (attributes &
			(OfflineAttribute | RecallOnOpenAttribute | RecallOnDataAccessAttribute)) != 0; }

		/// <summary>
		/// Two tags count as ordinary data, and so does every tag that matches 0x9000001A after
		/// bits 12–15 are masked out: 0x9000101A &amp; 0xFFFF0FFF is 0x9000001A, giving false. Any
		/// other reparse point is treated like a link and skipped, which also avoids following
		/// loops.
		/// </summary>
		public static bool LinkLike(uint attributes, uint tag) { if ((attributes &
			ReparseAttribute) == 0) return false; switch (tag) {
			case 0x80000013: case 0x80000017: return false;
		}
		return (tag & 0xFFFF0FFF) != 0x9000001A; }

		/// <summary>
		/// Both bits must be set, so a folder or file that is only hidden is still backed up.
		/// </summary>
		static bool HiddenSystem(uint attributes) { return (attributes &
			(HiddenAttribute | SystemAttribute)) == (HiddenAttribute | SystemAttribute); }
		static readonly HashSet<string> DriveFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "Recovery", "PerfLogs", "$Recycle.Bin", "System Volume Information", "Config.Msi", "MSOCache", "Windows.old", "$WinREAgent", "$SysReset", "$GetCurrent", "OneDriveTemp", "Intel", "AMD", "NVIDIA", "Drivers", "INetPub", "ESD" };
		static readonly HashSet<string> SecretFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ssh", ".codex", ".aws", ".azure", "VelvonoDesktopHost", "VELVIMEXDesktopHost", "VELVIMEXAdministrator" };
		static readonly HashSet<string> ProfileFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AppData", ".velvono" };
		static readonly HashSet<string> ExactFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pagefile.sys", "hiberfil.sys", "swapfile.sys", "thumbs.db", "desktop.ini" };

		/// <summary>
		/// Checks run from cheapest to most specific. Fixed names count only at the level where
		/// they apply: system folders directly under a drive root and profile folders directly
		/// under scope.Profile, while secret folder names count at any depth.
		/// </summary>
		public static string Folder(BackupScope scope, string parent, string name, string full, uint attributes, uint tag) {
			if (HiddenSystem(attributes) || LinkLike(attributes, tag)) return "";
			if (BackupRoots.IsDriveRoot(parent) && DriveFolders.Contains(name)) return "";
			if (SecretFolders.Contains(name)) return "";
			if (scope.Profile != null && BackupRoots.Same(parent, scope.Profile) && ProfileFolders.Contains(name)) return "";
			if (scope.ExcludedNames.Contains(name) || scope.Excluded(full)) return "";
			return CloudOnly(attributes) ? "cloud_only" : null;
		}

		public static string File(BackupScope scope, string name, uint attributes, uint tag, long size) {
			if (HiddenSystem(attributes) || LinkLike(attributes, tag)) return "";
			// These are prefix tests, so ".env" also matches ".envrc" and ".env.local", and
			// "ntuser." matches every file in that family.
			if (ExactFiles.Contains(name) || name.StartsWith("ntuser.", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("usrclass.dat", StringComparison.OrdinalIgnoreCase) || name.StartsWith("~$", StringComparison.Ordinal) ||
				name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".env", StringComparison.OrdinalIgnoreCase)) return "";
			if (CloudOnly(attributes)) return "cloud_only";
			// A file exactly MaxFileBytes in size is still backed up; only larger ones are
			// reported as too_large.
			return size > scope.MaxFileBytes ? "too_large" : null;
		}

		public static bool Portable(string path) { for (int i = 0; i < path.Length; i++) { char c = path[i];
			if (c < 32) return false; if (char.IsHighSurrogate(c)) { if (i + 1 >= path.Length ||
				!char.IsLowSurrogate(path[i + 1])) return false; i++; } else if (char.IsLowSurrogate(c)) return false; }
			return true; }
	}
}
