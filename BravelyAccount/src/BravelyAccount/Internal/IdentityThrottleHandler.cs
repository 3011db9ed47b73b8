/*
 * One window is shared by every request passing through this handler instance. It is stored as UTC
 * ticks and read and written with Interlocked, so concurrent requests need no lock. Each request's
 * class comes from the header AuthClient sets, and only classes for which AffectsCircuitBreaker
 * holds ever check or move the window.
 */
using System.Net;

namespace BravelyAccount.Internal;

/// <summary>
/// Honours the identity API's throttling: after a 429 or 503 the Retry-After window is kept, and
/// requests of a class that affects the breaker are answered 429 locally until it ends instead of
/// reaching the server again. Telemetry neither opens nor waits on the window.
/// </summary>
internal sealed class IdentityThrottleHandler : DelegatingHandler
{
    /// <summary>
    /// This is used when a 429 or 503 carries no Retry-After header.
    /// </summary>
    private static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(5);

    private readonly IBravelyAccountLogger logger;
    private readonly TimeProvider clock;
    /// <summary>
    /// Every window is clamped to this cap, five minutes by default.
    /// </summary>
    private readonly TimeSpan maxRetryAfter;
    /// <summary>
    /// Starts at zero, a moment long past, so nothing is blocked until a throttled reply arrives.
    /// </summary>
    private long blockedUntilTicks;

    public IdentityThrottleHandler(IBravelyAccountLogger? logger = null, TimeProvider? clock = null, TimeSpan? maxRetryAfter = null)
    {
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
        this.clock = clock ?? TimeProvider.System;
        this.maxRetryAfter = maxRetryAfter ?? TimeSpan.FromMinutes(5);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var requestClass = IdentityRequestClassExtensions.Parse(
            request.Headers.TryGetValues(AuthClient.RequestClassHeader, out var values) ? values.FirstOrDefault() : null);
        var now = clock.GetUtcNow();
        var blockedUntil = new DateTimeOffset(Interlocked.Read(ref blockedUntilTicks), TimeSpan.Zero);
        if (requestClass.AffectsCircuitBreaker() && blockedUntil > now)
        {
            var local = new HttpResponseMessage(HttpStatusCode.TooManyRequests) { RequestMessage = request };
            // The local 429 never reaches the inner handler. For example, a window ending in 3 s
            // answers with Retry-After 3 s.
            local.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(blockedUntil - now);
            return local;
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (requestClass.AffectsCircuitBreaker() &&
            response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            // A date-form Retry-After is turned into a span from now, and a date already past
            // becomes negative before the clamp.
            var retryAfter = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } date ? date - now : DefaultRetryAfter);
            // For example, Retry-After 600 s under the default cap gives 300 s, and a negative
            // span becomes 0.
            retryAfter = TimeSpan.FromTicks(Math.Clamp(retryAfter.Ticks, 0, maxRetryAfter.Ticks));
            // The window is overwritten, not extended, so a later, shorter Retry-After replaces a
            // longer one.
            Interlocked.Exchange(ref blockedUntilTicks, (now + retryAfter).UtcTicks);
            BravelyLog.Event(logger, BravelyLogLevel.Info, "identity.throttled", new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["endpoint"] = request.RequestUri?.AbsolutePath ?? string.Empty,
                ["status"] = ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["retry_after_s"] = ((int)retryAfter.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        // The server's own 429 or 503 is passed on unchanged to the caller.
        return response;
    }
}
