using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TerminalTags.Diagnostics;

namespace TerminalTags.Services;

public sealed class AnalyticsService
{
    // Mirror events are sent from the app to the shared identity Worker, which owns
    // the cross-app analytics contract and its PostHog destination. Direct PostHog
    // capture remains as a compatibility path, so every app shares one taxonomy and
    // one place to change it.
    // TERMINALTAGS_SERVICE_URL points the mirror and the capture host at one other server (a local stand-in).
    internal static readonly string? ServiceUrl = Environment.GetEnvironmentVariable("TERMINALTAGS_SERVICE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : null;
    private static readonly string AppEventsEndpoint = (ServiceUrl ?? "https://identity.vendor.example") + "/api/app-events";

    /// <summary>Whether a logical event has a counterpart in the identity analytics contract.</summary>
    public static bool IsMirrored(string logicalEvent) =>
        MirroredEvents.Contains(logicalEvent);

    private readonly string apiKey;
    private readonly string host;
    private readonly string deviceId;
    private string bravelyAccountId;
    private readonly bool envOptedOut;
    /// <summary>
    /// Volatile so that a revocation made through SetConsent on one thread is seen by Track calls
    /// on other threads.
    /// </summary>
    private volatile bool consentGranted = true; // asked-and-declined is the only thing that turns this off
    /// <summary>
    /// One client is shared by every instance and every send.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// These are logical names without the terminaltags_ prefix, matched case-sensitively.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(StringComparer.Ordinal)
    {
        "app_first_opened",
        "app_updated",
        "account_linked",
        "subscription_activated",
        "subscription_restored",
        "checkout_activation_delayed"
    };

    public AnalyticsService(string apiKey, string host)
    {
        // Null becomes empty so that IsPlaceholder treats a missing key as unset.
        this.apiKey = apiKey ?? string.Empty;
        // A blank host falls back to the default. A trailing slash is trimmed so the capture URL
        // does not end up with a double slash.
        this.host = ServiceUrl ?? (string.IsNullOrWhiteSpace(host) ? "https://us.i.posthog.com" : host.TrimEnd('/'));
        deviceId = ResolveDeviceId();

        var envValue = Environment.GetEnvironmentVariable("TERMINALTAGS_TELEMETRY");
        // Only these values opt out, after trimming and lowercasing. " OFF " disables telemetry,
        // while an unset variable or "1" leaves it on.
        envOptedOut = envValue != null &&
            envValue.Trim().ToLowerInvariant() is "0" or "false" or "off" or "no";
    }

    /// <summary>
    /// Anonymous product analytics reach the shared identity contract, which currently
    /// relays it to PostHog. They can be disabled at any time with
    /// <c>TERMINALTAGS_TELEMETRY=off</c>. True only when a real key is baked into this
    /// build AND the environment variable has not opted out AND consent has not been
    /// revoked — all must hold to track.
    /// </summary>
    public bool IsEnabled =>
        !IsPlaceholder(apiKey) &&
        !envOptedOut &&
        consentGranted;

    /// <summary>
    /// What actually gates egress: the environment variable can only ever switch
    /// telemetry OFF, and the in-app consent decision is the other half of the same
    /// door. Grant is the default (that is the whole point of an asked-and-declined
    /// model); <see cref="SetConsent"/> is how a user revokes it without restarting.
    /// </summary>
    private bool ConsentAllowsSending => !envOptedOut && consentGranted;

    /// <summary>Records the in-app consent decision.</summary>
    public void SetConsent(bool granted)
    {
        consentGranted = granted;
    }

    /// <summary>Stable anonymous id for this device (persisted under the config dir).</summary>
    public string DeviceId => deviceId;

    /// <summary>
    /// Ties the device id to the central account once signed in, so funnel
    /// events correlate with the account row in the shared identity database.
    /// </summary>
    public void Identify(string bravelyAccountId)
    {
        // Blank ids are ignored, so events never switch to an empty distinct id.
        if (string.IsNullOrWhiteSpace(bravelyAccountId)) return;
        this.bravelyAccountId = bravelyAccountId;
        // This goes straight to Capture, so it is gated by IsEnabled and never mirrored.
        Capture("$identify", bravelyAccountId, new Dictionary<string, object>
        {
            ["$anon_distinct_id"] = deviceId,
        });
    }

    /// <summary>
    /// Records an event under the signed-in account when there is one,
    /// otherwise under the anonymous device id, then mirrors vocabulary events to the
    /// identity Worker (which relays them to the shared PostHog destination).
    /// </summary>
    public void Track(string eventName, IDictionary<string, object> properties = null)
    {
        if (!ConsentAllowsSending) return;

        // "terminaltags_app_updated" gives the logical name "app_updated" and keeps its PostHog
        // name. "account_linked" is sent to PostHog as "terminaltags_account_linked". Names
        // starting with "$" are kept as they are.
        string logical = eventName.StartsWith("terminaltags_", StringComparison.Ordinal)
            ? eventName["terminaltags_".Length..]
            : eventName;
        string posthogEventName = eventName.StartsWith("terminaltags_", StringComparison.Ordinal) ||
                                  eventName.StartsWith("$", StringComparison.Ordinal)
            ? eventName
            : "terminaltags_" + eventName;

        // The account id replaces the device id once Identify has run.
        string distinctId = bravelyAccountId ?? deviceId;
        Capture(posthogEventName, distinctId, properties);

        // Events starting with "$" go to PostHog only and are never mirrored.
        if (!eventName.StartsWith("$", StringComparison.Ordinal))
            MirrorToIdentity(logical, distinctId, properties);
    }

    private void MirrorToIdentity(
        string logicalEvent,
        string distinctId,
        IDictionary<string, object> properties)
    {
        // Mirroring checks consent but not the API key, so it still runs in a build whose capture
        // key is a placeholder.
        if (!ConsentAllowsSending || !MirroredEvents.Contains(logicalEvent)) return;

        // Read once here so the payload carries the account as it was when Track was called.
        string account = bravelyAccountId;

        Task.Run(async () =>
        {
            try
            {
                var mergedProperties = new Dictionary<string, object>
                {
                    ["app_slug"] = "terminaltags",
                    ["platform"] = "linux",
                    ["app_version"] = Constants.Version,
                    ["install_channel"] = "velopack",
                    ["install_id"] = deviceId,
                    ["device_id"] = deviceId,
                };
                if (!string.IsNullOrEmpty(account))
                    mergedProperties["bravely_account_id"] = account;
                // Caller properties override the defaults above when keys collide.
                if (properties != null)
                    foreach (KeyValuePair<string, object> pair in properties)
                        mergedProperties[pair.Key] = pair.Value;

                // The identity fields appear both at the top level and inside properties.
                var json = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["app_slug"] = "terminaltags",
                    ["platform"] = "linux",
                    ["event"] = logicalEvent,
                    ["distinct_id"] = distinctId,
                    ["app_version"] = Constants.Version,
                    ["install_channel"] = "velopack",
                    ["install_id"] = deviceId,
                    ["device_id"] = deviceId,
                    ["properties"] = mergedProperties,
                });

                using var request = new HttpRequestMessage(HttpMethod.Post, AppEventsEndpoint);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                _ = response.IsSuccessStatusCode; // telemetry: fire and forget
            }
            catch
            {
                // Never crash the app over telemetry.
            }
        });
    }

    private void Capture(string eventName, string distinctId, IDictionary<string, object> properties)
    {
        if (!IsEnabled) return;

        Task.Run(async () =>
        {
            try
            {
                var merged = new Dictionary<string, object>
                {
                    ["$lib"] = "terminaltags-linux",
                    ["app"] = "terminaltags",
                    ["platform"] = "linux",
                    ["version"] = Constants.Version,
                    ["install_id"] = deviceId,
                };
                if (bravelyAccountId != null) merged["bravely_account_id"] = bravelyAccountId;
                if (properties != null)
                    foreach (var kv in properties) merged[kv.Key] = kv.Value;

                // @event serializes as "event"; these member names become the capture payload's
                // field names.
                var json = JsonSerializer.Serialize(new
                {
                    api_key = apiKey,
                    @event = eventName,
                    distinct_id = distinctId,
                    properties = merged,
                });

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync($"{host}/capture/", content).ConfigureAwait(false);
                _ = response.IsSuccessStatusCode; // telemetry: fire and forget
            }
            catch
            {
                // Never crash the app over telemetry.
            }
        });
    }

    private static string ResolveDeviceId()
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            string file = Path.Combine(Constants.ConfigDir, "device-id");
            if (File.Exists(file))
            {
                string existing = File.ReadAllText(file).Trim();
                // Only an id with the dev_ prefix is reused. An empty or edited file is
                // overwritten with a new id.
                if (existing.StartsWith("dev_", StringComparison.Ordinal)) return existing;
            }

            string generated = "dev_" + Guid.NewGuid().ToString("N");
            File.WriteAllText(file, generated);
            return generated;
        }
        catch
        {
            // If the config dir cannot be read or written, each launch gets a new id, so events
            // from this device no longer correlate across runs.
            return "dev_" + Guid.NewGuid().ToString("N");
        }
    }

    private static bool IsPlaceholder(string value)
    {
        // The match is case-insensitive, so a key containing "replace_" or "your_" also counts as
        // unset.
        return string.IsNullOrWhiteSpace(value) ||
               value.Contains("REPLACE_", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
    }
}
