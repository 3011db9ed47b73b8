/*
 * Wraps a storage so that each secret read, write and removal runs through a StorageLane chosen
 * for the inner storage, with a time bound and a clock supplied on every call. Wrap is the entry
 * point: it returns an already wrapped storage as it is, and it picks the atomic subclass when the
 * inner storage supports that. The internal sequence, keep and set-aside methods let other code
 * run multi-step work on the same lane's view of the inner storage.
 */
namespace BravelyAccount;

internal class BoundedStorage : IBravelyStorage
{
    private readonly IBravelyStorage inner;
    /// <summary>
    /// The bound is read again on every call, so a changed bound takes effect from the next call
    /// onward.
    /// </summary>
    private readonly Func<TimeSpan> bound;
    private readonly Func<TimeProvider> clock;
    private readonly StorageLane lane;

    protected BoundedStorage(IBravelyStorage inner, Func<TimeSpan> bound, Func<TimeProvider>? clock)
    {
        this.inner = inner;
        this.bound = bound;
        this.clock = clock ?? SystemClock;
        lane = StorageLane.For(inner);
    }

    internal bool IsAtomic => inner is IAtomicBravelyStorage;

    internal StorageLane Lane => lane;

    internal Task<T> RunSequenceAsync<T>(
        Func<IBravelyStorage, Func<bool>, Task<T>> work,
        CancellationToken ct) =>
        lane.RunAsync(wanted => work(lane.View(inner), wanted), bound(), ct, clock());

    internal Task<T> Keep<T>(Func<IBravelyStorage, Task<T>> work) =>
        lane.Keep(() => work(lane.View(inner)), bound(), clock());

    internal Task<T> WaitKeptAsync<T>(Task<T> kept, CancellationToken ct) =>
        lane.WaitKeptAsync(kept, bound(), ct, clock());

    internal static IBravelyStorage Wrap(
        IBravelyStorage inner,
        Func<TimeSpan> bound,
        Func<TimeProvider>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(bound);
        // Rewrapping is skipped, so a storage passed through Wrap twice still has a single lane
        // and bound.
        return inner is BoundedStorage
            ? inner
            : inner is IAtomicBravelyStorage atomic
              ? new BoundedAtomicStorage(atomic, bound, clock)
              : new BoundedStorage(inner, bound, clock);
    }

    protected Task<T> RunAsync<T>(Func<IBravelyStorage, Task<T>> call, CancellationToken ct) =>
        lane.RunAsync<T>(_ => call(lane.View(inner)), bound(), ct, clock());

    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) =>
        RunAsync(store => store.GetSecretAsync(key, ct), ct);

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) =>
        RunAsync(
            async store =>
            {
                await store.SetSecretAsync(key, value, ct).ConfigureAwait(false);
                return true;
            },
            ct);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default) =>
        RunAsync(
            async store =>
            {
                await store.RemoveSecretAsync(key, ct).ConfigureAwait(false);
                return true;
            },
            ct);

    // The lane's own clock, resolved once for the class rather than per call: a storage
    // built without a clock still runs on the system clock, never a null the lane would
    // have to guard.
    private static readonly Func<TimeProvider> SystemClock = static () => TimeProvider.System;

    internal Task<SetAsideOutcome> SetAsideOrSupersedeAsync(IReadOnlyList<string> keys, CancellationToken ct) =>
        RunAsync(store => ((SuccessorView)store).SetAsideOrSupersedeAsync(keys, ct), ct);
}
