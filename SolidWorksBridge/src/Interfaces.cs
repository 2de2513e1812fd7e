/*
 * Declares four disposable contracts for talking to outside services. The connector, activity and
 * backup transports each share the same generic Request call, which takes a method, a path, a body
 * and a cancellation token and returns a string-keyed dictionary. Each transport adds one payload
 * call of its own, and the lease adds a synchronous Refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTo {
    public interface IConnectorTransport : IDisposable {
        Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel);
        Task<Dictionary<string, object>> Upload(string file, string kind, string jobId, string lease, CancellationToken cancel);
        /// <summary>
        /// Download returns a plain Task with no result, so the caller sees the outcome only
        /// through the task completing or faulting.
        /// </summary>
        Task Download(string artifactId, string destination, string sha256, long expectedSize, CancellationToken cancel);
    }

    public interface IActivityTransport : IDisposable {
        Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel);
        Task<Dictionary<string, object>> PostImage(string path, byte[] data, int count, CancellationToken cancel);
    }

    public interface IBackupTransport : IDisposable {
        Task<Dictionary<string, object>> Request(string method, string path, object body, CancellationToken cancel);
        /// <summary>
        /// PutChunk takes a byte array together with a separate count, unlike Upload, which takes a
        /// file path.
        /// </summary>
        Task<Dictionary<string, object>> PutChunk(string sha256, byte[] data, int count, CancellationToken cancel);
    }

    public interface IExternalCadLease : IDisposable {
        object Refresh(CancellationToken cancel);
    }
}
