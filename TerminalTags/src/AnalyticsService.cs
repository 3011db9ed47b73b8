/*
 * Sends usage telemetry as JSON events to PostHog's capture endpoint, and copies a fixed set of
 * funnel events to the identity service. Every public Track method builds a small property
 * dictionary and hands it to Capture. Capture checks the opt-out, resolves the distinct ID, runs
 * the burst throttle, merges the standard device properties, posts in the background and then
 * mirrors funnel events. IdentifyAccount posts a separate $identify event that skips the throttle
 * and the mirror. All sends run fire-and-forget on the shared HttpClient, and any exception is
 * swallowed, so callers never wait on or see network failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TerminalTags
{
    /// <summary>
    /// PostHog telemetry for Terminal Tags Windows. Fires only when ApiKey is set.
    /// Never includes user content (tag contents, hotkeys).
    /// </summary>
    public class AnalyticsService
    {
        /// <summary>
        /// Process-wide singleton; the private constructor forces all callers through it, so the
        /// throttle state below is shared by every caller.
        /// </summary>
        public static readonly AnalyticsService Instance = new();

        /// <summary>
        /// Capture and IdentifyAccount return at once when this is empty.
        /// </summary>
        public const string ApiKey = "YOUR_POSTHOG_API_KEY";
        public const string Host = "https://us.i.posthog.com";
        private const string CaptureEndpoint = "https://us.i.posthog.com/capture/";

        /// <summary>
        /// Reused for every request to both endpoints; the 8-second timeout is set once in the
        /// constructor.
        /// </summary>
        private readonly HttpClient _httpClient;

        // Funnel events that are also mirrored to the identity service.
        private static readonly HashSet<string> NativeFunnelEvents = new(StringComparer.Ordinal)
        {
            "app_first_opened", "app_updated", "app_relaunched",
            "login_screen_shown", "paywall_shown", "account_linked",
            "checkout_activation_delayed", "slot_viewed", "slot_selected", "auth_started", "auth_completed",
            "auth_failed", "entitlement_refreshed", "entitlement_failed",
            "checkout_started", "checkout_completed", "subscription_activated",
            "purchase_completed",
            "restore_started", "restore_completed", "restore_failed",
            "settings_viewed", "sync_enabled", "sync_disabled",
        };

        // ---- Burst throttle ---------------------------------------------
        // A repeat of the same event (with the same discriminator values)
        // within 60s is dropped. A token bucket refilled every 300ms and
        // capped at 200 limits the overall rate.
        private readonly object _throttleLock = new();
        /// <summary>
        /// Maps a coalescing key (event name plus discriminator values) to its last accepted UTC
        /// time; guarded by _throttleLock along with the budget fields.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastEmitByName =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Starts full, so up to 200 events can go out at once right after launch.
        /// </summary>
        private double _budgetTokens = BudgetMax;
        private DateTime _budgetLastRefillUtc = DateTime.UtcNow;
        private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(60);
        /// <summary>
        /// One token is regained per 300ms, so after a burst the sustained rate is about 3.3 events
        /// per second.
        /// </summary>
        private static readonly TimeSpan BudgetRefill = TimeSpan.FromMilliseconds(300);
        private const int BudgetMax = 200;

        // Properties that distinguish one slot/action from another; events
        // with different values for them are never coalesced.
        private static readonly string[] CoalesceDiscriminators = { "slot", "source", "surface", "variant", "reason", "step", "plan" };

        // Events that the throttle never drops.
        private static readonly HashSet<string> NeverDropEvents = new(StringComparer.Ordinal)
        {
            "purchase_completed", "subscription_activated", "checkout_completed",
            "auth_completed", "entitlement_refreshed",
        };

        // ---- Opt-out ----------------------------------------------------
        // Stored in the TagManager settings. When set, Capture and
        // IdentifyAccount send nothing, including the funnel mirror.
        public bool AnalyticsDisabled
        {
            get => TagManager.Instance.AnalyticsDisabled;
            // Skips the write when the value is unchanged, so toggling to the same state does not
            // trigger a redundant SavePalette.
            set
            {
                if (TagManager.Instance.AnalyticsDisabled == value) return;
                // Persisted through SavePalette.
                TagManager.Instance.AnalyticsDisabled = value;
                TagManager.Instance.SavePalette();
            }
        }

        private AnalyticsService()
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        }

        // MARK: - App / settings lifecycle


        public void TrackAppLaunched()
        {
            // Sent as app_relaunched, which is also in the funnel set, so it is mirrored to the
            // identity service.
            Capture("app_relaunched",
                new Dictionary<string, object> { ["is_pro"] = ActivationService.Instance.IsPro });
        }

        public void TrackSettingsViewed()
        {
            Capture("settings_viewed",
                new Dictionary<string, object> { ["is_pro"] = ActivationService.Instance.IsPro });
        }

        // MARK: - Tag lifecycle

        public void TrackTagCreated()
        {
            // No discriminator properties, so a second tag_created within 60 seconds is dropped by
            // the throttle.
            Capture("tag_created", new Dictionary<string, object>());
        }

        // MARK: - One-time hotkey demo

        /// <summary>The hotkey demo appeared. Paired with TrackTagDemoCompleted
        /// for the success rate.</summary>
        public void TrackTagDemoShown()
        {
            Capture("tag_demo_shown", new Dictionary<string, object>());
        }

        /// <summary>The user pressed the shortcut while the demo was live.</summary>
        public void TrackTagDemoCompleted()
        {
            Capture("tag_demo_completed", new Dictionary<string, object>());
        }

        /// <summary>The user dismissed the demo before pressing the shortcut.</summary>
        public void TrackTagDemoSkipped()
        {
            Capture("tag_demo_skipped", new Dictionary<string, object>());
        }

        // MARK: - Paywall

        public void TrackTaggingLockedPaywall()
        {
            Capture("tagging_locked_paywall", new Dictionary<string, object>());
        }

        // MARK: - Subscription / conversion funnel

        /// <summary>
        /// A subscription became active for the given plan.
        /// </summary>
        public void TrackActivated(string plan)
        {
            // subscription_activated is never dropped and is also mirrored; plan is a
            // discriminator, so a null plan coalesces under plan=unknown.
            Capture("subscription_activated",
                new Dictionary<string, object> { ["plan"] = plan ?? "unknown" });
        }

        /// <summary>Upgrade tap, tagged with where it came from.</summary>
        public void TrackUpgradeClicked(string source)
        {
            // source is a discriminator, so clicks from different sources within 60 seconds are
            // each kept.
            Capture("upgrade_clicked",
                new Dictionary<string, object> { ["source"] = source ?? "unknown" });
        }

        /// <summary>A subscription was deactivated.</summary>
        public void TrackDeactivated(string reason = "manual")
        {
            Capture("subscription_deactivated",
                new Dictionary<string, object> { ["reason"] = reason ?? "unknown" });
        }

        // MARK: - Auth / entitlement

        /// <summary>Browser auth started (sign in, restore, or paywall checkout).</summary>
        public void TrackAuthStarted(string reason)
        {
            Capture("auth_started", new Dictionary<string, object>
            {
                ["reason"] = reason ?? "unknown",
            });
        }

        /// <summary>Sign-in finished.</summary>
        public void TrackAuthCompleted(string reason)
        {
            Capture("auth_completed", new Dictionary<string, object>
            {
                ["reason"] = reason ?? "unknown",
            });
        }

        /// <summary>Checkout beginning for the given plan.</summary>
        public void TrackCheckoutStarted(string plan)
        {
            // Falls back to "unspecified" rather than "unknown", so the two null cases stay
            // distinguishable in reports.
            Capture("checkout_started", new Dictionary<string, object>
            {
                ["plan"] = plan ?? "unspecified",
            });
        }

        /// <summary>
        /// Entitlement refreshed. `active` means entitlement access;
        /// `trialActive` and `subscriptionActive` give the breakdown.
        /// </summary>
        public void TrackEntitlementRefreshed(bool active, bool trialActive, bool subscriptionActive)
        {
            // Never dropped, so every refresh is sent even though its boolean fields are not
            // discriminators.
            Capture("entitlement_refreshed", new Dictionary<string, object>
            {
                ["active"] = active,
                ["trial_active"] = trialActive,
                ["subscription_active"] = subscriptionActive,
            });
        }

        // MARK: - Update lifecycle

        /// <summary>An update was applied (from_version → to_version).</summary>
        public void TrackUpdateInstalled(string fromVersion, string toVersion)
        {
            // Neither version is a discriminator, so a second update_installed within 60 seconds
            // is dropped even if the versions differ.
            Capture("update_installed", new Dictionary<string, object>
            {
                ["from_version"] = fromVersion ?? "",
                ["to_version"] = toVersion ?? "",
            });
        }

        /// <summary>
        /// The app version changed since the last launch.
        /// </summary>
        public void TrackAppUpdated(string priorVersion, string newVersion)
        {
            Capture("app_updated", new Dictionary<string, object>
            {
                ["prior_version"] = priorVersion ?? "",
                ["new_version"] = newVersion ?? "",
                ["install_channel"] = "velopack",
            });
        }

        /// <summary>
        /// The alert for a hotkey already taken by another app was shown.
        /// </summary>
        public void TrackHotkeyConflictAlertShown()
        {
            Capture("hotkey_conflict_alert_shown", new Dictionary<string, object>());
        }

        public void TrackHotkeyConflictOpenSettings()
        {
            Capture("hotkey_conflict_open_settings", new Dictionary<string, object>());
        }

        /// <summary>
        /// The identity service and RevenueCat disagree about whether the
        /// entitlement is active.
        /// </summary>
        public void TrackEntitlementSourceMismatch(bool identityActive, bool revenuecatActive, bool rcJustRefreshed)
        {
            // None of these flags are discriminators, so mismatches with different flag
            // combinations inside 60 seconds collapse into the first one.
            Capture("entitlement_source_mismatch", new Dictionary<string, object>
            {
                ["identity_active"] = identityActive,
                ["revenuecat_active"] = revenuecatActive,
                ["rc_just_refreshed"] = rcJustRefreshed,
            });
        }

        // MARK: - RevenueCat failures

        /// <summary>RevenueCat login failed.</summary>
        public void TrackRevenueCatLoginFailed(string reason)
        {
            Capture("revenuecat_login_failed", new Dictionary<string, object>
            {
                ["reason"] = reason ?? "unknown",
            });
        }

        public void TrackRevenueCatRefreshFailed(string reason)
        {
            Capture("revenuecat_refresh_failed", new Dictionary<string, object>
            {
                ["reason"] = reason ?? "unknown",
            });
        }

        // MARK: - Core capture

        /// <summary>
        /// Sends $identify linking this device's anonymous ID to the account ID.
        /// Silent no-op without an account ID or device ID.
        /// </summary>
        public void IdentifyAccount(string? bravelyAccountId, string? email)
        {
            if (string.IsNullOrEmpty(ApiKey)) return;
            if (AnalyticsDisabled) return;
            // Trimming first means a whitespace-only account ID is treated as missing and nothing
            // is sent.
            var acctId = (bravelyAccountId ?? "").Trim();
            if (string.IsNullOrEmpty(acctId)) return;
            var deviceId = ActivationService.Instance.DeviceId;
            if (string.IsNullOrEmpty(deviceId)) return;
            var props = new Dictionary<string, object>
            {
                ["$anon_distinct_id"] = deviceId,
                ["$os"] = "Windows",
                ["$app_version"] = AppVersion(),
                ["$lib"] = "terminaltags-windows",
                ["app_slug"] = "terminaltags",
                ["platform"] = "windows",
                ["version"] = AppVersion(),
                ["install_id"] = StableInstallId(),
            };
            // distinct_id is the account while $anon_distinct_id carries the device ID, which is
            // how the anonymous device history is joined to the account.
            var payload = new Dictionary<string, object>
            {
                ["api_key"] = ApiKey,
                ["event"] = "$identify",
                ["distinct_id"] = acctId,
                ["properties"] = props,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };

            // Fire-and-forget: the task is discarded, the response is disposed unread and its
            // status code is not checked.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var body = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(CaptureEndpoint, content);
                }
                catch (Exception)
                {
                    // Silent failure by design.
                }
            });
        }

        public void Capture(string eventName, Dictionary<string, object>? properties = null)
        {
            if (string.IsNullOrEmpty(ApiKey)) return;
            if (AnalyticsDisabled) return;
            if (string.IsNullOrEmpty(eventName)) return;
            // Signed-in users are tracked under their account ID; otherwise the device ID is used,
            // and with neither the event is silently skipped.
            var authenticatedAccountId = AuthenticatedAccountId();
            var distinctId = authenticatedAccountId ?? ActivationService.Instance.DeviceId;
            if (string.IsNullOrEmpty(distinctId)) return;
            // Throttling runs on the caller's own properties before merging, so only
            // caller-supplied discriminators affect coalescing.
            if (!AllowEmit(eventName, properties)) return;

            var props = new Dictionary<string, object>
            {
                ["$os"] = "Windows",
                ["$os_version"] = Environment.OSVersion.VersionString,
                ["$app_version"] = AppVersion(),
                ["$lib"] = "terminaltags-windows",
                ["$lib_version"] = AppVersion(),
                ["app_slug"] = "terminaltags",
                ["platform"] = "windows",
                ["version"] = AppVersion(),
                ["install_id"] = StableInstallId(),
            };

            if (properties != null)
            {
                // Caller values are written after the defaults, so a caller key such as "version"
                // overrides the standard one.
                foreach (var kvp in properties) props[kvp.Key] = kvp.Value;
            }

            // Written last, so it always reflects the authenticated account even if a caller
            // passed the same key.
            if (!string.IsNullOrWhiteSpace(authenticatedAccountId))
            {
                props["bravely_account_id"] = authenticatedAccountId;
            }

            // PostHog system events like $identify keep their name; others get the app prefix,
            // e.g. tag_created becomes terminaltags_tag_created.
            var finalEvent = eventName.StartsWith("$", StringComparison.Ordinal)
                ? eventName
                : $"terminaltags_{eventName}";

            var payload = new Dictionary<string, object>
            {
                ["api_key"] = ApiKey,
                ["event"] = finalEvent,
                ["distinct_id"] = distinctId,
                ["properties"] = props,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var body = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(CaptureEndpoint, content);
                }
                catch (Exception)
                {
                    // Silent failure by design.
                }
            });
            // Runs only after the throttle accepted the event, so a dropped event is never
            // mirrored either; the mirror gets the unprefixed name and the merged properties.
            MirrorNativeFunnelEvent(eventName, distinctId, props);
        }

        /// <summary>
        /// Returns true when the event may be sent, consuming one budget token and recording the
        /// key. $-events and NeverDropEvents bypass both checks and use no token.
        /// </summary>
        private bool AllowEmit(string eventName, Dictionary<string, object>? properties)
        {
            if (eventName.StartsWith("$", StringComparison.Ordinal)) return true;
            if (NeverDropEvents.Contains(eventName)) return true;

            var key = eventName;
            if (properties != null)
            {
                // Discriminators are appended in array order, so the key is the same regardless of
                // dictionary order; e.g. slot_selected with slot=3 and source=menu gives
                // "slot_selected|slot=3|source=menu".
                foreach (var discriminator in CoalesceDiscriminators)
                {
                    if (properties.TryGetValue(discriminator, out var value) && value != null)
                    {
                        key += $"|{discriminator}={value}";
                    }
                }
            }

            lock (_throttleLock)
            {
                var now = DateTime.UtcNow;
                var elapsed = now - _budgetLastRefillUtc;
                // If the clock moved backwards, the refill is skipped and the timestamp is kept,
                // so no tokens are lost or created.
                if (elapsed > TimeSpan.Zero)
                {
                    // Fractional refill, capped at BudgetMax; e.g. 6.5 tokens plus 900ms elapsed
                    // gives 9.5.
                    _budgetTokens = Math.Min(BudgetMax, _budgetTokens + elapsed.TotalMilliseconds / BudgetRefill.TotalMilliseconds);
                    _budgetLastRefillUtc = now;
                }

                // The coalescing check comes before the budget check, so a duplicate is dropped
                // without spending a token.
                if (_lastEmitByName.TryGetValue(key, out var lastEmit) && now - lastEmit < CoalesceWindow) return false;
                if (_budgetTokens < 1) return false;

                _budgetTokens--;
                _lastEmitByName[key] = now;

                // Pruning only starts past 256 keys and removes entries at least 60 seconds old;
                // if every key is recent, nothing is removed and the map keeps growing.
                if (_lastEmitByName.Count > 256)
                {
                    var stale = _lastEmitByName
                        .Where(kvp => now - kvp.Value >= CoalesceWindow)
                        .Select(kvp => kvp.Key)
                        .ToList();
                    foreach (var staleKey in stale) _lastEmitByName.Remove(staleKey);
                }
                return true;
            }
        }

        /// <summary>
        /// Posts funnel events to the identity service with app and install metadata and the full
        /// merged properties; other event names return without sending.
        /// </summary>
        private void MirrorNativeFunnelEvent(string eventName, string distinctId, Dictionary<string, object> properties)
        {
            if (!NativeFunnelEvents.Contains(eventName)) return;
            var deviceId = ActivationService.Instance.DeviceId;
            var payload = new Dictionary<string, object?>
            {
                ["app_slug"] = "terminaltags",
                ["platform"] = "windows",
                ["event"] = eventName,
                ["distinct_id"] = distinctId,
                ["app_version"] = AppVersion(),
                ["install_channel"] = "velopack",
                ["install_id"] = StableInstallId(),
                ["device_id"] = deviceId,
                ["properties"] = properties,
            };
            // A non-blank string slot is also copied to the top level of the payload; non-string
            // slot values stay only inside properties.
            if (properties.TryGetValue("slot", out var slot) && slot is string slotString && !string.IsNullOrWhiteSpace(slotString))
            {
                payload["slot"] = slotString;
            }

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var body = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var request = new HttpRequestMessage(HttpMethod.Post, "https://identity.vendor.example/api/app-events") { Content = content };
                    // Attaches the activation service's authorization to the request when it can.
                    ActivationService.Instance.TryApplyAuthorization(request);
                    using var response = await _httpClient.SendAsync(request);
                }
                catch (Exception)
                {
                    // Telemetry mirroring must never affect UX or checkout.
                }
            });
        }

        /// <summary>
        /// Returns the account ID only when signed in and the ID starts with "ba_"; otherwise null,
        /// which makes Capture fall back to the device ID.
        /// </summary>
        private static string? AuthenticatedAccountId()
        {
            var accountId = ActivationService.Instance.BravelyAccountId;
            if (!ActivationService.Instance.IsSignedIn
                || string.IsNullOrWhiteSpace(accountId)
                || !accountId.StartsWith("ba_", StringComparison.Ordinal)) return null;
            return accountId;
        }

        private static string StableInstallId()
        {
            try
            {
                // Prefers the install ID from the application's account observer, using the device
                // ID when that is blank or unavailable.
                var fromAccount = (System.Windows.Application.Current as App)?.BravelyAccountObserver?.InstallId;
                return string.IsNullOrWhiteSpace(fromAccount) ? ActivationService.Instance.DeviceId : fromAccount;
            }
            catch { return ActivationService.Instance.DeviceId; }
        }

        /// <summary>
        /// The assembly version, with "1.0.0" as the fallback.
        /// </summary>
        private static string AppVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }
    }
}
