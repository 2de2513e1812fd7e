/*
 * Self-test for CommandLifetime that Run executes as seven scenarios in a fixed order, returning 0
 * once all pass. Each scenario takes a ticket from Begin and checks whether Execute runs its
 * callback after the ticket is invalidated, replaced by a newer Begin, cancelled through the token
 * given to Begin, or refused by a guard delegate. Check throws on the first failed assertion, so a
 * failure ends the run with an exception rather than a return code. Canceled decides whether a
 * task ended by cancellation.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

internal static class CommandLifetimeTests {
    /// <summary>
    /// Number of passed checks; it is static, so Run resets it before each run.
    /// </summary>
    private static int checks;

    public static int Run() {
        checks = 0;
        DisconnectInvalidationPreventsDelayedStart();
        SleepInvalidationPreventsDelayedStart();
        LocalStopInvalidationPreventsDelayedStart();
        InvalidationCancelsRegisteredAsyncWork();
        OldGenerationCannotEnterNewConnection();
        ConnectionCancellationPreventsStart();
        GuardRejectsStartUntilLifecycleAllowsIt();
        Console.WriteLine("Command lifetime tests passed: " + checks);
        return 0;
    }

    private static void DisconnectInvalidationPreventsDelayedStart() {
        AssertDelayedStartRejected("disconnect", false);
    }

    private static void SleepInvalidationPreventsDelayedStart() {
        AssertDelayedStartRejected("sleep", false);
    }

    private static void LocalStopInvalidationPreventsDelayedStart() {
        AssertDelayedStartRejected("local Stop", true);
    }

    /// <summary>
    /// withoutTicket passes null to Invalidate, as the local Stop case does; the other cases pass
    /// the issued ticket.
    /// </summary>
    private static void AssertDelayedStartRejected(string transition, bool withoutTicket) {
        var lifetime = new CommandLifetime();
        try {
            var ticket = lifetime.Begin(CancellationToken.None);
            var waiting = new TaskCompletionSource<bool>();
            var release = new TaskCompletionSource<bool>();
            var callbacks = 0;
            // The task signals waiting and then blocks on release, so Execute is only reached
            // after Invalidate has run on this thread.
            var pending = Task.Run(async delegate {
                waiting.TrySetResult(true);
                await release.Task.ConfigureAwait(false);
                lifetime.Execute(ticket, () => Interlocked.Increment(ref callbacks));
            });
            // If the task does not start within 2 seconds, entered is false and the check fails
            // instead of hanging.
            var entered = waiting.Task.Wait(2000);
            if (withoutTicket) {
                lifetime.Invalidate(null);
            } else {
                lifetime.Invalidate(ticket);
            }
            release.TrySetResult(true);
            var canceled = entered && Canceled(pending);
            Check(canceled && callbacks == 0, transition + " invalidation allowed a queued command callback");
        } finally {
            ((IDisposable)lifetime).Dispose();
        }
    }

    private static void InvalidationCancelsRegisteredAsyncWork() {
        using (var lifetime = new CommandLifetime()) {
            var ticket = lifetime.Begin(CancellationToken.None);
            var completion = new TaskCompletionSource<bool>();
            var registered = false;
            // Invalidate should cancel ticket.Token, which fires this registration, cancels
            // completion and so ends the task Execute returned as canceled.
            var pending = lifetime.Execute(ticket, delegate {
                ticket.Token.Register(() => completion.TrySetCanceled());
                registered = true;
                return completion.Task;
            });
            lifetime.Invalidate(ticket);
            Check(registered && ticket.Token.IsCancellationRequested && Canceled(pending),
                "invalidation did not cancel already registered asynchronous work");
        }
    }

    private static void OldGenerationCannotEnterNewConnection() {
        using (var lifetime = new CommandLifetime()) {
            var oldTicket = lifetime.Begin(CancellationToken.None);
            var newTicket = lifetime.Begin(CancellationToken.None);
            var oldCallbacks = 0;
            // Running the old ticket inside Task.Run turns an expected throw into a faulted or
            // canceled task that Canceled can inspect; the newer ticket must still run and return
            // 17.
            var oldCanceled = Canceled(Task.Run(() => lifetime.Execute(oldTicket, () => Interlocked.Increment(ref oldCallbacks))));
            var newResult = lifetime.Execute(newTicket, () => 17);
            Check(oldCanceled && oldCallbacks == 0 && oldTicket.Token.IsCancellationRequested && newTicket.Generation != oldTicket.Generation && newResult == 17,
                "an old connection generation entered the new connection");
        }
    }

    private static void ConnectionCancellationPreventsStart() {
        using (var source = new CancellationTokenSource()) {
            using (var lifetime = new CommandLifetime()) {
                var ticket = lifetime.Begin(source.Token);
                var callbacks = 0;
                // Cancelling the token given to Begin after the ticket is issued must also cancel
                // the ticket's own token.
                source.Cancel();
                var pending = Task.Run(() => lifetime.Execute(ticket, () => Interlocked.Increment(ref callbacks)));
                Check(Canceled(pending) && ticket.Token.IsCancellationRequested && callbacks == 0,
                    "the linked connection token allowed a command to start after cancellation");
            }
        }
    }

    private static void GuardRejectsStartUntilLifecycleAllowsIt() {
        var allowed = false;
        var guardCalls = 0;
        var callbacks = 0;
        // The test expects exactly two guard calls, one refused start that throws
        // InvalidOperationException and runs no callback, and one admitted start whose callback
        // runs once, so Interlocked.Increment returns 1.
        var lifetime = new CommandLifetime(delegate {
            guardCalls++;
            return allowed;
        });
        try {
            var ticket = lifetime.Begin(CancellationToken.None);
            var rejected = false;
            try {
                lifetime.Execute(ticket, () => Interlocked.Increment(ref callbacks));
            } catch (InvalidOperationException) {
                rejected = true;
            }
            allowed = true;
            var result = lifetime.Execute(ticket, () => Interlocked.Increment(ref callbacks));
            Check(rejected && guardCalls == 2 && callbacks == 1 && result == 1,
                "the lifecycle guard did not reject and later admit command start");
        } finally {
            ((IDisposable)lifetime).Dispose();
        }
    }

    private static bool Canceled(Task task) {
        try {
            // A task that completes normally gives false, and so does a timeout. Wait throws
            // AggregateException for a canceled or faulted task, and the catch accepts only a
            // single OperationCanceledException, which includes TaskCanceledException.
            return task.Wait(2000) && task.IsCanceled;
        } catch (AggregateException error) {
            var inner = error.Flatten();
            return inner.InnerExceptions.Count == 1 && inner.InnerExceptions[0] is OperationCanceledException;
        }
    }

    private static void Check(bool value, string message) {
        if (!value) throw new Exception("Command lifetime test failed: " + message);
        checks++;
    }
}
