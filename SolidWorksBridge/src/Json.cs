using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SybeTo {
    /// <summary>
    /// JSON over JavaScriptSerializer. The getters never throw: a missing map, key or value of the
    /// wrong kind gives the fallback.
    /// </summary>
    public static class Json {
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }

        /// <summary>
        /// Numbers come back as invariant digits; objects and arrays give the fallback. The default
        /// fallback is "", so a missing value is never null.
        /// </summary>
        public static string Str(Dictionary<string, object> map, string key, string fallback = "") {
            object raw;
            if (map == null || !map.TryGetValue(key, out raw) || raw == null) return fallback;
            if (raw is string) return (string)raw;
            if (raw is bool) return (bool)raw ? "true" : "false";
            if (raw is double) return ((double)raw).ToString("R", CultureInfo.InvariantCulture);
            if (raw is float) return ((float)raw).ToString("R", CultureInfo.InvariantCulture);
            if (raw is IDictionary || raw is IEnumerable || !(raw is IConvertible)) return fallback;
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Never null: a dictionary comes back as it is, another object (an anonymous result) as its
        /// JSON members, anything else as a new empty map.
        /// </summary>
        public static Dictionary<string, object> Obj(object value) {
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null) return map;
            IDictionary other = value as IDictionary;
            if (other != null) {
                map = new Dictionary<string, object>();
                foreach (DictionaryEntry entry in other) if (entry.Key is string) map[(string)entry.Key] = entry.Value;
                return map;
            }
            if (value == null || value is IEnumerable || value is IConvertible) return new Dictionary<string, object>();
            return Read<Dictionary<string, object>>(Write(value)) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Only a real JSON number counts; strings, bools, NaN and infinity give the fallback.
        /// </summary>
        public static double Number(Dictionary<string, object> map, string key, double fallback) {
            object raw;
            if (map == null || !map.TryGetValue(key, out raw) || raw == null || raw is bool || raw is string || !(raw is IConvertible)) return fallback;
            try { double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture); return double.IsNaN(d) || double.IsInfinity(d) ? fallback : d; }
            catch { return fallback; }
        }

        public static bool Bool(Dictionary<string, object> map, string key, bool fallback) {
            object raw;
            return map != null && map.TryGetValue(key, out raw) && raw is bool ? (bool)raw : fallback;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text; it goes into index headers, so it must never
        /// change.
        /// </summary>
        public static string Hash(string text) {
            using (SHA256 sha = SHA256.Create()) return BackupChunker.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
        }

        /// <summary>
        /// Fills public fields and properties; "null" gives null and malformed text throws.
        /// </summary>
        public static T Read<T>(string json) {
            // Mono's serializer refuses a bare "null", which .NET reads as null, and reads a text cut
            // short as if it were closed there, so a torn file is refused here.
            if (json != null && json.Trim() == "null") return default(T);
            if (!Closed(json)) throw new ArgumentException("The JSON text ends early.");
            return Serializer().Deserialize<T>(json);
        }

        static bool Closed(string json) {
            int depth = 0; bool text = false;
            for (int i = 0; json != null && i < json.Length; i++) {
                char c = json[i];
                if (text) { if (c == '\\') i++; else if (c == '"') text = false; }
                else if (c == '"') text = true;
                else if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
            }
            return depth == 0 && !text;
        }

        public static string Write(object value) { return Serializer().Serialize(value); }

        /// <summary>
        /// Writes a temp file beside the target, flushes it to disk, then swaps it in, so a crash
        /// leaves either the old or the new file.
        /// </summary>
        public static void Atomic(string path, object value) {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(Write(value));
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
