/*
 * Bounds how long a caller waits on shared storage work, and performs multi-key storage commits.
 * GateBudget keeps one budget per async flow in an AsyncLocal. Limit and Charge shrink waits
 * against it or record them, BeginWait times waits, and WatchWaited yields a task that completes
 * once enough waiting has accrued. WithinAsync lets a caller stop waiting on a shared task without
 * leaving that task's later fault unobserved. StorageTransaction reads, sets unreadable entries
 * aside and compares before writing, routing through a BoundedStorage's sequence so that a queued
 * write can still be stopped.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BravelyAccount;

/// <summary>
/// Only time inside BeginWait/Wait pairs and explicit Charge calls counts. The waiting counter lets
/// overlapping waits be timed once, from the first start to the last end.
/// </summary>
internal sealed class GateBudget
{
    private static readonly AsyncLocal<GateBudget?> Current = new();
    private readonly object sync = new();
    private readonly List<Watch> watches = [];
    private readonly TimeProvider clock;
    private readonly bool limits;
    private readonly long boundTicks;
    private long spentTicks;
    private int waiting;
    private long waitingSince;
    // Set by the scope when it ends, so the budget is no longer seen as open and stops being charged.
    private int closed;

    private GateBudget(TimeSpan bound, TimeProvider clock, bool limits)
    {
        boundTicks = bound.Ticks;
        this.clock = clock;
        this.limits = limits;
    }

    /// <summary>
    /// An ended scope leaves the AsyncLocal value in place, so a closed budget must read as none.
    /// </summary>
    private static GateBudget? Open
    {
        get
        {
            var budget = Current.Value;
            return budget == null || Volatile.Read(ref budget.closed) != 0 ? null : budget;
        }
    }

    internal static bool IsOpen => Open is { limits: true };

    internal static Scope Enter(TimeSpan bound, TimeProvider? clock = null)
    {
        // A nested Enter under an open limiting budget gets a no-op scope, so the outer bound
        // keeps governing.
        if (Open is { limits: true })
            return default;
        var budget = new GateBudget(bound, clock ?? TimeProvider.System, limits: true);
        Current.Value = budget;
        return new Scope(budget);
    }

    // A budget that never forbids the caller, used for a flight that outlives whichever caller started it.
    internal static GateBudget ForFlight(TimeProvider clock) => new(TimeSpan.MaxValue, clock, limits: false);

    /// <summary>
    /// Replaces whatever budget the flow had, limiting or not, and disposing the scope closes the
    /// flight budget itself.
    /// </summary>
    internal static Scope EnterFlight(GateBudget flight)
    {
        Current.Value = flight;
        return new Scope(flight);
    }

    /// <summary>
    /// With a 10-second budget and 7 seconds spent, a 5-second bound becomes 3 seconds, and once 12
    /// seconds are spent it becomes zero. Without a limiting budget the bound comes back unchanged.
    /// </summary>
    internal static TimeSpan Limit(TimeSpan bound)
    {
        var open = Open;
        if (open is not { limits: true })
            return bound;
        var remaining = TimeSpan.FromTicks(Math.Max(0, open.boundTicks - open.Spent()));
        return remaining < bound ? remaining : bound;
    }

    internal static void Charge(TimeSpan waited)
    {
        var open = Open;
        if (open is not { limits: true } || waited <= TimeSpan.Zero)
            return;
        lock (open.sync)
            open.spentTicks += waited.Ticks;
    }

    /// <summary>
    /// Waits are timed on flight budgets too. The first of overlapping waits stamps the start and
    /// arms every pending watch for its missing time, and later waits only raise the count.
    /// </summary>
    internal static Wait BeginWait()
    {
        var open = Open;
        if (open is null)
            return default;
        lock (open.sync)
        {
            if (open.waiting++ == 0)
            {
                open.waitingSince = open.clock.GetTimestamp();
                foreach (var watch in open.watches)
                    watch.Arm(open.clock, TimeSpan.FromTicks(watch.TargetTicks - open.spentTicks));
            }
        }
        return new Wait(open);
    }

    internal TimeSpan Waited => TimeSpan.FromTicks(Spent());

    // A timer that fires once the caller has spent this much more time waiting. Only time spent waiting counts.
    internal Watch WatchWaited(TimeSpan more)
    {
        var watch = new Watch(this);
        lock (sync)
        {
            var spent = Spent();
            // The target is absolute: with 2 seconds spent, asking for 3 more sets it at 5
            // seconds. A negative request counts as zero and completes at once.
            watch.TargetTicks = spent + Math.Max(0, more.Ticks);
            // The caller already waited this out before it asked.
            if (spent >= watch.TargetTicks)
            {
                watch.Complete();
                return watch;
            }
            watches.Add(watch);
            // A caller that isn't waiting yet gets its timer armed when its wait begins.
            if (waiting > 0)
                watch.Arm(clock, TimeSpan.FromTicks(watch.TargetTicks - spent));
        }
        return watch;
    }

    private long Spent()
    {
        lock (sync)
            return spentTicks + (waiting > 0 ? clock.GetElapsedTime(waitingSince).Ticks : 0);
    }

    /// <summary>
    /// Only the last overlapping wait folds its elapsed time in and completes the watches that
    /// reached their target. It walks backwards so that removals keep the indices valid.
    /// </summary>
    private void EndWait()
    {
        lock (sync)
        {
            if (--waiting != 0)
                return;
            spentTicks += clock.GetElapsedTime(waitingSince).Ticks;
            for (var index = watches.Count - 1; index >= 0; index--)
            {
                if (spentTicks < watches[index].TargetTicks)
                    continue;
                watches[index].Complete();
                watches.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Timer callback. A watch already completed or disposed is no longer listed and is ignored.
    /// One still short of its target is re-armed only while a wait is open, and otherwise the next
    /// BeginWait arms it.
    /// </summary>
    private void CheckWatch(Watch watch)
    {
        lock (sync)
        {
            if (!watches.Contains(watch))
                return;
            var spent = Spent();
            if (spent >= watch.TargetTicks)
            {
                watch.Complete();
                watches.Remove(watch);
            }
            else if (waiting > 0)
                watch.Arm(clock, TimeSpan.FromTicks(watch.TargetTicks - spent));
        }
    }

    private void RemoveWatch(Watch watch)
    {
        lock (sync)
        {
            watches.Remove(watch);
            watch.Disarm();
        }
    }

    /// <summary>
    /// Arm replaces any earlier timer, so each watch has at most one pending one-shot timer.
    /// </summary>
    internal sealed class Watch(GateBudget budget) : IDisposable
    {
        /// <summary>
        /// Continuations run asynchronously because Complete is called under the budget lock.
        /// </summary>
        private readonly TaskCompletionSource reached = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private ITimer? timer;

        internal long TargetTicks;

        // Completes once the waiter has waited for the whole promised time.
        internal Task Reached => reached.Task;

        internal void Arm(TimeProvider clock, TimeSpan due)
        {
            timer?.Dispose();
            timer = clock.CreateTimer(self => budget.CheckWatch((Watch)self!), this,
                due > TimeSpan.Zero ? due : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        internal void Disarm()
        {
            timer?.Dispose();
            timer = null;
        }

        internal void Complete()
        {
            Disarm();
            reached.TrySetResult();
        }

        public void Dispose() => budget.RemoveWatch(this);
    }

    /// <summary>
    /// Default instances hold no budget and dispose as no-ops, as BeginWait and a nested Enter
    /// return them.
    /// </summary>
    internal readonly struct Wait(GateBudget? budget) : IDisposable
    {
        public void Dispose() => budget?.EndWait();
    }

    /// <summary>
    /// Only marks the budget closed and does not restore an earlier AsyncLocal value.
    /// </summary>
    internal readonly struct Scope(GateBudget? budget) : IDisposable
    {
        public void Dispose()
        {
            if (budget is not null)
                Volatile.Write(ref budget.closed, 1);
        }
    }
}

internal static class BoundedTasks
{
    // A caller that gives up leaves the shared task running; its later fault is observed here so it
    // does not surface as an unobserved task exception.
    internal static async Task<T> WithinAsync<T>(this Task<T> task, TimeSpan bound,
        CancellationToken ct, TimeProvider? clock = null)
    {
        try
        {
            // The shared task itself is not cancelled, only this wait on it.
            return await task.WaitAsync(bound, clock ?? TimeProvider.System, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!task.IsCompleted
            && ex is TimeoutException or OperationCanceledException)
        {
            // On timeout or cancellation while the task still runs, this attaches a continuation
            // that reads its Exception only if it faults, then rethrows. If the task had already
            // finished, the filter fails and its own outcome propagates.
            _ = task.ContinueWith(static shared => shared.Exception,
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }
}

internal sealed class BoundedAtomicStorage(IAtomicBravelyStorage inner, Func<TimeSpan> bound, Func<TimeProvider> clock)
    : BoundedStorage(inner, bound, clock), IAtomicBravelyStorage
{
    /// <summary>
    /// Routed through the base RunAsync like the other calls, which casts the store it is handed
    /// back to the atomic interface.
    /// </summary>
    public Task<bool> TryUpdateSecretsAsync(IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates, CancellationToken ct = default) =>
        RunAsync(store => ((IAtomicBravelyStorage)store).TryUpdateSecretsAsync(expected, updates, ct), ct);
}

/// Multi-file commits use an atomic store when the provider has one, otherwise compare and apply one path at a time.
internal static class StorageTransaction
{
    /// <summary>
    /// Null when the store cannot set anything aside.
    /// </summary>
    internal static async Task<IReadOnlyList<string>?> TrySetAsideUnreadableAsync(
        this IBravelyStorage storage, IReadOnlyList<string> keys, CancellationToken ct) =>
        (await storage.SetAsideOrSupersedeAsync(keys, ct).ConfigureAwait(false))?.Resolved;

    internal static async Task<SetAsideOutcome?> SetAsideOrSupersedeAsync(
        this IBravelyStorage storage, IReadOnlyList<string> keys, CancellationToken ct)
    {
        // A bounded store decides for itself, and a set-aside store's result is wrapped with the
        // other two lists empty.
        if (storage is BoundedStorage bounded)
            return await bounded.SetAsideOrSupersedeAsync(keys, ct).ConfigureAwait(false);
        if (storage is IBravelySetAsideStorage set)
            return new SetAsideOutcome(await set.SetAsideUnreadableAsync(keys, ct).ConfigureAwait(false), [], []);
        return null;
    }

    internal static async Task<byte[]?> GetForWriteAsync(
        this IBravelyStorage storage, string key, Action<SetAsideOutcome>? resolved = null, CancellationToken ct = default)
    {
        // An unreadable entry is set aside and read once more. The callback sees the outcome only
        // if the store could set aside, and a second failure propagates. Cancellation skips this
        // recovery.
        try
        {
            return await storage.GetSecretAsync(key, ct).ConfigureAwait(false);
        }
        catch (BravelyStorageUnreadableException) when (!ct.IsCancellationRequested)
        {
            var outcome = await storage.SetAsideOrSupersedeAsync([key], ct).ConfigureAwait(false);
            if (outcome is not null)
                resolved?.Invoke(outcome);
            return await storage.GetSecretAsync(key, ct).ConfigureAwait(false);
        }
    }

    private static async Task<bool> CompareThenApplyAsync(IBravelyStorage storage,
        IReadOnlyDictionary<string, byte[]> expected, IReadOnlyList<KeyValuePair<string, byte[]?>> updates,
        Func<bool> wanted, CancellationToken ct)
    {
        // Every expected value is compared before any write, so a mismatch returns false with
        // nothing changed. Updates then apply in list order, with null meaning remove.
        foreach (var (key, value) in expected)
            if (!SecretFileIo.Equal(await storage.GetSecretAsync(key, ct).ConfigureAwait(false), value))
                return false;
        foreach (var (key, value) in updates)
        {
            // Checked before each write, so a caller that stopped waiting writes nothing further.
            if (!wanted())
                throw new BravelyStorageUnavailableException("The caller stopped waiting before this write.", null);
            if (value is null) await storage.RemoveSecretAsync(key, ct).ConfigureAwait(false);
            else await storage.SetSecretAsync(key, value, ct).ConfigureAwait(false);
        }
        return true;
    }

    internal static async Task<bool> TryCompareAndUpdateAsync(
        this IBravelyStorage storage,
        IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyList<KeyValuePair<string, byte[]?>> updates,
        CancellationToken ct = default,
        Func<bool>? proceed = null,
        Action? committed = null)
    {
        // Fails before any I/O if an update has no expected entry.
        foreach (var (key, _) in updates)
            if (!expected.ContainsKey(key))
                throw new ArgumentException("Every update requires an expected value.", nameof(updates));
        // A later update for the same key wins: (a, x) then (a, y) gives a = y, the same end state
        // the one-at-a-time path reaches.
        var merged = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
        foreach (var (key, value) in updates) merged[key] = value;

        // A bounded store runs the body in its sequence, so a queued write can still be stopped before it runs.
        // An atomic store without a proceed or commit callback gets one check.
        if (storage is BoundedStorage bounded)
        {
            // A plain store offers no atomic commit, so the whole body runs in the sequence.
            if (proceed is not null || committed is not null || !bounded.IsAtomic)
                return await bounded.RunSequenceAsync(async (inner, wanted) =>
                {
                    // Checked once more inside, where the sequence is held.
                    if (proceed?.Invoke() is false)
                        return false;
                    // The wanted callback from the sequence lets CompareThenApplyAsync stop
                    // between writes, and committed fires only after a successful apply.
                    var applied = inner is IAtomicBravelyStorage atomic
                        ? await atomic.TryUpdateSecretsAsync(expected, merged, ct).ConfigureAwait(false)
                        : await CompareThenApplyAsync(inner, expected, updates, wanted, ct).ConfigureAwait(false);
                    if (applied)
                        committed?.Invoke();
                    return applied;
                }, ct).ConfigureAwait(false);
        }
        // Outside a sequence, proceed is checked once and the one-at-a-time path never stops
        // between writes.
        if (proceed?.Invoke() is false)
            return false;
        var applied = storage is IAtomicBravelyStorage atomicStore
            ? await atomicStore.TryUpdateSecretsAsync(expected, merged, ct).ConfigureAwait(false)
            : await CompareThenApplyAsync(storage, expected, updates, () => true, ct).ConfigureAwait(false);
        if (applied)
            committed?.Invoke();
        return applied;
    }

    // The active file is written inside one pass of the store's queue.
    internal static Task<bool> KeepReplacing(this BoundedStorage storage, string key, byte[] fresh,
        Func<bool> proceed) =>
        storage.Keep(async inner =>
        {
            // Re-checked where this runs, not just at submission: a KeepReplacing call can wait
            // behind other work for a slot.
            if (!proceed())
                return false;
            // No token is used here. If no unreadable key could be resolved, nothing is written.
            byte[] current;
            try
            {
                current = await inner.GetSecretAsync(key).ConfigureAwait(false);
            }
            catch (BravelyStorageUnreadableException)
            {
                var outcome = await ((SuccessorView)inner).SetAsideOrSupersedeAsync([key], CancellationToken.None).ConfigureAwait(false);
                if (outcome.Resolved.Count == 0)
                    return false;
                current = await inner.GetSecretAsync(key).ConfigureAwait(false);
            }
            // Swaps only if the value is still the one just read, so a concurrent change returns
            // false.
            if (inner is IAtomicBravelyStorage atomic)
            {
                var replaced = await atomic.TryUpdateSecretsAsync(
                    new Dictionary<string, byte[]> { [key] = current },
                    new Dictionary<string, byte[]?> { [key] = fresh }).ConfigureAwait(false);
                if (!replaced)
                    return false;
            }
            else
            {
                await inner.SetSecretAsync(key, fresh).ConfigureAwait(false);
            }
            // Success means the stored bytes read back equal to fresh.
            return SecretFileIo.Equal(await inner.GetSecretAsync(key).ConfigureAwait(false), fresh);
        });
}
