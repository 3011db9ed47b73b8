using Bravely.RevenueCat.Internals;

namespace Bravely.RevenueCat;

/// <summary>
/// Mobile-friendly RevenueCat client. The public app key and identity mapping are not secrets.
///
/// The mobile contract:
///   * Anonymous (signed-out) users get a stable <c>$RCAnonymousID:&lt;guid&gt;</c>. There is no
///     separate <c>logOut</c> call on RC v1; we just rotate the cached anonymous id.
///   * Signed-in users get the Bravely account id directly as the RC <c>app_user_id</c>. Call
///     <see cref="LogInAsync"/> to fetch entitlements.
///   * Cross-user safety: every fetch result is keyed by the <c>app_user_id</c> it was fetched
///     under, and signing out drops the cached state.
/// </summary>
public sealed class RevenueCatClient : IDisposable
{
    /// <summary>Entitlement id that counts as premium for every Bravely app.</summary>
    public const string BravelyPremiumEntitlement = "bravely_premium";

    private readonly RevenueCatApi _api;
    private readonly HttpClient _http;
    private readonly RevenueCatLog? _log;
    private readonly bool _ownsHttp;
    private readonly TimeSpan _cacheTtl;
    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _fetchGate = new(1, 1);

    private string _currentAppUserId;
    private CachedCustomer? _cache;
    private bool _disposed;

    /// <summary>Default in-memory freshness window for <see cref="GetCustomerInfoAsync"/>.</summary>
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(60);

    /// <summary>Trimmed app slug; the app's pro entitlement id is <c>{slug}_pro</c>.</summary>
    public string AppSlug { get; }

    /// <summary>The RC <c>app_user_id</c> the next fetch is keyed under.</summary>
    public string CurrentAppUserId { get { lock (_stateLock) return _currentAppUserId; } }

    /// <summary>Last-known-good entitlement state. Null until the first fetch.</summary>
    public CustomerInfo? LastCustomerInfo { get { lock (_stateLock) return _cache?.Info; } }

    /// <summary>Fires after every successful refresh (manual or automatic). Subscribers stay on the firing thread.</summary>
    public event EventHandler<CustomerInfo>? CustomerInfoUpdated;

    /// <summary>
    /// <paramref name="publicKey"/> is the project's public SDK key. Secret keys (sk_*) are rejected.
    /// </summary>
    /// <param name="appSlug">App slug, e.g. <c>"pdl"</c>.</param>
    /// <param name="http">Optional injected <see cref="HttpClient"/>. Useful for integration tests; ownership stays with the caller.</param>
    /// <param name="log">Optional breadcrumb sink.</param>
    public RevenueCatClient(string publicKey, string appSlug, HttpClient? http = null, RevenueCatLog? log = null)
    {
        if (string.IsNullOrWhiteSpace(publicKey))
            throw new ArgumentException("publicKey is required.", nameof(publicKey));
        // The prefix check is ordinal and case-sensitive, so only keys starting with exactly
        // lowercase "sk_" are rejected.
        if (publicKey.StartsWith("sk_", StringComparison.Ordinal))
            throw new ArgumentException(
                "Secret keys (sk_*) must never be used from a client. Pass the public app key (pdl_*, appl_*, etc.) instead.",
                nameof(publicKey));
        if (string.IsNullOrWhiteSpace(appSlug))
            throw new ArgumentException("appSlug is required.", nameof(appSlug));

        AppSlug = appSlug.Trim();
        // Each instance starts under its own new anonymous id.
        _currentAppUserId = GenerateAnonymousId();
        _cacheTtl = DefaultCacheTtl;
        if (http is null)
        {
            // Only a client created here gets the 30 s timeout and is disposed by this class. An
            // injected client keeps its own settings and lifetime.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _ownsHttp = true;
        }
        else
        {
            _http = http;
            _ownsHttp = false;
        }
        _log = log;
        _api = new RevenueCatApi(_http, publicKey, "https://api.revenuecat.com/v1", log);
    }

    /// <summary>
    /// Associates the current anonymous user with <paramref name="bravelyAccountId"/>. The returned
    /// entitlement state is the Bravely account's state.
    /// </summary>
    public async Task<CustomerInfo> LogInAsync(string bravelyAccountId, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(bravelyAccountId))
            throw new ArgumentException("bravelyAccountId is required.", nameof(bravelyAccountId));

        string anonymous;
        lock (_stateLock) { anonymous = _currentAppUserId; }
        // If the current id already equals the account id, the user is already signed in as that
        // account, so there is nothing to alias and a plain subscriber fetch is used. Otherwise
        // identify links the anonymous id to the account.
        var existingRc = string.Equals(anonymous, bravelyAccountId, StringComparison.Ordinal);
        Breadcrumb(RevenueCatLogLevel.Info, "RevenueCat logIn",
            ("step", "log_in"),
            ("identify_skipped", existingRc ? "true" : "false"));

        CustomerInfo info = existingRc
            ? await _api.GetSubscriberAsync(bravelyAccountId, ct).ConfigureAwait(false)
            : await _api.IdentifyAsync(anonymous, bravelyAccountId, ct).ConfigureAwait(false);
        // Makes the account id current, so later fetches run under it.
        ApplyFetch(anonymous, bravelyAccountId, info);
        return info;
    }

    /// <summary>
    /// Returns current entitlement state. Caches for <see cref="DefaultCacheTtl"/>; pass
    /// <c>forceRefresh: true</c> to bypass. Concurrent callers coalesce on a single fetch.
    /// </summary>
    public async Task<CustomerInfo> GetCustomerInfoAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (!forceRefresh)
        {
            lock (_stateLock)
            {
                // Fast path that never waits on the gate. The comparison is strict: fetched at t,
                // a call at t+59s hits the cache and a call at t+60s fetches.
                if (_cache is { } c && DateTimeOffset.UtcNow - c.FetchedAt < _cacheTtl)
                    return c.Info;
            }
        }

        // If ct cancels while waiting, this throws before the try, so Release is never called for
        // a gate that was never taken.
        await _fetchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double-check after acquiring the gate — a concurrent caller may have refreshed.
            if (!forceRefresh)
            {
                lock (_stateLock)
                {
                    if (_cache is { } c && DateTimeOffset.UtcNow - c.FetchedAt < _cacheTtl)
                        return c.Info;
                }
            }

            string appUserId;
            // The id is read at fetch time, so a LogOut between calls fetches under the new
            // anonymous id.
            lock (_stateLock) { appUserId = _currentAppUserId; }

            CustomerInfo info = await _api.GetSubscriberAsync(appUserId, ct).ConfigureAwait(false);
            ApplyFetch(appUserId, appUserId, info);
            return info;
        }
        finally
        {
            _fetchGate.Release();
        }
    }

    /// <summary>Forces a fresh fetch and applies it. Exists for UI parity with the other clients.</summary>
    public Task<CustomerInfo> RestorePurchasesAsync(CancellationToken ct = default)
        => GetCustomerInfoAsync(forceRefresh: true, ct);

    /// <summary>
    /// Clears local cached identity and falls back to an anonymous RC id. There is intentionally
    /// no RC v1 <c>/logout</c> call; only local state is rotated.
    /// </summary>
    public Task LogOutAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            // The id and the cache change under one lock, so a reader never sees the new id paired
            // with the previous user's cached info.
            _currentAppUserId = GenerateAnonymousId();
            _cache = null;
        }
        Breadcrumb(RevenueCatLogLevel.Info, "RevenueCat logOut", ("step", "log_out"));
        return Task.CompletedTask;
    }

    /// <summary>True iff <paramref name="info"/> has an active RC entitlement for this Bravely app.</summary>
    public bool HasActiveProEntitlement(CustomerInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Either the per-app or the shared entitlement grants pro. With slug "pdl", this checks
        // "pdl_pro" and then "bravely_premium".
        return info.HasActiveEntitlement($"{AppSlug}_pro")
            || info.HasActiveEntitlement(BravelyPremiumEntitlement);
    }

    private void ApplyFetch(string expectedAppUserId, string appUserId, CustomerInfo info)
    {
        lock (_stateLock)
        {
            // A result fetched while a different id was current is dropped.
            if (!string.Equals(_currentAppUserId, expectedAppUserId, StringComparison.Ordinal))
                return;
            _currentAppUserId = appUserId;
            _cache = new CachedCustomer(info, DateTimeOffset.UtcNow);
        }
        // Raised outside the lock, synchronously on the fetching thread. A handler that throws
        // surfaces to the caller, after the cache has already been updated.
        CustomerInfoUpdated?.Invoke(this, info);
    }

    private void Breadcrumb(RevenueCatLogLevel level, string message,
        params (string Key, string Value)[] fields)
    {
        if (_log is null) return;
        var dict = new Dictionary<string, string>(fields.Length, StringComparer.Ordinal);
        // If a key is repeated, the later value wins.
        foreach (var (k, v) in fields) dict[k] = v;
        _log(level, message, dict);
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string GenerateAnonymousId() => $"$RCAnonymousID:{Guid.NewGuid():N}";

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(RevenueCatClient));
    }

    public void Dispose()
    {
        // A repeated Dispose is a no-op. After disposal the async methods throw
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _fetchGate.Dispose();
        if (_ownsHttp) _http.Dispose();
    }

    private sealed record CachedCustomer(CustomerInfo Info, DateTimeOffset FetchedAt);
}
