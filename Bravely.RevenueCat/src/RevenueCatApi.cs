/*
 * Wraps two RevenueCat calls, fetching a subscriber and moving one app user id to another, and
 * turns each answer into a CustomerInfo. Both public methods build a path and an optional JSON
 * body for SendAsync. SendAsync adds the bearer key, sends the request and maps failures to
 * RevenueCatApiException, with status 0 for transport errors and the HTTP status otherwise. A
 * successful body goes through Parse, which rates each entitlement against the server's
 * request_date. Redacted breadcrumbs go to the optional log sink.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bravely.RevenueCat.Internals;

namespace Bravely.RevenueCat;

/// <summary>
/// The RC REST v1 calls the client makes: <c>GET /subscribers/{app_user_id}</c> and
/// <c>POST /subscribers/identify</c>. Errors surface as <see cref="RevenueCatApiException"/>.
/// </summary>
internal sealed class RevenueCatApi
{
    private readonly HttpClient _http;
    private readonly string _key;
    private readonly string _baseUrl;
    private readonly RevenueCatLog? _log;

    public RevenueCatApi(HttpClient http, string key, string baseUrl, RevenueCatLog? log)
    {
        _http = http;
        _key = key;
        // Trailing slashes are cut so that a base ending in '/' joined to a path starting with '/'
        // gives no double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _log = log;
    }

    /// <summary>
    /// Escaping keeps characters such as '/' or spaces inside one path segment, so they cannot
    /// change the route.
    /// </summary>
    public Task<CustomerInfo> GetSubscriberAsync(string appUserId, CancellationToken ct)
        => SendAsync(HttpMethod.Get, "/subscribers/" + Uri.EscapeDataString(appUserId), null, ct);

    public Task<CustomerInfo> IdentifyAsync(string currentAppUserId, string newAppUserId, CancellationToken ct)
    {
        // JsonObject writes both ids with JSON escaping, so a quote inside an id cannot break the
        // body.
        var body = new JsonObject
        {
            ["app_user_id"] = currentAppUserId,
            ["new_app_user_id"] = newAppUserId
        };
        return SendAsync(HttpMethod.Post, "/subscribers/identify", body.ToJsonString(), ct);
    }

    private async Task<CustomerInfo> SendAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (json is not null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // Caller cancellation passes through unchanged. A TaskCanceledException while the token is
        // not cancelled is an HttpClient timeout, and it becomes a status-0
        // RevenueCatApiException, as network errors do.
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            Log(RevenueCatLogLevel.Warning, "RevenueCat transport failure", ("error", LogRedaction.RedactAndTruncate(ex.Message)));
            throw new RevenueCatApiException(0, "RevenueCat request failed: " + LogRedaction.RedactAndTruncate(ex.Message), ex);
        }

        using (response)
        {
            // The body is read before the status is checked, so a refusal can still report its
            // redacted text.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var requestId = response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null;
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                // For example, 404 gives SubscriberNotFound, 429 and 503 both give RateLimited,
                // and 401 gives Http.
                var kind = response.StatusCode == HttpStatusCode.NotFound ? RevenueCatApiErrorKind.SubscriberNotFound
                    : status == 429 || status >= 500 ? RevenueCatApiErrorKind.RateLimited
                    : RevenueCatApiErrorKind.Http;
                var detail = LogRedaction.RedactAndTruncate(text);
                Log(RevenueCatLogLevel.Warning, "RevenueCat request refused",
                    ("status", status.ToString(CultureInfo.InvariantCulture)), ("body", detail));
                throw new RevenueCatApiException(status, kind, $"RevenueCat answered {status}: {detail}", requestId);
            }

            try
            {
                // A wrong value type from GetValue throws InvalidOperationException and a bad date
                // throws FormatException; both become the same exception, carrying the success
                // status.
                return Parse(text);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                throw new RevenueCatApiException(status, "RevenueCat answer could not be read.", ex);
            }
        }
    }

    private static CustomerInfo Parse(string text)
    {
        var root = JsonNode.Parse(text) ?? throw new JsonException("empty body");
        var subscriber = root["subscriber"] ?? throw new JsonException("no subscriber");
        // Judging activity against the server's request_date keeps a wrong local clock from
        // flipping entitlements. Local UTC time is used only when that field is missing.
        var requestDate = ReadDate(root["request_date"]) ?? DateTimeOffset.UtcNow;
        var entitlements = new Dictionary<string, EntitlementInfo>(StringComparer.Ordinal);
        if (subscriber["entitlements"] is JsonObject ents)
        {
            foreach (var (key, node) in ents)
            {
                // A null entitlement node also gives a null expiry, so it counts as active, with
                // an empty product id.
                var expires = ReadDate(node?["expires_date"]);
                // A null expiry is a lifetime entitlement; otherwise it is active until it lapses.
                var active = expires is null || expires > requestDate;
                entitlements[key] = new EntitlementInfo(key, active, expires,
                    node?["product_identifier"]?.GetValue<string>() ?? string.Empty);
            }
        }
        return new CustomerInfo(subscriber["original_app_user_id"]?.GetValue<string>() ?? string.Empty,
            entitlements, requestDate);
    }

    /// <summary>
    /// A date string with no offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonNode? node)
        => node is null ? null : DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// With no sink, nothing is built; the field pairs become an ordinal dictionary for the
    /// delegate.
    /// </summary>
    private void Log(RevenueCatLogLevel level, string message, params (string Key, string Value)[] fields)
        => _log?.Invoke(level, message, fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal));
}
