using System;
using System.Threading;

/// <summary>
/// Ties remote commands to one connection generation. Begin starts a generation and cancels the
/// previous one; Invalidate cancels a generation (disconnect, sleep, or a local Stop with null).
/// Execute runs a command only for a live ticket of the current generation while the guard allows
/// it.
/// </summary>
internal sealed class CommandLifetime : IDisposable {
    internal sealed class Ticket {
        internal readonly CancellationTokenSource Source;
        internal Ticket(long generation, CancellationTokenSource source) { Generation = generation; Source = source; }
        internal long Generation { get; private set; }
        internal CancellationToken Token { get { return Source.Token; } }
    }

    readonly Func<bool> guard;
    readonly object gate = new object();
    Ticket current;
    long generation;

    public CommandLifetime() : this(null) { }
    public CommandLifetime(Func<bool> guard) { this.guard = guard; }

    internal Ticket Begin(CancellationToken connection) {
        Ticket previous, ticket;
        lock (gate) {
            previous = current;
            ticket = current = new Ticket(++generation, CancellationTokenSource.CreateLinkedTokenSource(connection));
        }
        if (previous != null) previous.Source.Cancel();
        return ticket;
    }

    /// <summary>
    /// Refusals are thrown before the action runs. A returned task is not awaited; work it
    /// registers on the ticket's token is cancelled with the ticket.
    /// </summary>
    internal T Execute<T>(Ticket ticket, Func<T> action) {
        lock (gate) {
            if (ticket == null || ticket != current || ticket.Token.IsCancellationRequested)
                throw new OperationCanceledException("The connection that issued this command has ended");
        }
        if (guard != null && !guard()) throw new InvalidOperationException("Commands are not accepted right now");
        return action();
    }

    internal void Invalidate(Ticket ticket) {
        if (ticket == null) lock (gate) ticket = current;
        if (ticket != null) ticket.Source.Cancel();
    }

    void IDisposable.Dispose() { Invalidate(null); }
}
