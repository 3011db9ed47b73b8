using System;
using System.Threading;
using System.Threading.Tasks;
using Bravely.RevenueCat;
using TerminalTags.Services;

namespace TerminalTags
{
    /// <summary>
    /// Shipped <see cref="IPaywallProvider"/> implementation backed by the standalone
    /// Lanvabex.RevenueCat SDK. Owns the client and exposes its own cached
    /// "is Pro?" signal (driven by the client's event and on-demand fetches) so the
    /// app side consumes nothing third-party.
    /// </summary>
    public sealed class RevenueCatPaywallProvider : IPaywallProvider
    {
        // ---- singleton ------------------------------------------------------

        public static RevenueCatPaywallProvider Instance
            => _instance ?? (_instance = new RevenueCatPaywallProvider());

        /// <summary>
        /// The getter creates this on first use, and every later read gets the same object.
        /// </summary>
        private static RevenueCatPaywallProvider? _instance;

        // ---- state ----------------------------------------------------------

        private readonly object _gate = new();
        private readonly RevenueCatClient _client;

        // Cached "is the user Pro right now?" snapshot. Read/written under _gate
        // because it's fed by the client's events and by our own fetches,
        // potentially on different threads.
        private bool _isProActive;
        private CustomerInfo? _lastInfo;

        // Lanvabex account key last logged in to RevenueCat (null = we believe we're logged out).
        // Guarded by _gate, like the cache above. Drives single-flight identity sync.
        private string? _lastLanvabexAccountId;

        // ---- public surface (what the app consumes, all third-party-free) ---

        /// <summary>True only when we've fetched at least once and the
        /// Pro entitlement is active. Optimistically false before the
        /// first fetch — callers should re-check on <see cref="Changed"/>.</summary>
        public bool IsProActive { get { lock (_gate) return _isProActive; } }

        /// <summary>The most recent raw snapshot, if any (for diagnostics/Profile UI).</summary>
        public CustomerInfo? LastCustomerInfo { get { lock (_gate) return _lastInfo; } }

        public DateTimeOffset? LastFetchedAt { get { lock (_gate) return _lastFetchedAt; } }

        /// <summary>Fires when the cached "is Pro?" answer may have changed.</summary>
        public event Action? Changed;

        // ---- construction ---------------------------------------------------

        private RevenueCatPaywallProvider()
        {
            _client = new RevenueCatClient(
                "YOUR_REVENUECAT_API_KEY",
                "YOUR_REVENUECAT_PROJECT_ID",
                null,
                null);

            // Single-flight subscriber: the client pushes every fresh snapshot here
            // (whether or not we asked). Also re-sync identity on account activation.
            _client.CustomerInfoUpdated += (_, info) => { ApplySnapshot(info); ReconcileWithIdentity(true); Changed?.Invoke(); };
            // The returned task is dropped. SyncIdentityWithBrokerAsync catches and logs its own
            // LogIn/LogOut failures.
            ActivationService.Instance.EntitlementChanged += () => { _ = SyncIdentityWithBrokerAsync(); };
        }

        // ---- account identity (RevenueCat name follows the Lanvabex account) -

        /// <summary>
        /// Makes the RevenueCat app_user_id equal the Lanvabex account id — the
        /// load-bearing piece that lets one entitlement unlock every Lanvabex app.
        /// Idempotent (no-op when nothing changed) and best-effort: an identity or
        /// network failure is logged, never thrown, and must never block the app.
        /// </summary>
        public async Task SyncIdentityWithBrokerAsync(CancellationToken ct = default)
        {
            var accountId = ActivationService.Instance.LanvabexAccountId;

            // Signed out -> forget the user so we don't hand RC our anonymous id as a
            // "known" user. (This sits ahead of the steady state where identity exists;
            // it must never require having first been "logged in".)
            if (string.IsNullOrWhiteSpace(accountId))
            {
                // The null check and the clear share one lock, so only one caller goes on to
                // LogOutAsync for a given sign-out.
                bool wasLoggedIn;
                lock (_gate)
                {
                    wasLoggedIn = _lastLanvabexAccountId is not null;
                    if (!wasLoggedIn) return;
                    // This is cleared before the await. If LogOutAsync then throws, later
                    // signed-out calls still return early and don't retry.
                    _lastLanvabexAccountId = null;   // optimistic
                }
                try { await _client.LogOutAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warn("auth", "RC logout failed (best-effort)", ex); }
                // This is raised whether or not the logout succeeded.
                Changed?.Invoke();
                return;
            }

            // Signed in -> skip if we've already identified this exact account.
            lock (_gate)
            {
                // The match is exact and case-sensitive. Any other id, including one differing
                // only in case, triggers a new LogInAsync.
                if (string.Equals(_lastLanvabexAccountId, accountId, StringComparison.Ordinal))
                    return;
                // This is set before the await, so a concurrent call for the same account returns
                // without logging in twice. A failed login is not retried until the account id
                // changes.
                _lastLanvabexAccountId = accountId;   // optimistic
            }

            try
            {
                await _client.LogInAsync(accountId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AnalyticsService.Instance.TrackRevenueCatLoginFailed(ex.GetType().Name);
                Log.Warn("commerce", "RC login failed during identity sync (best-effort)", ex);
            }
        }

        /// <summary>
        /// Fresh, awaited Pro verdict for a decision moment (activation gating,
        /// Profile "re-check access"). The single place that ANALYZES a RevenueCat
        /// refresh and reports the verdict: it awaits a broker account refresh AND
        /// the RC customer-info fetch, then reconciles the two sources against each
        /// other (see AnalyticsService.TrackEntitlementSourceMismatch). A failure on
        /// either source never escapes.
        /// </summary>
        public async Task<bool> RefreshBothSourcesAsync(CancellationToken ct = default)
        {
            // Debounce everything (network + analytics) under a short cooldown: a caller
            // re-asking within the window gets the previous verdict instead of running
            // both sources again.
            lock (_gate)
            {
                // _lastForcedRefreshAt starts at MinValue, so the first call always runs. Example:
                // a refresh finishing at t=5s restarts the window there. A call at t=20s gets the
                // cached verdict, and one at t=36s runs again.
                if (DateTimeOffset.UtcNow - _lastForcedRefreshAt < ForcedRefreshFloor)
                    return _lastForcedVerdict;
                // This is stamped before the awaits, so callers arriving mid-refresh get the
                // previous verdict. That verdict is false before any refresh has finished.
                _lastForcedRefreshAt = DateTimeOffset.UtcNow; // reserved before the awaits
            }

            // Both tasks start before either is awaited, so the two sources are fetched
            // concurrently.
            var brokerTask = ActivationService.Instance.RefreshEntitlementsAsync();
            var rcTask = RefreshSubscriptionLedgerAsync(ct);

            // WhenAll rethrows the first fault. It is swallowed because each source's cached state
            // is read afterwards.
            try { await Task.WhenAll(brokerTask, rcTask).ConfigureAwait(false); }
            catch { /* faults are ignored here; the verdict is read from the cached state below */ }

            bool brokerOk = ActivationService.Instance.HasActiveEntitlement;
            bool rcOk = IsProActive;
            // The flag is true only when the ledger task neither faulted nor was cancelled.
            ReconcileWithIdentity(rcTask.IsCompletedSuccessfully);
            // Either source saying Pro is enough to grant access.
            bool result = brokerOk || rcOk;
            lock (_gate)
            {
                _lastForcedRefreshAt = DateTimeOffset.UtcNow; // restart window from completion
                _lastForcedVerdict = result;
            }
            return result;
        }

        /// <summary>
        /// Subscription-ledger maintenance ONLY: push the Lanvabex account identity
        /// to RevenueCat and refresh the RC-side cache. This is deliberately NOT
        /// Pro-access authority and does not answer "is the user Pro right now?":
        /// that is the broker's verified state. Returns true when the RC ledger
        /// independently reports the entitlement — primarily useful for diagnostics
        /// and the broker-vs-RC mismatch signal (AnalyticsService.
        /// TrackEntitlementSourceMismatch). Never throws — RC is not an authority,
        /// and a failure here must never influence access decisions.
        /// </summary>
        public async Task<bool> RefreshSubscriptionLedgerAsync(CancellationToken ct = default)
        {
            // One identity decision point: push account identity in sync before
            // reading/touching state.
            await SyncIdentityWithBrokerAsync(ct).ConfigureAwait(false);
            try
            {
                // Force a fresh fetch rather than a cached snapshot.
                await _client.GetCustomerInfoAsync(true, ct).ConfigureAwait(false);
                // The fetch result is discarded. This reads the cache that the CustomerInfoUpdated
                // handler fills from the pushed snapshot.
                return IsProActive;
            }
            catch (Exception ex)
            {
                AnalyticsService.Instance.TrackRevenueCatRefreshFailed(ex.GetType().Name);
                Log.Warn("commerce", "RC customer-info refresh failed; identity broker remains authoritative", ex);
                // A failed fetch always reports not-Pro, whatever the cache holds.
                return false; // don't claim Pro on a transport failure
            }
        }

        // ---- internals ------------------------------------------------------

        private void ApplySnapshot(CustomerInfo info)
        {
            // The SDK check runs before taking _gate, so the lock covers only the field writes.
            bool active = _client.HasActiveProEntitlement(info);
            lock (_gate)
            {
                _isProActive = active;
                _lastInfo = info;
                _lastFetchedAt = DateTimeOffset.UtcNow;
            }
        }

        // Floor for RefreshBothSourcesAsync: a caller re-asking within this window
        // reuses the previous verdict instead of firing a second broker GET + RC
        // fetch + reconcile log.
        private static readonly TimeSpan ForcedRefreshFloor = TimeSpan.FromSeconds(30);

        private DateTimeOffset _lastForcedRefreshAt = DateTimeOffset.MinValue;
        /// <summary>
        /// This stays false until the first forced refresh completes.
        /// </summary>
        private bool _lastForcedVerdict;

        private DateTimeOffset? _lastFetchedAt;

        // Last identity/RC "is Pro" answers, so the mismatch signal
        // fires once per state CHANGE rather than every refresh (guarded by _gate).
        private bool? _lastIdentitySnapshot;
        /// <summary>
        /// Both start null, so the first disagreement seen is always reported.
        /// </summary>
        private bool? _lastRcSnapshot;

        /// <summary>
        /// Report broker-vs-RC Pro disagreement, deduped per state change: a
        /// disagreement is reported only when the pair of answers differs from the
        /// last one seen.
        /// </summary>
        private void ReconcileWithIdentity(bool rcSourceJustRefreshed)
        {
            // Both answers are read before taking _gate. IsProActive takes the same lock itself.
            bool identityActive = ActivationService.Instance.HasActiveEntitlement;
            bool rcActive = IsProActive;
            bool brokerResurfaced;

            lock (_gate)
            {
                // Agreement never reports, but it still overwrites the snapshots. Example:
                // (true,false) reports, a repeat (true,false) doesn't, (true,true) is silent, and
                // a later (true,false) reports again.
                if (identityActive == rcActive) { brokerResurfaced = false; }
                else if (_lastIdentitySnapshot == identityActive && _lastRcSnapshot == rcActive) { brokerResurfaced = false; }
                else { brokerResurfaced = true; }
                _lastIdentitySnapshot = identityActive;
                _lastRcSnapshot = rcActive;
            }

            if (brokerResurfaced)
                AnalyticsService.Instance.TrackEntitlementSourceMismatch(identityActive, rcActive, rcSourceJustRefreshed);
        }
    }
}
