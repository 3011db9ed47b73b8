/*
 * Every identity API call takes one path: a public method builds its JSON body, path and request
 * class and hands them to SendAsync, which adds the version, request-class, Authorization and DPoP
 * headers, sends, and parses the reply. SendAsync reads the server's version policy from each
 * response before it checks the status. It then turns a non-2xx status, a literal null body or an
 * unreadable body into BravelyApiException. Some methods map wire records onto result types, and
 * ConsumeClaimAsync turns most client errors into a not-bound result instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BravelyAccount.Internal;

/// <summary>
/// HTTP client of the identity API at BravelyConfig.IdentityUrl. Signed-in calls send
/// "Authorization: DPoP &lt;session token&gt;" with a DPoP proof; every call sends the library and
/// client versions, and a server that answers X-Bravely-Lib-Status reports a version policy.
/// A non-2xx answer throws BravelyApiException with the body's "error" and "message".
/// </summary>
internal sealed class AuthClient
{
    // Every path of the identity API, in one place.
    internal const string ExchangePath = "/api/app-sessions/exchange";
    internal const string RefreshPath = "/api/app-sessions/refresh";
    internal const string WhoamiPath = "/api/whoami";
    internal const string EntitlementsPath = "/api/entitlements";
    internal const string AccountEntitlementsPath = "/api/account/entitlements";
    internal const string TrialStartPath = "/api/trial/start";
    internal const string TrialExtendPath = "/api/trial/extend";
    internal const string ClaimConsumePath = "/api/claims/consume";
    internal const string CheckoutPath = "/api/checkout/sessions";
    internal const string PortalPath = "/api/subscription/portal";
    internal const string AppDataTokenPath = "/api/app-data/token";
    internal const string InstallTokensPath = "/api/install-tokens";
    internal const string InstallTokensRevokePath = "/api/install-tokens/revoke";

    /// <summary>
    /// IdentityThrottleHandler reads this same header name to decide whether a request may open or
    /// wait on its throttle window, so the two must stay in step.
    /// </summary>
    internal const string RequestClassHeader = "X-Bravely-Request-Class";

    /// <summary>
    /// All bodies are written and read through this source-generated context, so every type sent or
    /// parsed needs an entry in it.
    /// </summary>
    private static readonly AuthClientJsonContext Json = AuthClientJsonContext.Default;

    private readonly HttpClient http;
    private readonly BravelyConfig config;
    /// <summary>
    /// When null, ReadVersionPolicy returns at once, so the lib-status header is neither logged nor
    /// reported.
    /// </summary>
    private readonly Action<LibVersionPolicy>? onDeprecation;
    /// <summary>
    /// With a signer, the session token goes out under the DPoP scheme and every request carries a
    /// proof, even one with no token. Without a signer, the token is sent as Bearer and no proof is
    /// attached.
    /// </summary>
    private readonly DPoPSigner? signer;
    private readonly IBravelyAccountLogger logger;

    public AuthClient(HttpClient http, BravelyConfig config, Action<LibVersionPolicy>? onDeprecation = null,
        DPoPSigner? signer = null, IBravelyAccountLogger? logger = null)
    {
        this.http = http;
        this.config = config;
        this.onDeprecation = onDeprecation;
        this.signer = signer;
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
    }

    /// <summary>
    /// No session token is sent here. A null installId is left out of the JSON by ExchangeRequest's
    /// attribute rather than sent as null.
    /// </summary>
    public Task<BasResponse> ExchangeAuthCodeAsync(string code, string codeVerifier, CancellationToken ct, string redirectUri, string? installId) =>
        SendAsync(HttpMethod.Post, ExchangePath, null,
            Body(new ExchangeRequest(code, codeVerifier, redirectUri, config.ClientId, config.AppSlug, installId), Json.ExchangeRequest),
            Json.BasResponse, IdentityRequestClass.Steady, ct);

    public Task<BasResponse> RefreshAsync(string? refreshToken, CancellationToken ct)
    {
        // A missing or empty token fails locally with 401 invalid_grant, and no request is made.
        if (string.IsNullOrEmpty(refreshToken))
            throw new BravelyApiException(401, "invalid_grant", "No refresh token is stored.");
        return SendAsync(HttpMethod.Post, RefreshPath, null,
            Body(new RefreshRequest(refreshToken, config.AppSlug), Json.RefreshRequest),
            Json.BasResponse, IdentityRequestClass.AuthRecovery, ct);
    }

    public Task<BravelyAccount> WhoamiAsync(string bas, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, WhoamiPath, bas, null, Json.BravelyAccount, IdentityRequestClass.Steady, ct);

    /// <summary>
    /// The app slug is escaped into the query string. A null bas sends no Authorization header. The
    /// confirmation flag changes only the request-class header, not the request itself.
    /// </summary>
    public Task<EntitlementSnapshot> GetEntitlementsAsync(string? bas, CancellationToken ct, bool confirmation = false) =>
        SendAsync(HttpMethod.Get, EntitlementsPath + "?app_slug=" + Uri.EscapeDataString(config.AppSlug), bas, null,
            Json.EntitlementSnapshot, confirmation ? IdentityRequestClass.Confirmation : IdentityRequestClass.Steady, ct);

    public Task<AccountEntitlements> GetAccountEntitlementsAsync(string bas, CancellationToken ct, bool confirmation = false) =>
        SendAsync(HttpMethod.Get, AccountEntitlementsPath, bas, null,
            Json.AccountEntitlements, confirmation ? IdentityRequestClass.Confirmation : IdentityRequestClass.Steady, ct);

    /// <summary>
    /// Only the token string is returned; the rest of the response record is dropped.
    /// </summary>
    public async Task<string> GetAppDataTokenAsync(string bas, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Post, AppDataTokenPath, bas, Body(new AppDataTokenRequest(config.AppSlug), Json.AppDataTokenRequest),
            Json.AppDataTokenResponse, IdentityRequestClass.Steady, ct).ConfigureAwait(false)).Token;

    /// <summary>A reply without ok (the trial was granted before, or is refused) carries its status.</summary>
    public async Task<TrialGrantResult> StartTrialAsync(string bas, string idempotencyKey, string platform, CancellationToken ct)
    {
        var wire = await SendAsync(HttpMethod.Post, TrialStartPath, bas,
            Body(new StartTrialRequest(config.AppSlug, idempotencyKey, platform), Json.StartTrialRequest),
            Json.TrialGrantWire, IdentityRequestClass.Steady, ct).ConfigureAwait(false);
        // For example, a reply with ok false, no status and error "trial_used" gives
        // AlreadyGranted("trial_used"). With neither status nor error, the status becomes
        // "not_granted".
        return wire.Ok
            ? TrialGrantResult.NewlyGranted(wire.Entitlement, wire.ExpiresAt)
            : TrialGrantResult.AlreadyGranted(wire.Status ?? wire.Error ?? "not_granted", wire.ExpiresAt);
    }

    /// <summary>A reply that carries an error is a refusal, the error its reason.</summary>
    public async Task<TrialExtensionResult> ExtendTrialAsync(string bas, string idempotencyKey, string platform, CancellationToken ct)
    {
        var wire = await SendAsync(HttpMethod.Post, TrialExtendPath, bas,
            Body(new ExtendTrialRequest(config.AppSlug, idempotencyKey, platform), Json.ExtendTrialRequest),
            Json.TrialEnvelopeWire, IdentityRequestClass.Steady, ct).ConfigureAwait(false);
        // A missing error and an empty error both count as granted.
        return string.IsNullOrEmpty(wire.Error)
            ? TrialExtensionResult.Granted(wire.Trial, wire.ActiveEntitlements)
            : TrialExtensionResult.Refused(wire.Error, wire.Trial, wire.ActiveEntitlements);
    }

    /// <summary>A 4xx other than 401 is an unbound claim, its "error" the reason.</summary>
    public async Task<ClaimConsumeResult> ConsumeClaimAsync(string bas, string claimToken, CancellationToken ct)
    {
        // A 401, 408 or 429 and any 5xx still throw from here. A 429 can also come from the
        // throttle handler without the server being reached.
        try
        {
            var wire = await SendAsync(HttpMethod.Post, ClaimConsumePath, bas,
                Body(new ClaimConsumeRequest(claimToken), Json.ClaimConsumeRequest),
                Json.ClaimConsumeWire, IdentityRequestClass.Steady, ct).ConfigureAwait(false);
            // A reply without a TaldaToId counts as not bound even when it carries a status, which
            // then falls back to "not_bound" if null.
            return string.IsNullOrEmpty(wire.TaldaToId)
                ? ClaimConsumeResult.NotBound(wire.Status ?? "not_bound")
                : ClaimConsumeResult.BoundResult(wire.Status, wire.TaldaToId);
        }
        catch (BravelyApiException ex) when (ex.StatusCode is >= 400 and < 500 and not 401 and not 408 and not 429)
        {
            // For example, a 404 whose body has error "claim_expired" gives
            // NotBound("claim_expired"). A 4xx body without an error gives "not_bound".
            return ClaimConsumeResult.NotBound(ex.ServerError ?? "not_bound");
        }
    }

    public Task<CheckoutSessionResponse> CreateCheckoutSessionAsync(string bas, PaddlePlan plan, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, CheckoutPath, bas, Body(new CheckoutRequest(config.AppSlug, plan.Plan), Json.CheckoutRequest),
            Json.CheckoutSessionResponse, IdentityRequestClass.Steady, ct);

    public Task<SubscriptionPortalResponse> CreateSubscriptionPortalSessionAsync(string bas, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, PortalPath, bas, Body(new SubscriptionPortalRequest(config.AppSlug), Json.SubscriptionPortalRequest),
            Json.SubscriptionPortalResponse, IdentityRequestClass.Steady, ct);

    public async Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(string bas, int? expiresInMinutes, int? maxUses, string? label, CancellationToken ct)
    {
        var wire = await SendAsync(HttpMethod.Post, InstallTokensPath, bas,
            Body(new CreateCodeRequest(expiresInMinutes, maxUses, label), Json.CreateCodeRequest),
            Json.CreateCodeResponse, IdentityRequestClass.Steady, ct).ConfigureAwait(false);
        // Only the code and its expiry are kept from the response.
        return new BravelyCreatedInstallToken(wire.Code, wire.ExpiresAt);
    }

    /// <summary>
    /// A reply whose tokens field is missing or null yields an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(string bas, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, InstallTokensPath, bas, null, Json.InstallTokenListWire, IdentityRequestClass.Steady, ct)
            .ConfigureAwait(false)).Tokens ?? Array.Empty<BravelyInstallTokenSummary>();

    /// <summary>A null id revokes every token of the account. Returns how many were revoked.</summary>
    public async Task<int> RevokeInstallTokensAsync(string bas, string? id, CancellationToken ct) =>
        (await SendAsync(HttpMethod.Post, InstallTokensRevokePath, bas,
            Body(new RevokeInstallTokenRequest(id, id == null ? true : null), Json.RevokeInstallTokenRequest),
            Json.RevokeInstallTokenResponse, IdentityRequestClass.Steady, ct).ConfigureAwait(false)).Revoked ?? 0;

    private static HttpContent Body<T>(T body, JsonTypeInfo<T> info)
    {
        // The body is serialized in full up front, so a serialization error surfaces before any
        // request is built.
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, info));
        // ByteArrayContent carries no content type of its own, so the JSON type is set here
        // explicitly.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return content;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string pathAndQuery, string? bas, HttpContent? content,
        JsonTypeInfo<T> responseInfo, IdentityRequestClass requestClass, CancellationToken ct)
    {
        // The leading slash drops any path on IdentityUrl, as OAuthClient does for the authority.
        var uri = new Uri(config.IdentityUrl, pathAndQuery);
        // Disposing the request also disposes the content built by Body, so that content must not
        // be reused after the call.
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Header values are added without validation, so version strings are sent as they stand
        // rather than parsed by HttpClient.
        request.Headers.TryAddWithoutValidation("X-Bravely-Lib-Version", config.LibVersion);
        request.Headers.TryAddWithoutValidation("X-Bravely-Client-Version", config.ClientVersion);
        request.Headers.TryAddWithoutValidation(RequestClassHeader, requestClass.ToHeaderValue());
        if (bas != null)
            request.Headers.Authorization = new AuthenticationHeaderValue(signer != null ? "DPoP" : "Bearer", bas);
        // The proof is built from this exact method and URI, together with the token when one is
        // sent.
        if (signer != null)
            request.Headers.TryAddWithoutValidation("DPoP", signer.CreateProof(method, uri, bas));

        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // The version policy is read before the status check, so a deprecation notice arrives even
        // on failing responses.
        ReadVersionPolicy(response);
        // The whole body is read first, so it can be parsed either as an error body or as the
        // expected reply.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        int status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            ErrorBody? error = null;
            // An error body that is not JSON is ignored; the exception then carries the status and
            // a generated message.
            try { error = JsonSerializer.Deserialize(bytes, Json.ErrorBody); }
            catch (JsonException) { }
            // For example, a 503 with an HTML body on whoami throws status 503, a null server
            // error, and the message "GET /api/whoami answered 503.".
            throw new BravelyApiException(status, error?.Error, error?.Message ?? $"{method} {uri.AbsolutePath} answered {status}.");
        }
        try
        {
            // Deserialize returns null only when the body is the literal JSON null, which is
            // reported as empty_body with the status kept.
            return JsonSerializer.Deserialize(bytes, responseInfo)
                ?? throw new BravelyApiException(status, "empty_body", $"{method} {uri.AbsolutePath} answered no body.");
        }
        catch (JsonException ex)
        {
            // This catch also covers a missing required member in a record such as BasResponse,
            // and the parser's exception is kept as the inner one.
            throw new BravelyApiException(status, "malformed_body", $"{method} {uri.AbsolutePath} answered an unreadable body.", ex);
        }
    }

    private void ReadVersionPolicy(HttpResponseMessage response)
    {
        // Only the first value of the header is used.
        if (onDeprecation == null || !response.Headers.TryGetValues("X-Bravely-Lib-Status", out var statuses))
            return;
        var status = statuses.FirstOrDefault();
        // An empty status, or "ok" in any letter case, means no policy needs reporting.
        if (string.IsNullOrEmpty(status) || string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            return;
        // The minimum is null in the callback when the header is absent, but the log field records
        // it as an empty string.
        var minimum = response.Headers.TryGetValues("X-Bravely-Lib-Min-Version", out var mins) ? mins.FirstOrDefault() : null;
        // The warning is logged first, and onDeprecation is then called with the status and
        // minimum.
        BravelyLog.Event(logger, BravelyLogLevel.Warning, "identity.lib_version_policy",
            new Dictionary<string, string>(StringComparer.Ordinal) { ["status"] = status, ["minimum"] = minimum ?? string.Empty });
        onDeprecation(new LibVersionPolicy(status, minimum));
    }
}
