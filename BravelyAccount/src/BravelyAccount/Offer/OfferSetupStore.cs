using System.IO;
using System.Text.Json;
using BravelyAccount.Onboarding;

namespace BravelyAccount.Offer;

/// <summary>
/// The offer-setup store: account-scoped, cached, fail-fast (rewrite-spec.md §25).
/// Single flight, throttle, the <see cref="IsPinned">per-session pin</see> that
/// stops a surface visit from blanking when the cache refreshes mid-session, and
/// the disable / account-ended handling (§26.8).
/// </summary>
public sealed class OfferSetupStore
{
    /// <summary>GET the setup for <c>app</c>/<c>platform</c> with library version
    /// <c>lib</c> (best-effort ?v= / X-Bravely-Lib, §25.8), returning the raw JSON
    /// body for a 2xx, a <see cref="FetchResult.Status"/> for any other response,
    /// or a <see cref="FetchResult.Failure"/> for a transport error. Must not
    /// throw for network or HTTP failures; a caller still guards an unexpected
    /// throw (the task then faults and the store treats it as a failure).</summary>
    internal delegate Task<FetchResult> Fetcher(
        string app,
        string platform,
        string lib,
        CancellationToken ct);

    /// <summary>One fetch round trip's outcome (§25.5).</summary>
    internal abstract record FetchResult
    {
        public sealed record Body(string Json) : FetchResult;

        /// <summary>A response arrived but its status was not 2xx.</summary>
        public sealed record Status(int Code) : FetchResult;

        public sealed record Failure : FetchResult;
    }

    /// <summary>The persisted copy of one fetched document (§25.6): the raw body
    /// exactly as the server sent it and the fetch clock (wall time — it rides
    /// across processes, so a monotonic clock would be meaningless).</summary>
    internal sealed record CacheRecord(string? Raw, DateTimeOffset FetchedAt);

    /// <summary>What woke a refresh (spec §25.7); every trigger is subject to the
    /// throttle.</summary>
    public enum Trigger
    {
        Launch,
        SignIn,
        AccessChange,
        Surface,
    }

    private readonly string appSlug;
    private readonly string libVersion;
    private readonly string? platform;
    private readonly IBravelyStorage storage;
    private readonly Func<BravelyJourney?> journeyProvider;
    private BravelyJourney? journey => journeyProvider();
    private readonly Func<string?> accountId;
    private readonly Func<bool> isEntitled;
    private readonly Func<int?> trialHours;
    private readonly TimeProvider clock;
    private readonly Func<TimeSpan, Task> waiter;
    private readonly Fetcher fetcher;

    /// <summary>Minimum spacing between fetches for one account (§25.7). Per
    /// process: an app killed and relaunched fetches again at launch.</summary>
    public static readonly TimeSpan MinimumFetchInterval = TimeSpan.FromMinutes(10);

    /// <summary>How long foreground first display waits for a refresh when a screen
    /// surface would otherwise show nothing (§25.7 step 4).</summary>
    public static readonly TimeSpan FirstFetchWait = TimeSpan.FromSeconds(1.5);

    private readonly object gate = new();
    private bool enabled;
    private bool followed;
    private string? currentAccount;
    private OfferSetup? latest;
    private DateTimeOffset? latestFetchedAt;
    /// <summary>
    /// 21600 seconds (6 hours) is the TTL used whenever no valid document supplies its own.
    /// </summary>
    private int latestTtlSeconds = 21600;
    private readonly Dictionary<string, DateTimeOffset> lastAttempt = new(StringComparer.Ordinal);

    // The pin (§25.7).
    private bool hasPin;
    private OfferSetup? pinned;

    // The single-flight slot (§25.7).
    private Task<OfferSetup?>? inFlight;
    private string? inFlightAccount;

    private int fetchCount;

    internal OfferSetupStore(
        string appSlug,
        string libVersion,
        string? platform,
        IBravelyStorage storage,
        Func<BravelyJourney?> journey,
        Func<string?> accountId,
        Func<bool> isEntitled,
        Fetcher fetcher,
        Func<int?>? trialHours = null,
        TimeProvider? clock = null,
        Func<TimeSpan, Task>? waiter = null)
    {
        this.appSlug = appSlug;
        this.libVersion = libVersion;
        this.platform = platform;
        this.storage = storage;
        journeyProvider = journey;
        this.accountId = accountId;
        this.isEntitled = isEntitled;
        this.fetcher = fetcher;
        this.trialHours = trialHours ?? (() => null);
        this.clock = clock ?? TimeProvider.System;
        this.waiter = waiter ?? (wait => Task.Delay(wait));
    }

    /// <summary>The OS label a fetch names for this platform setting (§25.8), or
    /// null to send none. Android never fetches (§25.9); platform "all" is not an OS
    /// and must never appear (§25.10 / §26.7).</summary>
    public static string? FetchPlatform(string? configPlatform)
        => configPlatform is "windows" or "linux" ? configPlatform : null;

    /// <summary>Whether this SDK's builtin screens opted in (sticky; <c>Builtin(...)</c>
    /// sets it, and <see cref="ScreensAsync"/> sets it too).</summary>
    public bool Enabled
    {
        get { lock (gate) return enabled; }
        set { lock (gate) enabled = value; }
    }

    /// <summary>The validated latest document, or null.</summary>
    public OfferSetup? Latest
    {
        get { lock (gate) return latest; }
    }

    /// <summary>Whether the current process has pinned progress/trial copy
    /// (§25.7).</summary>
    public bool IsPinned
    {
        get { lock (gate) return hasPin; }
    }

    /// <summary>The pinned document, or null when unpinned.</summary>
    public OfferSetup? Pinned
    {
        get { lock (gate) return pinned; }
    }

    internal int FetchCount
    {
        get { lock (gate) return fetchCount; }
    }

    /// <summary>Fetch now, subject to the throttle, single flight, and the
    /// platform rule. Best-effort: a failure leaves the latest document — the
    /// pinned one during a session — in place.</summary>
    public async Task RefreshAsync(Trigger trigger)
    {
        await FollowAccountAsync().ConfigureAwait(false);
        var task = StartFetchIfAllowed();
        if (task != null) await task.ConfigureAwait(false);
    }

    /// <summary>Sign-in / access observation (§25.7): when access ends while
    /// enabled, fetch again — a paywall needs the same copy its restore took. Access
    /// gained or already held fetches nothing.</summary>
    internal void AccessChanged(bool entitled)
    {
        if (entitled || !Enabled) return;
        _ = RefreshAsync(Trigger.AccessChange);
    }

    /// <summary>The signed-in account ended (§26.8). Cache files are removed for the
    /// fetch account and, when supplied and enabled, the account that ended. The
    /// store then clears its pin and latest copy; foreground code still shows Restore
    /// defaults until a new account earns its own document.</summary>
    internal void AccountCleared(string? endedAccount = null)
    {
        // Cache files are gathered under the lock but deleted after it is released, because
        // deletion is asynchronous storage work.
        var cleanup = new HashSet<string>(StringComparer.Ordinal);
        lock (gate)
        {
            var fetchAccount = currentAccount;
            if (fetchAccount != null)
            {
                lastAttempt.Remove(fetchAccount);
                cleanup.Add(fetchAccount);
            }
            if (endedAccount != null)
            {
                lastAttempt.Remove(endedAccount);
                // The ended account's cache is deleted only when the store is enabled. Its
                // throttle stamp is removed either way.
                if (enabled) cleanup.Add(endedAccount);
            }
            ForgetLocked();
            currentAccount = null;
            // Resetting followed makes the next FollowAccountAsync reload, even if the same
            // account signs back in.
            followed = false;
        }
        journey?.ClearOfferSetupContext();
        if (platform == null) return;
        foreach (var account in cleanup) _ = DeleteCacheAsync(account, platform);
    }

    // ---- screen resolution ----

    /// <summary>Resolve builtin copy through the setup. The first call for a
    /// progress/trial copy (the first visit of a presented surface) pins the result
    /// for the surface's lifetime: after the cache is read it
    /// fetches when allowed and waits a bounded time when no
    /// setup has been seen (a screen surface must not show restore defaults while a
    /// setup could arrive). The pinned copy outranks later refreshes.</summary>
    public async Task<ResolvedOfferScreens> ScreensAsync(
        OfferScreensBuiltin builtin,
        TimeSpan? wait = null)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        if (!Usable(builtin))
        {
            return OfferScreens.Resolve(builtin, null, trialHours());
        }
        await FollowAccountAsync().ConfigureAwait(false);
        lock (gate)
        {
            if (hasPin) return ResolveAndAnnounce(builtin, pinned!);
        }
        OfferSetup? cached;
        lock (gate) cached = latest;
        if (cached != null)
        {
            _ = StartFetchIfAllowed();
            return PinAndResolve(builtin, cached);
        }
        // Nothing seen yet: start or join a fetch; a screen must not
        // show restore defaults while a setup could still arrive (§25.7 step 4).
        string? account; lock (gate) account = currentAccount;
        // Joining an in-flight fetch matters here: StartFetchIfAllowed returns null when throttled
        // or fresh, yet a fetch started by another trigger may still be pending.
        var task = StartFetchIfAllowed() ?? CurrentInFlight();
        if (task != null)
        {
            var waiting = waiter(wait ?? FirstFetchWait);
            // The wait is bounded. If the timer wins, arrived stays null and the fetch keeps
            // running, filling latest for later visits but not for this pin.
            var finished = await Task.WhenAny(task, waiting).ConfigureAwait(false);
            var arrived = finished == task ? await task.ConfigureAwait(false) : null;
            await FollowAccountAsync().ConfigureAwait(false);
            lock (gate)
            {
                // A concurrent resolution may have pinned during the wait. The first pin wins, so
                // every caller during the session sees the same copy.
                if (hasPin) return ResolveAndAnnounce(builtin, pinned!);
                // The fetch result counts only if the account seen before the wait is still
                // current. A sign-out or switch during the wait pins null instead of another
                // account's copy.
                return PinAndResolveLocked(builtin, account == currentAccount ? arrived : null);
            }
        }
        return PinAndResolve(builtin, null);
    }

    /// <summary>The synchronous <c>...Now</c> variant (§25.8): cached or pinned data
    /// only, never waiting on a fetch.</summary>
    public ResolvedOfferScreens ScreensNow(OfferScreensBuiltin builtin)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        if (!Usable(builtin))
        {
            return OfferScreens.Resolve(builtin, null, trialHours());
        }
        lock (gate)
        {
            // When the signed-in account differs from the one followed, cached or pinned data
            // belongs to someone else, so defaults are shown without pinning.
            if (accountId() != currentAccount) return OfferScreens.ResolveFor(builtin, null, trialHours(), true);
            if (hasPin) return ResolveAndAnnounce(builtin, pinned!);
        }
        _ = StartFetchIfAllowed();
        // The fetch just started cannot have finished here. This pins whatever latest holds now,
        // including null.
        lock (gate) return PinAndResolveLocked(builtin, latest);
    }

    // ---- internals ----

    /// <summary>Whether to show builtin copy through the setup: builtin only,
    /// matching slug, a supported platform. <paramref name="builtin"/>'s
    /// opt-in also enables the store.</summary>
    private bool Usable(OfferScreensBuiltin builtin)
    {
        if (platform == null || builtin.AppSlug != appSlug) return false;
        lock (gate)
        {
            // The opt-in is sticky: a builtin with OfferSetupsEnabled false never disables a store
            // that is already enabled.
            if (builtin.OfferSetupsEnabled) enabled = true;
            return enabled;
        }
    }

    /// <summary>The copy-result attribution a trial start inherits (§25.8): the
    /// document id and experiment assignment rendered on a screen this process,
    /// else null. Copy-result only: never eligibility.</summary>
    internal OfferTrialClaim? TrialClaim
    {
        get
        {
            if (platform == null) return null;
            lock (gate)
            {
                if (!enabled || !hasPin || pinned is not { } source) return null;
                // No claim is returned when the signed-in account no longer matches the pinned
                // account's copy.
                if (accountId() != currentAccount) return null;
                return new OfferTrialClaim(
                    source.Setup, source.Experiment?.Id, source.Experiment?.Arm, platform);
            }
        }
    }

    private Task<OfferSetup?>? CurrentInFlight()
    {
        lock (gate) return inFlightAccount == currentAccount ? inFlight : null;
    }

    private ResolvedOfferScreens PinAndResolve(OfferScreensBuiltin builtin, OfferSetup? setup)
    {
        lock (gate) return PinAndResolveLocked(builtin, setup);
    }

    private ResolvedOfferScreens PinAndResolveLocked(OfferScreensBuiltin builtin, OfferSetup? setup)
    {
        // Only the first resolution pins. Later calls return the pinned value even if latest has
        // since changed or the pin is null.
        if (!hasPin)
        {
            hasPin = true;
            pinned = setup;
        }
        return ResolveAndAnnounce(builtin, pinned);
    }

    private ResolvedOfferScreens ResolveAndAnnounce(OfferScreensBuiltin builtin, OfferSetup? setup)
    {
        var resolved = OfferScreens.ResolveFor(builtin, setup, trialHours(), true);
        journey?.SetOfferSetupContext(
            resolved.Source.Setup, resolved.Source.Experiment, resolved.Source.Arm);
        return resolved;
    }

    private void ForgetLocked()
    {
        hasPin = false;
        pinned = null;
        latest = null;
        latestFetchedAt = null;
        latestTtlSeconds = 21600;
    }

    /// <summary>When the account behind the slug changed: forget everything the
    /// previous account loaded (and its pin), then load the new account's cached
    /// copy so the first resolution in a session can use it (§25.6).</summary>
    private async Task FollowAccountAsync()
    {
        var account = accountId();
        lock (gate)
        {
            // Returns early only after a first follow for this account. A new account clears the
            // pin and latest before the cache is read.
            if (followed && account == currentAccount) return;
            followed = true;
            currentAccount = account;
            ForgetLocked();
        }
        journey?.ClearOfferSetupContext();
        if (account == null || platform == null) return;
        var cached = await ReadCacheAsync(account, platform).ConfigureAwait(false);
        if (cached == null) return;
        lock (gate)
        {
            // Re-check after the await: the account may have changed during the read, or a fetch
            // may have finished first and stamped latestFetchedAt. Either way the cache copy is
            // older and is dropped.
            if (currentAccount != account || latestFetchedAt != null) return; // changed or a fetch already won
            latestFetchedAt = cached.FetchedAt;
            if (cached.Raw is { } raw && Validated(raw, appSlug, platform) is { } setup)
            {
                latest = setup;
                latestTtlSeconds = setup.TtlSeconds;
            }
            else
            {
                // An empty or invalid cached body still stamps the fetch time, so the default
                // 21600-second TTL throttles refetching. For example, a cleared record written 2
                // hours ago suppresses a fetch for 4 more hours.
                latestTtlSeconds = 21600;
            }
        }
    }

    /// <summary>The fetch, when one should run now: enabled, signed in, unentitled,
    /// platform known, stale, outside the throttle, and not already in flight.</summary>
    private Task<OfferSetup?>? StartFetchIfAllowed()
    {
        if (platform == null) return null;
        string account;
        lock (gate)
        {
            if (!enabled) return null;
            if (accountId() is not { } current || current != currentAccount) return null;
            account = current;
        }
        if (isEntitled()) return null;
        var now = clock.GetUtcNow();
        TaskCompletionSource<OfferSetup?> done;
        lock (gate)
        {
            // A running fetch for the same account is returned before the TTL and throttle checks.
            // Callers join it instead of being told nothing will come.
            if (inFlight != null && inFlightAccount == account) return inFlight; // join (§25.7)
            // Staleness comes first: a document younger than its own TTL fetches nothing, even
            // when the 10-minute interval has passed.
            if (latestFetchedAt is { } fetchedAt &&
                now - fetchedAt < TimeSpan.FromSeconds(latestTtlSeconds)) return null;
            if (lastAttempt.TryGetValue(account, out var attempt) &&
                now - attempt < MinimumFetchInterval) return null;
            // The attempt is stamped before the request goes out. Failures and transport errors
            // also wait MinimumFetchInterval before the next try.
            lastAttempt[account] = now;
            fetchCount++;
            // Continuations run asynchronously, so TrySetResult inside FinishFetchAsync cannot run
            // awaiting callers' code while this method's caller frame is still unwinding.
            done = new TaskCompletionSource<OfferSetup?>(TaskCreationOptions.RunContinuationsAsynchronously);
            inFlight = done.Task;
            inFlightAccount = account;
        }
        _ = RunFetchAsync(done, account, platform);
        return done.Task;
    }

    /// <summary>The round trip, with every failure absorbed as a failed attempt.</summary>
    private async Task RunFetchAsync(
        TaskCompletionSource<OfferSetup?> done,
        string account,
        string platformName)
    {
        FetchResult result;
        // CancellationToken.None: once started, a fetch always runs to completion so the
        // single-flight task is always settled.
        try { result = await fetcher(appSlug, platformName, libVersion, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { result = new FetchResult.Failure(); }
        try
        {
            done.TrySetResult(await FinishFetchAsync(result, account, platformName).ConfigureAwait(false));
        }
        catch (Exception)
        {
            // Any throw while finishing still completes the task with null. Otherwise joined
            // waiters and later join attempts would never finish.
            done.TrySetResult(null);
        }
    }

    private async Task<OfferSetup?> FinishFetchAsync(
        FetchResult result,
        string account,
        string platformName)
    {
        var fetchedAt = clock.GetUtcNow();
        lock (gate)
        {
            // The slot is cleared only if it still belongs to this account. A fetch for a newer
            // account that took the slot keeps it.
            if (inFlightAccount == account)
            {
                inFlight = null;
                inFlightAccount = null;
            }
        }
        switch (result)
        {
            case FetchResult.Body(var json) when Validated(json, appSlug, platformName) is { } setup:
                await WriteCacheAsync(new CacheRecord(json, fetchedAt), account, platformName).ConfigureAwait(false);
                lock (gate)
                {
                    // The cache is written for the fetch account even after a switch, but memory
                    // state is updated only while that account is still current.
                    if (currentAccount != account) return null;
                    latest = setup;
                    latestFetchedAt = fetchedAt;
                    latestTtlSeconds = setup.TtlSeconds;
                    return setup;
                }
            case FetchResult.Body:
            case FetchResult.Status:
                // Invalid or absent: clear the cache so stale copy cannot reappear on
                // the next launch, and stamp the attempt (§25.5 "invalid document" row).
                await WriteCacheAsync(new CacheRecord(null, fetchedAt), account, platformName).ConfigureAwait(false);
                lock (gate)
                {
                    if (currentAccount == account)
                    {
                        latest = null;
                        latestFetchedAt = fetchedAt;
                        latestTtlSeconds = 21600;
                    }
                }
                return null;
            // A transport failure keeps the existing latest document and writes nothing, so a
            // network blip does not erase cached copy.
            default:
                lock (gate) return currentAccount == account ? latest : null;
        }
    }

    /// <summary>Decode and validate one fetched body: decodable, and
    /// the exact app slug and platform this store asked for (§25.6).</summary>
    internal static OfferSetup? Validated(string json, string app, string platform)
    {
        if (OfferSetup.Decode(json) is not { } setup) return null;
        // Matching is exact and ordinal: a document for another app or platform is treated as
        // invalid, and the cache is cleared.
        return setup.App == app && setup.Platform == platform ? setup : null;
    }

    // ---- cache (account-keyed, keyed on app and platform) ----

    internal static string CacheKey(string account, string app, string platform) =>
        $"bravely_offer_setup.{app}.{platform}.{account}";

    private async Task<CacheRecord?> ReadCacheAsync(string account, string platformName)
    {
        try
        {
            var data = await storage.GetSecretAsync(CacheKey(account, appSlug, platformName)).ConfigureAwait(false);
            if (data == null) return null;
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("fetched_at", out var fetchedAt) ||
                !fetchedAt.TryGetDateTimeOffset(out var at)) return null;
            var raw = root.TryGetProperty("raw", out var rawValue) &&
                rawValue.ValueKind == JsonValueKind.String ? rawValue.GetString() : null;
            return new CacheRecord(raw, at);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task WriteCacheAsync(CacheRecord record, string account, string platformName)
    {
        try
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                if (record.Raw == null) writer.WriteNull("raw"); else writer.WriteString("raw", record.Raw);
                // The round-trip "O" format in UTC is what TryGetDateTimeOffset parses back in
                // ReadCacheAsync.
                writer.WriteString("fetched_at", record.FetchedAt.ToUniversalTime().ToString("O"));
                writer.WriteEndObject();
            }
            await storage.SetSecretAsync(CacheKey(account, appSlug, platformName), buffer.ToArray())
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private async Task DeleteCacheAsync(string account, string platformName)
    {
        try { await storage.RemoveSecretAsync(CacheKey(account, appSlug, platformName)).ConfigureAwait(false); }
        catch (Exception) { }
    }
}
