/*
 * Keeps an in-memory map from path key to size, mtime and record position, backed by a snapshot
 * file and a journal file in one folder. Load must run first: it clears leftover temp files,
 * checks both headers against the resync hash and the snapshot generation, then replays snapshot
 * lines and then journal lines so later records override earlier ones. Put and Remove append
 * journal lines and update the map at once, but reach disk only on a flush. Compact rewrites only
 * the live lines into a new snapshot with the next generation and starts an empty journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SybeTo
{
    // The local mirror of the server tree.
    //
    // Key is the first 8 bytes of the SHA-256 of the lowercased path: 1.8 MB for
    // 227k files, and a collision is benign -- it costs one re-hash once.
    //
    // Storage is a full snapshot plus an append-only journal.  The journal makes
    // each checkpoint proportional to the batch, while periodic compaction
    // reclaims removed records.
    public sealed class BackupIndex : IDisposable
    {
        /// <summary>
        /// One parsed line; Scan reuses a single instance for every line, so a visitor must copy
        /// whatever it keeps. Line holds the raw text so Compact can copy it unchanged.
        /// </summary>
        public sealed class Record
        {
            public char Op;
            public string Path;
            public long Size;
            public long Mtime;
            public string Line;
        }

        const string SnapshotHeader = "SWCBACKUP-INDEX";
        const string JournalHeader = "SWCBACKUP-JOURNAL";
        readonly string folder;
        readonly SHA256 keyHash = new SHA256Cng();
        StreamWriter journal;
        /// <summary>
        /// Generation of the current snapshot; a journal is kept only when its header carries the
        /// same number.
        /// </summary>
        int generation;
        /// <summary>
        /// Count of parsed lines across snapshot and journal, which is also the ordinal a rescan
        /// will give the next appended line.
        /// </summary>
        int records;
        bool snapshotValid;
        bool journalValid;
        Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();
        // Hash of the resync id the records were written under, stored hashed rather than raw.
        string resync = "";

        public BackupIndex(string directory) { folder = directory; }

        public string SnapshotPath { get { return Path.Combine(folder, "index.tsv"); } }
        public string JournalPath { get { return Path.Combine(folder, "journal.tsv"); } }
        public int Count { get { return entries.Count; } }
        /// <summary>
        /// Set by Load when a snapshot, or a journal with no valid snapshot, was discarded as
        /// unreadable or written under another resync id.
        /// </summary>
        public bool Dropped { get; private set; }

        public struct Entry
        {
            public long Size;
            public long Mtime;
            /// <summary>
            /// Position, in snapshot-then-journal order, of the record that last set this entry;
            /// ForEachLive and Compact use it to pick that one line over superseded ones.
            /// </summary>
            public int Ordinal;
            /// <summary>
            /// Kept only in memory: entries loaded from disk start false, while Put and MarkSeen
            /// set it.
            /// </summary>
            public bool Seen;
        }

        public ulong Key(string path)
        {
            // Lowercasing first makes paths that differ only in case share one key.
            return BitConverter.ToUInt64(keyHash.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant())), 0);
        }

        public void Load(string resyncId)
        {
            Directory.CreateDirectory(folder);
            // Removes temp files left when a WriteFresh or Compact stopped before its replace
            // step.
            foreach (string temp in Directory.GetFiles(folder, "*.tmp")) TryDelete(temp);
            resync = Json.Hash(resyncId ?? "");
            entries = new Dictionary<ulong, Entry>();
            generation = 0; records = 0; snapshotValid = false; journalValid = false; Dropped = false;
            int headerGeneration = 0;
            int count = 0;
            if (File.Exists(SnapshotPath))
            {
                if (Header(SnapshotPath, SnapshotHeader, out headerGeneration, out count))
                {
                    snapshotValid = true; generation = headerGeneration;
                }
                else
                {
                    Dropped = true; TryDelete(SnapshotPath); TryDelete(JournalPath);
                }
            }
            if (File.Exists(JournalPath))
            {
                // A stale generation means a Compact already folded this journal into the
                // snapshot; a stop after Replace but before OpenJournal leaves, say, a generation
                // 4 journal beside a generation 5 snapshot, and it is deleted here.
                journalValid = Header(JournalPath, JournalHeader, out headerGeneration, out count)
                               && headerGeneration == generation;
                if (!journalValid)
                {
                    if (!snapshotValid) Dropped = true;
                    TryDelete(JournalPath);
                }
            }
            if (snapshotValid) entries = new Dictionary<ulong, Entry>(Math.Max(0, Math.Min(count, 20000000)));
            // Replays records in file order so a later '+' replaces an entry and a '-' erases it;
            // the returned count seeds records so new lines continue the ordinal sequence.
            records = Scan(delegate(int ordinal, Record record)
            {
                ulong key = Key(record.Path);
                if (record.Op == '+') entries[key] = new Entry { Size = record.Size, Mtime = record.Mtime, Ordinal = ordinal };
                else entries.Remove(key);
            });
            OpenJournal();
        }

        bool Header(string path, string kind, out int headerGeneration, out int count)
        {
            headerGeneration = 0; count = 0;
            try
            {
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(input, new UTF8Encoding(false)))
                {
                    string line = reader.ReadLine();
                    if (line == null) return false;
                    string[] columns = line.Split('\t');
                    // Columns are kind, format version 1, generation, resync hash and, in
                    // snapshots, the entry count; a mismatch in any of the first four rejects the
                    // file.
                    if (columns.Length < 4 || columns[0] != kind || columns[1] != "1" || columns[3] != resync) return false;
                    if (!int.TryParse(columns[2], NumberStyles.None, CultureInfo.InvariantCulture, out headerGeneration)) return false;
                    if (columns.Length > 4) int.TryParse(columns[4], NumberStyles.None, CultureInfo.InvariantCulture, out count);
                    return true;
                }
            }
            catch (IOException) { return false; }
        }

        static bool Parse(string line, Record record)
        {
            string[] columns = line.Split('\t');
            // Every line must end with a '$' column, so a line cut short by a torn write fails
            // here and is skipped.
            if (columns.Length < 3 || columns[columns.Length - 1] != "$" || columns[1].Length == 0) return false;
            if (columns[0] == "-" && columns.Length == 3)
            {
                record.Op = '-'; record.Path = columns[1]; record.Line = line;
                return true;
            }
            long size, mtime;
            // A '+' line needs exactly seven columns, and size and mtime must be plain digits with
            // no sign.
            if (columns[0] != "+" || columns.Length != 7
                || !long.TryParse(columns[2], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                || !long.TryParse(columns[3], NumberStyles.None, CultureInfo.InvariantCulture, out mtime)
                || (columns[4].Length != 0 && !BackupChunker.IsHash(columns[4]))) return false;
            record.Op = '+'; record.Path = columns[1]; record.Size = size; record.Mtime = mtime; record.Line = line;
            return true;
        }

        int Scan(Action<int, Record> visit)
        {
            int ordinal = 0;
            Record record = new Record();
            // Ordinals run on from the snapshot into the journal; a snapshot with 3 valid lines
            // gives the journal lines ordinals 3, 4 and so on.
            if (snapshotValid && File.Exists(SnapshotPath)) ordinal = ScanFile(SnapshotPath, ordinal, record, visit);
            if (journalValid && File.Exists(JournalPath)) ordinal = ScanFile(JournalPath, ordinal, record, visit);
            return ordinal;
        }

        static int ScanFile(string path, int ordinal, Record record, Action<int, Record> visit)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
            using (StreamReader reader = new StreamReader(input, new UTF8Encoding(false), false, 65536))
            {
                reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines that fail Parse are skipped and take no ordinal.
                    if (Parse(line, record)) visit(ordinal++, record);
                }
            }
            return ordinal;
        }

        void OpenJournal()
        {
            // Starts a new journal stamped with the current generation when none is trusted.
            if (!journalValid || !File.Exists(JournalPath))
                WriteFresh(JournalPath, JournalHeader + "\t1\t" + generation + "\t" + resync);
            FileStream output = new FileStream(JournalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            // If a stop left the last line without its newline, one is added so the next record
            // starts on its own line and the partial line fails Parse.
            if (output.Length > 0)
            {
                output.Seek(-1, SeekOrigin.End);
                int last = output.ReadByte();
                if (last != 10) output.WriteByte(10);
            }
            output.Seek(0, SeekOrigin.End);
            journal = new StreamWriter(output, new UTF8Encoding(false), 65536);
            journal.NewLine = "\n";
            journalValid = true;
        }

        static void WriteFresh(string path, string header)
        {
            // Writes to a uniquely named temp file and forces it to disk before swapping it in, so
            // the target never holds a half-written header.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false)) { NewLine = "\n" })
            {
                writer.WriteLine(header);
                writer.Flush();
                output.Flush(true);
            }
            Replace(temp, path);
        }

        static void Replace(string temp, string path)
        {
            // File.Replace needs an existing target, so a first write falls back to Move.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        static void TryDelete(string path)
        {
            try
            {
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public bool TryGet(ulong key, out Entry entry) { return entries.TryGetValue(key, out entry); }

        public void MarkSeen(ulong key, Entry entry)
        {
            // Entry is a struct, so the changed copy must be stored back into the map.
            if (!entry.Seen)
            {
                entry.Seen = true;
                entries[key] = entry;
            }
        }

        public void Put(string path, long size, long mtime, string sha256, IList<string> chunks)
        {
            // The line is buffered and reaches disk only through Flush, ForEachLive, Compact or
            // Dispose.
            journal.WriteLine("+\t" + path + "\t" + size.ToString(CultureInfo.InvariantCulture) + "\t"
                              + mtime.ToString(CultureInfo.InvariantCulture) + "\t" + (sha256 ?? "") + "\t"
                              + (chunks == null ? "" : string.Join(",", chunks)) + "\t$");
            // The post-increment gives this entry the ordinal a rescan will assign its line.
            entries[Key(path)] = new Entry { Size = size, Mtime = mtime, Ordinal = records++, Seen = true };
        }

        public void Remove(string path)
        {
            journal.WriteLine("-\t" + path + "\t$");
            // A '-' line also takes an ordinal on rescan, so the counter advances to keep later
            // Put ordinals aligned.
            ++records;
            entries.Remove(Key(path));
        }

        public void Flush()
        {
            if (journal != null)
            {
                journal.Flush();
                ((FileStream)journal.BaseStream).Flush(true);
            }
        }

        public void ForEachLive(Action<string, Entry> visit)
        {
            Flush();
            Scan(delegate(int ordinal, Record record)
            {
                Entry entry;
                if (record.Op == '+' && entries.TryGetValue(Key(record.Path), out entry) && entry.Ordinal == ordinal)
                    visit(record.Path, entry);
            });
        }

        public void Compact()
        {
            Flush();
            string temp = SnapshotPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            int written = 0;
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false), 65536) { NewLine = "\n" })
            {
                // The next generation here makes the current journal stale once this file replaces
                // the snapshot.
                writer.WriteLine(SnapshotHeader + "\t1\t" + (generation + 1) + "\t" + resync + "\t" + entries.Count);
                Scan(delegate(int ordinal, Record record)
                {
                    if (record.Op != '+') return;
                    ulong key = Key(record.Path);
                    Entry entry;
                    if (!entries.TryGetValue(key, out entry) || entry.Ordinal != ordinal) return;
                    writer.WriteLine(record.Line);
                    // Ordinals are renumbered to positions in the new snapshot, since the old
                    // journal is dropped and new lines continue after written.
                    entry.Ordinal = written++;
                    entries[key] = entry;
                });
                writer.Flush();
                output.Flush(true);
            }
            // The journal is closed before Replace and reopened by OpenJournal after journalValid
            // is cleared, so its fresh header carries the new generation.
            journal.Dispose(); journal = null;
            Replace(temp, SnapshotPath);
            ++generation;
            records = written;
            snapshotValid = true;
            journalValid = false;
            OpenJournal();
        }

        public void Discard()
        {
            // Leaves no open journal, so Load must run again before Put or Remove.
            if (journal != null) { journal.Dispose(); journal = null; }
            TryDelete(SnapshotPath);
            TryDelete(JournalPath);
            entries = new Dictionary<ulong, Entry>();
            records = 0; generation = 0; snapshotValid = false; journalValid = false;
        }

        public void Dispose()
        {
            if (journal != null)
            {
                // Flush errors are swallowed so the journal and hash object are still released.
                try { Flush(); }
                catch (IOException) { }
                journal.Dispose(); journal = null;
            }
            keyHash.Dispose();
        }
    }
}
