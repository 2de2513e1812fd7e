/*
 * Wraps Win32 file-system, device and input calls for the backup code and turns their results into
 * plain values and error codes. Paths are given the long-path prefix before each call, and methods
 * mostly return a Win32 error code, with 0 for success, instead of throwing. List and ReparseTag
 * read raw find data, and OpenRead and Stat go through a file handle. Reason and Vanished turn
 * error codes and exceptions into the short reason strings the rules also use.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SybeTo {
	public static class BackupNative {
		const int ThreadModeBackgroundBegin = 0x00010000;
		public const uint Directory = BackupRules.DirectoryAttribute, ReparsePoint = BackupRules.ReparseAttribute;
		/// <summary>
		/// Matches the WIN32_FIND_DATAW layout, so field order must not change; when the reparse
		/// attribute is set, Reserved0 holds the reparse tag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		struct FindData { public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, SizeHigh, SizeLow, Reserved0, Reserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string Name;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)] public string AlternateName; }
		struct AttributeData { public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, SizeHigh, SizeLow; }
		/// <summary>
		/// Matches BY_HANDLE_FILE_INFORMATION, where the volume serial sits between the write time
		/// and the size.
		/// </summary>
		struct HandleData { public uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="FindFirstFileExW")]
		static extern FindHandle FindFirstFileExW(string name, int level, out FindData data, int search, IntPtr filter, int flags);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="FindNextFileW")]
		static extern bool FindNextFileW(FindHandle handle, out FindData data);
		[DllImport("kernel32.dll", EntryPoint="FindClose")]
		static extern bool FindClose(IntPtr handle);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="CreateFileW")]
		static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="GetFileAttributesExW")]
		static extern bool GetFileAttributesExW(string name, int level, out AttributeData data);
		[DllImport("kernel32.dll", SetLastError=true, EntryPoint="GetFileInformationByHandle")]
		static extern bool GetFileInformationByHandle(SafeFileHandle handle, out HandleData data);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="QueryDosDeviceW")]
		static extern uint QueryDosDeviceW(string device, StringBuilder target, int length);
		[DllImport("kernel32.dll", EntryPoint="GetCurrentThread")]
		static extern IntPtr GetCurrentThread();
		[DllImport("kernel32.dll", SetLastError=true, EntryPoint="SetThreadPriority")]
		static extern bool SetThreadPriority(IntPtr thread, int priority);
		[DllImport("user32.dll", EntryPoint="GetLastInputInfo")]
		static extern bool GetLastInputInfo(ref LastInput info);

		public struct Item { public string Name; public uint Attributes, Tag; public long Size, Mtime; }
		struct LastInput { public uint Size, Time; }
		/// <summary>
		/// Adds the \\?\ prefix so paths longer than MAX_PATH reach the API; an already prefixed
		/// path is returned unchanged.
		/// </summary>
		public static string Long(string path) { return path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path : "\\\\?\\" + path; }

		/// <summary>
		/// Appends each entry of folder to items and returns 0 or a Win32 error. A missing folder
		/// (2) and running out of entries (18) both count as success, and items already added stay
		/// in the list when it stops early.
		/// </summary>
		public static int List(string folder, List<Item> items) {
			FindData data;
			// Level 1 skips short names, and flag 2 asks for larger batches per call.
			using (FindHandle find = FindFirstFileExW(Long(BackupRoots.Join(folder, "*")), 1, out data, 0, IntPtr.Zero, 2)) {
				if (find.IsInvalid) { int e = Marshal.GetLastWin32Error(); return e == 2 || e == 18 ? 0 : e; }
				// In a do-while, continue still runs the FindNextFileW test, so skipping "." and
				// ".." moves on to the next entry.
				do { if (data.Name == "." || data.Name == "..") continue; uint tag = (data.Attributes & ReparsePoint) != 0 ? data.Reserved0 : 0;
					items.Add(new Item { Name = data.Name, Attributes = data.Attributes, Tag = tag,
						Size = ((long)data.SizeHigh << 32) | data.SizeLow,
						Mtime = ((long)data.WriteHigh << 32) | data.WriteLow });
				} while (FindNextFileW(find, out data)); int last = Marshal.GetLastWin32Error(); return last == 18 ? 0 : last;
			}
		}

		/// <summary>
		/// On failure all outputs are zeroed and the Win32 error is returned; mtime is the raw
		/// FILETIME count.
		/// </summary>
		public static int Attributes(string path, out uint attributes, out long size, out long mtime) {
			AttributeData data;
			if (!GetFileAttributesExW(Long(path), 0, out data)) {
				attributes = 0; size = 0; mtime = 0; return Marshal.GetLastWin32Error();
			}
			attributes = data.Attributes;
			size = ((long)data.SizeHigh << 32) | data.SizeLow;
			mtime = ((long)data.WriteHigh << 32) | data.WriteLow;
			return 0;
		}

		public static uint ReparseTag(string path) {
			FindData data;
			// With no wildcard and flag 0, the search returns the entry itself, so its reparse tag
			// can be read without opening it; an invalid handle or a non-reparse entry gives 0.
			using (FindHandle find = FindFirstFileExW(Long(path), 1, out data, 0, IntPtr.Zero, 0))
				return find.IsInvalid || (data.Attributes & ReparsePoint) == 0 ? 0 : data.Reserved0;
		}

		public static FileStream OpenRead(string path, out int error) {
			// Opens for generic read with read, write and delete sharing so other programs are not
			// blocked, opens only an existing file, and hints sequential access.
			SafeFileHandle h = CreateFileW(Long(path), 0x80000000u, 7, IntPtr.Zero, 3, 0x08000000u, IntPtr.Zero);
			if (h.IsInvalid) { error = Marshal.GetLastWin32Error(); h.Dispose(); return null; }
			// A buffer size of 1 turns off FileStream buffering on top of the handle.
			error = 0; return new FileStream(h, FileAccess.Read, 1, false);
		}

		public static void Stat(FileStream stream, out long size, out long mtime, out uint attributes) {
			// Reads metadata from the open handle, so it describes the same file that is being
			// read, unlike a lookup by path.
			HandleData data; if (!GetFileInformationByHandle(stream.SafeFileHandle, out data))
				throw new IOException("Could not read file metadata.", Marshal.GetHRForLastWin32Error());
			size = ((long)data.SizeHigh << 32) | data.SizeLow;
			mtime = ((long)data.WriteHigh << 32) | data.WriteLow; attributes = data.Attributes;
		}

		/// <summary>
		/// Only the first two characters, such as "C:", are queried; a target starting with \??\
		/// points to another path, which is how substituted drives show up.
		/// </summary>
		public static bool IsSubstitute(string driveRoot) {
			if (string.IsNullOrEmpty(driveRoot) || driveRoot.Length < 2) return false;
			StringBuilder target = new StringBuilder(1024);
			if (QueryDosDeviceW(driveRoot.Substring(0, 2), target, target.Capacity) == 0) return false;
			return target.ToString().StartsWith("\\??\\", StringComparison.Ordinal);
		}

		public static long IdleMilliseconds() { LastInput info = new LastInput { Size = (uint)Marshal.SizeOf(typeof(LastInput)) };
			// The uint subtraction handles tick wraparound: now 5 and last input 4294967290 give
			// 11 ms. If the call fails, long.MaxValue is returned, so the caller sees the user as
			// idle.
			return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.Time) : long.MaxValue; }

		public static bool EnterBackgroundMode() {
			// Background mode lowers this thread's I/O and memory priority as well as its CPU
			// priority.
			return SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundBegin);
		}

		/// <summary>
		/// 32 and 33 are sharing and lock violations, 206 and 111 are name-length errors, and any
		/// code from 362 to 404 maps to cloud_only.
		/// </summary>
		public static string Reason(int error) {
			if (error == 5) return "access_denied"; if (error == 32 || error == 33) return "locked";
			if (error == 206 || error == 111) return "path_too_long"; if (error >= 362 && error <= 404) return "cloud_only"; return "error";
		}
		public static string Reason(Exception error) {
			if (error is UnauthorizedAccessException) return "access_denied";
			if (error is PathTooLongException) return "path_too_long";
			// An HRESULT built from a Win32 error keeps the code in its low 16 bits: 0x80070020 &
			// 0xFFFF gives 32, which maps to locked.
			return error is IOException ? Reason(Marshal.GetHRForException(error) & 0xFFFF) : "error";
		}
		/// <summary>
		/// File not found (2) or path not found (3) means the entry was removed after it was
		/// listed.
		/// </summary>
		public static bool Vanished(int error) { return error == 2 || error == 3; }
		/// <summary>
		/// Lets the marshaller return find handles that are closed by FindClose on dispose; the
		/// private constructor is used by interop.
		/// </summary>
		sealed class FindHandle : SafeHandleZeroOrMinusOneIsInvalid { FindHandle() : base(true) { }
			protected override bool ReleaseHandle() { return FindClose(handle); } }
	}
}
