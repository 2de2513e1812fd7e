using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SybeTo {
    /// <summary>
    /// A refused request of the central service. Statuses that will not clear by themselves (auth,
    /// unsupported, rejected content, storage full, request timeout) are not transient; 429 and the
    /// other server errors are. RetrySeconds is the server's Retry-After, 0 when absent.
    /// </summary>
    public sealed class ConnectorError : Exception {
        public readonly int Status;
        public readonly int RetrySeconds;
        public ConnectorError(int status, string message, int retrySeconds = 0) : base(message) { Status = status; RetrySeconds = retrySeconds; }
        public bool Transient { get { return Status == 429 || (Status >= 500 && Status != 501 && Status != 507); } }
    }

    /// <summary>
    /// The outcome of a job is uncertain; the worker stops and a person must decide.
    /// </summary>
    public sealed class NeedsReconciliation : Exception {
        public NeedsReconciliation(string message) : base(message) { }
    }

    /// <summary>
    /// A local output file of a job; Id and Sha256 are set once the server acknowledged it.
    /// </summary>
    public sealed class ArtifactOutput {
        public string Path, Kind, Id, Sha256;
        public int? StepIndex;
    }

    public sealed class RemoteOutcome {
        public string Status, Error;
        public Dictionary<string, object> Result = new Dictionary<string, object>();
        public List<ArtifactOutput> Files = new List<ArtifactOutput>();
    }

    public sealed class RemoteRecord {
        public string Id, Kind, InputHash, State, Lease;
        public int Attempt;
        public Dictionary<string, object> Completion;
        public RemoteOutcome Outcome;
    }

    /// <summary>
    /// One durable record per job under the data folder, written before the call returns, so a
    /// crash never forgets that a job started.
    /// </summary>
    public sealed class RemoteLedger {
        readonly string folder = Path.Combine(Paths.Data, "remote-jobs");

        string PathOf(string id) { return Path.Combine(folder, Paths.SafeId(id) + ".json"); }

        /// <summary>
        /// Null for a job never seen; an unreadable record throws rather than allow a second run.
        /// </summary>
        public RemoteRecord Load(string id) {
            string path = PathOf(id);
            if (!File.Exists(path)) return null;
            RemoteRecord record = Json.Read<RemoteRecord>(File.ReadAllText(path));
            if (record == null) throw new InvalidDataException("The local record of job " + id + " is unreadable.");
            if (record.Outcome != null) {
                if (record.Outcome.Result == null) record.Outcome.Result = new Dictionary<string, object>();
                if (record.Outcome.Files == null) record.Outcome.Files = new List<ArtifactOutput>();
            }
            return record;
        }

        public void Save(RemoteRecord record) {
            Directory.CreateDirectory(folder);
            Json.Atomic(PathOf(record.Id), record);
        }

        /// <summary>
        /// A hash of the job's input with keys in order; the per-delivery fields (lease, attempt,
        /// cancel flag) are left out so a redelivery matches.
        /// </summary>
        public static string Fingerprint(Dictionary<string, object> job) {
            var input = new Dictionary<string, object>(job ?? new Dictionary<string, object>());
            input.Remove("lease_token"); input.Remove("attempt"); input.Remove("cancel_requested");
            return Json.Hash(Json.Write(Canonical(input)));
        }

        static object Canonical(object value) {
            IDictionary map = value as IDictionary;
            if (map != null) {
                var sorted = new Dictionary<string, object>();
                foreach (string key in map.Keys.Cast<object>().Select(k => Convert.ToString(k)).OrderBy(k => k, StringComparer.Ordinal))
                    sorted[key] = Canonical(map[key]);
                return sorted;
            }
            if (value is IEnumerable && !(value is string)) return ((IEnumerable)value).Cast<object>().Select(Canonical).ToArray();
            return value;
        }
    }

    public static class FilePolicy {
        /// <summary>
        /// Lowercase hex SHA-256 of the file, read with full sharing so a file in use is not locked.
        /// </summary>
        public static string Digest(string path) { return FeatureReplay.SharedDigest(path); }
    }
}
