using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount;

/// <summary>
/// One admission lane per store. The stall flag belongs to the lane, so a stall announced by one gate excludes and
/// stops new work at every gate over the same store. Construction is lazy and race-safe.
/// </summary>
/// <remarks>
/// Identity keys the lane, not the holder.
/// </remarks>
internal sealed class StorageLane
{
    private static readonly ConditionalWeakTable<IBravelyStorage, StorageLane> ByStore = new();
    private static readonly ConcurrentDictionary<string, StorageLane> ByIdentity = new(StringComparer.Ordinal);

    private readonly object gate = new();
    private readonly Queue<Call> queue = new();
    private readonly List<WeakReference<IStallObserver>> observers = new();
    private TaskCompletionSource stalled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Call? running;
    private Call? stall;
    private bool draining;
    private volatile SuccessorManifest? successors;
    private int keptOutstanding;
    private TaskCompletionSource? keptIdle;

    #region Identity

    /// <summary>The lane, keyed by what the store writes to, because an unkeyed holder is unsound.</summary>
    internal static StorageLane For(IBravelyStorage store)
    {
        string? identity = IdentityOf(store);

        // A declared identity may itself name a process component that does not die with this run, so the lane it
        // keys is interned for the process: a shared cache must hand back one lane per credential, and an entry
        // that lived only as long as one wrapper would not.
        if (identity is not null)
        {
            // Interned for the process: two wrappers over the same directory or declared identity
            // share one queue and one stall flag.
            return ByIdentity.GetOrAdd(identity, static _ => new StorageLane());
        }

        // Stores with no nameable identity get a lane tied to the instance, released when the
        // store is collected.
        return ByStore.GetValue(store, static _ => new StorageLane());
    }

    /// <summary>
    /// The durable identity this store's data lives behind, or <see langword="null"/> when none can be named.
    /// </summary>
    internal static string? IdentityOf(IBravelyStorage store) => store switch
    {
        FileStorage file => "directory:" + file.StorageRoot,
        DpapiStorage dpapi => "directory:" + dpapi.StorageRoot,
        IBravelyStoreIdentity identity when !string.IsNullOrWhiteSpace(identity.StoreIdentity) => "declared:" + identity.StoreIdentity,
        _ => null,
    };

    /// <summary>
    /// The successor manifest of this store's access lane, attached after construction. Holding it on the lane
    /// shares one manifest per identity.
    /// </summary>
    internal SuccessorManifest? Successors
    {
        get => successors;
        set => successors = value;
    }

    /// <summary>
    /// Wraps a store in its lane, with a view whose capability surface matches the inner store.
    /// </summary>
    internal IBravelyStorage View(IBravelyStorage inner)
        => inner is IAtomicBravelyStorage atomic ? new SuccessorAtomicView(atomic, this) : new SuccessorView(inner, this);

    #endregion

    #region Access lane

    /// <summary>
    /// Runs one storage call on this store's serialized lane. The call starts on a thread of its own, because a
    /// synchronous store call has no way to be cancelled or given a deadline: what can be bounded is the caller's
    /// wait for it. Past the gate's bound that wait gives up with an explicit mapped failure - it never hangs.
    /// Once the lane is announced stalled, no backlogged call is started and new calls are refused.
    /// </summary>
    internal async Task<T> RunAsync<T>(
        Func<Func<bool>, Task<T>> work,
        TimeSpan bound,
        CancellationToken ct,
        TimeProvider? clock = null)
    {
        ct.ThrowIfCancellationRequested();
        clock ??= TimeProvider.System;

        // Limit narrows this call's bound by what the surrounding gate wait already spent; with no
        // open budget the wait is unbounded here and only the lane's stall timer ends it.
        TimeSpan? limit = GateBudget.IsOpen ? GateBudget.Limit(bound) : null;
        // A null limit compares false, so only an open budget that is exhausted refuses at once.
        if (limit <= TimeSpan.Zero)
        {
            throw new BravelyStorageUnavailableException("This gate already spent its bound waiting.", null);
        }

        using var budget = GateBudget.BeginWait();
        var call = new Call<T>(work) { Bound = bound, Clock = clock };

        Task stalledTask;
        lock (gate)
        {
            // Once stalled, new work is refused instead of queued behind a call that may never
            // return.
            if (stall is not null)
            {
                throw new BravelyStorageUnavailableException(
                    "The secret store is still busy with a call that did not answer within its bound.",
                    null);
            }

            queue.Enqueue(call);
            stalledTask = stalled.Task;

            // Only one drain loop runs per lane; it is started fire-and-forget and ends itself
            // when the queue empties.
            if (!draining)
            {
                draining = true;
                _ = DrainAsync();
            }
        }

        // The wait ends on the call's own outcome or on a stall announcement, whichever comes
        // first.
        var until = Task.WhenAny(call.Completion.Task, stalledTask);
        try
        {
            await (limit is { } wait ? until.WaitAsync(wait, clock, ct) : until.WaitAsync(ct)).ConfigureAwait(false);
        }
        catch (Exception ex) when (!call.Completion.Task.IsCompleted && ex is TimeoutException or OperationCanceledException)
        {
            // The call may still be running; if it never returns, the lane stays busy and every later
            // call reports the same unavailability instead of starting unrelated work on a locked
            // holder.
            call.Abandoned = true;
            ObserveOutcome(call.Completion.Task);
            if (ex is TimeoutException)
            {
                throw new BravelyStorageUnavailableException(
                    "The secret store did not answer within this gate's bound.",
                    ex);
            }

            throw;
        }

        // Reaching here without completion means the stall task won the race.
        if (call.Completion.Task.IsCompleted)
        {
            return await call.Completion.Task.ConfigureAwait(false);
        }

        ObserveOutcome(call.Completion.Task);
        throw new BravelyStorageUnavailableException("The secret store did not answer within its bound.", null);
    }

    /// <summary>
    /// Starts one call on this store's serial lane, resolved only by the call's own completion.
    /// </summary>
    internal Task<T> Keep<T>(Func<Task<T>> work, TimeSpan? bound = null, TimeProvider? clock = null)
    {
        // Kept calls ignore the abandonment probe and are never abandoned, so they always run to
        // completion once queued.
        var call = new Call<T>(_ => work()) { Kept = true };
        // With no bound given, the stall timer never fires for this call.
        call.Bound = bound ?? Timeout.InfiniteTimeSpan;
        call.Clock = clock ?? TimeProvider.System;

        lock (gate)
        {
            keptOutstanding++;
            queue.Enqueue(call);

            if (!draining)
            {
                draining = true;
                _ = DrainAsync();
            }
        }

        // A keep-hold call may outlive its admitting handle, so its failure is observed here.
        _ = call.Completion.Task.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return call.Completion.Task;
    }

    /// <summary>
    /// Waits, within the gate's bound, for a call started by <see cref="Keep{T}"/>. A call already finished answers
    /// at once; otherwise the wait ends with a mapped failure when the bound runs out or the lane stalls.
    /// </summary>
    internal async Task<T> WaitKeptAsync<T>(Task<T> kept, TimeSpan bound, CancellationToken ct, TimeProvider? clock = null)
    {
        ct.ThrowIfCancellationRequested();
        // A finished kept call answers even while the lane is stalled.
        if (kept.IsCompleted)
        {
            return await kept.ConfigureAwait(false);
        }

        TimeSpan? limit = GateBudget.IsOpen ? GateBudget.Limit(bound) : null;
        if (limit <= TimeSpan.Zero)
        {
            throw new BravelyStorageUnavailableException("This gate already spent its bound waiting.", null);
        }

        Task stalledTask;
        lock (gate)
        {
            if (stall is not null)
            {
                throw new BravelyStorageUnavailableException(
                    "The secret store is still busy with a call that did not answer within its bound.",
                    null);
            }

            // A kept call queued before a stall still runs, but a caller arriving during the stall
            // is refused rather than left waiting.
            stalledTask = stalled.Task;
        }

        using var budget = GateBudget.BeginWait();
        var until = Task.WhenAny(kept, stalledTask);
        try
        {
            await (limit is { } wait ? until.WaitAsync(wait, clock ?? TimeProvider.System, ct) : until.WaitAsync(ct)).ConfigureAwait(false);
        }
        catch (TimeoutException ex) when (!kept.IsCompleted)
        {
            throw new BravelyStorageUnavailableException(
                "The secret store did not answer within this gate's bound.",
                ex);
        }

        if (kept.IsCompleted)
        {
            return await kept.ConfigureAwait(false);
        }

        throw new BravelyStorageUnavailableException("The secret store did not answer within its bound.", null);
    }

    /// <summary>
    /// Waits until every outstanding keep-holding call has resolved, so no foreground store work on this lane overlaps
    /// one. Completes immediately when none are outstanding.
    /// </summary>
    internal Task WhenKeptIdle
    {
        get
        {
            lock (gate)
            {
                // One shared idle source serves every waiter until the count next drops to zero.
                return keptOutstanding == 0 ? Task.CompletedTask : (keptIdle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
        }
    }

    #endregion

    #region Cross-process stall observation

    /// <summary>
    /// Registers a gate to be told when this store's stall announcement lapses. Registration is weak: a gate that
    /// is collected drops out of the list.
    /// </summary>
    internal void Observe(IStallObserver observer)
    {
        lock (gate)
        {
            // Prune only here, under the same lock that reads the list.
            observers.RemoveAll(entry => !entry.TryGetTarget(out _));
            observers.Add(new WeakReference<IStallObserver>(observer));
        }
    }
    #endregion

    /// <summary>Admits queued calls one at a time, on a dedicated thread per call, until the queue drains.</summary>
    private async Task DrainAsync()
    {
        while (true)
        {
            IStallObserver[]? livingObservers = null;
            Call next;
            lock (gate)
            {
                // Abandoned calls at the head are skipped without running, so a caller that timed
                // out never has its work started later.
                while (queue.Count > 0 && queue.Peek().Abandoned)
                {
                    queue.Dequeue();
                }

                // Clearing draining under the same lock that enqueues guarantees either this loop
                // sees a new call or the enqueuer starts a new drain.
                if (queue.Count == 0)
                {
                    draining = false;
                    break;
                }

                next = queue.Dequeue();
                running = next;
            }

            // The timer fires MarkStall only if this call is still running after its bound; an
            // infinite bound never fires, so kept calls without a bound can never stall the lane.
            using (next.Clock.CreateTimer(
                static state =>
                {
                    var (lane, call) = ((StorageLane, Call))state!;
                    lane.MarkStall(call);
                },
                (this, next),
                next.Bound,
                Timeout.InfiniteTimeSpan))
            {
                // The lane waits for the call's own completion, however long, so no second call
                // ever overlaps one that is still blocked.
                await next.RunAsync().ConfigureAwait(false);
            }

            lock (gate)
            {
                running = null;
                // Only the call that was announced stalled clears the stall; the flag and a fresh
                // stalled source are reset together so later waiters watch a new, unsignalled
                // task.
                if (ReferenceEquals(stall, next))
                {
                    stall = null;
                    // The old source stays completed for waiters that captured it; replacing it
                    // keeps new callers from seeing a stale stall.
                    stalled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Observers are snapshotted under the lock and notified after it is released,
                    // so a callback that re-enters the lane cannot deadlock on the gate.
                    livingObservers = observers.Select(entry => entry.TryGetTarget(out var observer) ? observer : null)
                        .OfType<IStallObserver>().ToArray();
                }

                // Every kept call decrements exactly once here, whether it succeeded, failed or
                // stalled, so WhenKeptIdle resolves only when the count reaches zero.
                if (next.Kept && --keptOutstanding == 0)
                {
                    keptIdle?.TrySetResult();
                    keptIdle = null;
                }
            }

            if (livingObservers is not null)
            {
                foreach (var observer in livingObservers)
                {
                    // UnsafeQueueUserWorkItem does not flow the caller's execution context onto the callback.
                    ThreadPool.UnsafeQueueUserWorkItem(target => target.OnStallCleared(), observer, preferLocal: false);
                }
            }
        }
    }

    /// <summary>
    /// Announces the running call as stalled once it outlives its bound: everything still waiting on this store
    /// observes a stall instead of hanging behind it.
    /// </summary>
    private void MarkStall(Call call)
    {
        TaskCompletionSource done;
        lock (gate)
        {
            // A late timer for a call that already finished, or a second stall while one is
            // announced, is ignored.
            if (!ReferenceEquals(running, call) || stall is not null)
            {
                return;
            }

            stall = call;
            // Kept calls stay admitted; every other call still waiting is abandoned.
            if (!call.Kept)
            {
                call.Abandoned = true;
            }

            // Queued kept calls stay admitted and still run after the stall clears; only ordinary
            // calls are dropped, since their callers already get the stall answer.
            foreach (var queued in queue)
            {
                if (!queued.Kept)
                {
                    queued.Abandoned = true;
                }
            }

            done = stalled;
        }

        // Completed outside the lock; continuations run asynchronously anyway, but this keeps the
        // lock short.
        done.TrySetResult();
    }

    /// <summary>Observes a completion nobody awaits anymore, so an abandoned call's failure is not unobserved.</summary>
    private static void ObserveOutcome(Task outcome)
        => _ = outcome.ContinueWith(static t => t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>One queued storage call and its owner's interest in it.</summary>
    private abstract class Call
    {
        internal volatile bool Abandoned;
        internal bool Kept;
        internal abstract Task RunAsync();
        internal TimeSpan Bound = Timeout.InfiniteTimeSpan;
        internal TimeProvider Clock = TimeProvider.System;
    }

    /// <summary>
    /// A storage call that runs on a thread of its own, so the lane never occupies thread-pool threads for
    /// calls that may block.
    /// </summary>
    private sealed class Call<T> : Call
    {
        /// <summary>The storage work this call runs.</summary>
        private readonly Func<Func<bool>, Task<T>> work;

        /// <summary>Carries the call's own outcome to the bounded waiter, which is not the one that ran it.</summary>
        internal readonly TaskCompletionSource<T> Completion;

        public Call(Func<Func<bool>, Task<T>> work) => (this.work, Completion) = (work, new(TaskCreationOptions.RunContinuationsAsynchronously));

        internal override async Task RunAsync()
        {
            try
            {
                // Runs on a LongRunning task so a blocking store call does not hold a pool thread;
                // the delegate handed to work reports false once the call is abandoned, letting
                // cooperative work stop early.
                var outcome = await Task.Factory.StartNew(() => work(() => !Abandoned), CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap().ConfigureAwait(false);
                // TrySet rather than Set: the waiter may already have given up, and the outcome is
                // still recorded for anyone awaiting later.
                Completion.TrySetResult(outcome);
            }
            catch (Exception ex)
            {
                Completion.TrySetException(ex);
            }
        }
    }
}
