using System.Collections.Specialized;
using System.Web;
using BravelyAccount.Internal;
using Microsoft.Identity.Client;

namespace BravelyAccount;

/// <summary>
/// Authorization code captured by <see cref="OAuthClient.AuthorizeAsync"/>,
/// together with the PKCE verifier, the original state and the redirect URI
/// that was used.
/// </summary>
public sealed record AuthorizationCodeResult(string Code, string CodeVerifier, string State, Uri RedirectUri);

/// <summary>
/// Authorization Code + PKCE login flow with two transport choices:
/// <see cref="AuthScheme.MsalNoBroker"/> (system browser)
/// or <see cref="AuthScheme.Loopback"/> (raw <c>System.Net.HttpListener</c> on
/// <c>127.0.0.1:&lt;port&gt;/&lt;random&gt;/</c>).
/// </summary>
/// <remarks>
/// <see cref="AuthScheme.WebView2"/> is not handled by this lib; consumer apps
/// that take a WebView2 dependency wire it themselves.
/// </remarks>
public sealed class OAuthClient
{
    /// <summary>
    /// By default the listener waits 30 minutes for the browser redirect. After that, the expired
    /// page is served for 5 more minutes.
    /// </summary>
    internal static readonly TimeSpan DefaultLoopbackLifetime = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan DefaultExpiredGracePeriod = TimeSpan.FromMinutes(5);

    private readonly BravelyConfig config;
    private readonly Func<Uri, CancellationToken, Task> openBrowser;
    private readonly TimeSpan loopbackLifetime;
    private readonly TimeSpan expiredGracePeriod;
    private readonly IBravelyAccountLogger logger;

    public OAuthClient(
        BravelyConfig config,
        Func<Uri, CancellationToken, Task>? openBrowser = null,
        TimeSpan? loopbackLifetime = null,
        TimeSpan? expiredGracePeriod = null,
        IBravelyAccountLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        // Callers can inject the browser launcher; the default starts the platform's URL handler.
        this.openBrowser = openBrowser ?? DefaultOpenBrowser;
        this.loopbackLifetime = loopbackLifetime ?? DefaultLoopbackLifetime;
        this.expiredGracePeriod = expiredGracePeriod ?? DefaultExpiredGracePeriod;
        this.logger = logger ?? NullBravelyAccountLogger.Instance;
    }

    /// <summary>
    /// Social-provider hint passed to the authorize page's <c>?provider=</c>
    /// query parameter.
    /// </summary>
    /// <remarks>
    /// When omitted (<c>null</c>), no <c>provider</c> parameter is sent.
    /// </remarks>
    public enum ProviderHint
    {
        /// <summary>Sign in with Apple.</summary>
        Apple,
        /// <summary>Sign in with Google.</summary>
        Google,
        /// <summary>Email/password.</summary>
        Email,
    }

    /// <summary>
    /// Run the configured transport until a usable Authorization Code is captured.
    /// Caller is responsible for redeeming via
    /// <see cref="BravelyAccountClient.ExchangeCodeForSessionAsync"/>.
    /// </summary>
    /// <param name="ct">Cancellation token; signalling a cancellation throws
    /// <see cref="OperationCanceledException"/> (intentional cancel) rather than
    /// the loopback <c>loopback_expired</c> surface.</param>
    /// <param name="provider">Optional social-provider hint for the authorize
    /// page. <c>null</c> keeps the default experience.</param>
    /// <returns>The captured code + verifier and original state.</returns>
    public Task<AuthorizationCodeResult> AuthorizeAsync(
        CancellationToken ct = default,
        ProviderHint? provider = null)
    {
        // WebView2 and unknown schemes throw synchronously from this call, before any listener is
        // started, not from the returned task.
        return config.PreferredScheme switch
        {
            AuthScheme.MsalNoBroker => AuthorizeWithMsalAsync(ct, provider),
            AuthScheme.Loopback => AuthorizeWithLoopbackAsync(ct, provider),
            AuthScheme.WebView2 =>
                throw new NotSupportedException(
                    "WebView2 transport is wired in consumer apps that take a WebView2 dependency; this lib only orchestrates MSAL + loopback."),
            _ => throw new InvalidOperationException($"Unknown AuthScheme {config.PreferredScheme}"),
        };
    }

    private async Task<AuthorizationCodeResult> AuthorizeWithMsalAsync(CancellationToken ct,
        ProviderHint? provider = null)
    {
        // A fresh verifier, challenge and state are made on every attempt, so a retry never reuses
        // values from an earlier one.
        string verifier = PKCE.GenerateCodeVerifier(64);
        string challenge = PKCE.ComputeCodeChallenge(verifier);
        string state = PKCE.GenerateState(32);

        Uri authorize = new(config.AuthorityUrl, "/oauth/");
        PublicClientApplicationBuilder builder = PublicClientApplicationBuilder
            .Create(config.ClientId)
            .WithExperimentalFeatures(true)
            .WithAuthority(authorize, validateAuthority: false)
            .WithRedirectUri(config.RedirectUri.ToString())
            .WithClientName("BravelyAccount")
            .WithClientVersion(config.LibVersion);

        // WithBroker is looked up by reflection so the build does not depend
        // on the MSAL version exposing it.
        builder = TryDisableBroker(builder, logger);

        IPublicClientApplication pca = builder.Build();

        // The authorization code itself is captured on the loopback listener;
        // the browser is opened through openBrowser.
        return await CaptureAuthorizationCodeAsync(verifier, challenge, state, config.RedirectUri, ct, provider)
            .ConfigureAwait(false);
    }

    private Task<AuthorizationCodeResult> AuthorizeWithLoopbackAsync(CancellationToken ct,
        ProviderHint? provider = null)
    {
        string verifier = PKCE.GenerateCodeVerifier(64);
        string challenge = PKCE.ComputeCodeChallenge(verifier);
        string state = PKCE.GenerateState(32);
        return CaptureAuthorizationCodeAsync(verifier, challenge, state, config.RedirectUri, ct, provider);
    }

    /// <summary>
    /// Boot the loopback listener, open the browser at the authorize URL with
    /// the listener's redirect baked in, capture the callback, and hand the
    /// code back to the caller.
    /// </summary>
    private async Task<AuthorizationCodeResult> CaptureAuthorizationCodeAsync(
        string codeVerifier,
        string codeChallenge,
        string state,
        Uri redirectBase,
        CancellationToken ct,
        ProviderHint? provider = null)
    {
        // The listener is started before the browser opens, so the redirect target exists when the
        // browser arrives. The redirect sent uses the listener's random path, not the configured
        // one.
        LoopbackListener listener = LoopbackListener.Start(redirectBase, expiredGracePeriod);
        try
        {
            Uri authorizeWithRedirect = BuildAuthorizeUrl(codeChallenge, state, listener.RedirectUri, config, provider);
            // If opening the browser throws, the finally still disposes the listener.
            await openBrowser(authorizeWithRedirect, ct).ConfigureAwait(false);

            CallbackCapture capture = await listener
                .WaitForCallbackAsync(loopbackLifetime, ct)
                .ConfigureAwait(false);

            // Checks run in this order: a provider error is reported first, even when state or
            // code are missing.
            if (capture.Error is not null)
            {
                // When no description is returned, the error code doubles as the message.
                throw new BravelyApiException(400, capture.Error, capture.ErrorDescription ?? capture.Error);
            }
            // The comparison is ordinal and case-sensitive. A callback with no state fails here
            // too.
            if (!string.Equals(capture.State, state, StringComparison.Ordinal))
            {
                throw new BravelyApiException(400, "state_mismatch",
                    "OAuth state parameter did not round-trip.");
            }
            if (string.IsNullOrEmpty(capture.Code))
            {
                throw new BravelyApiException(400, "missing_code", "No authorization code returned.");
            }

            // The listener's redirect URI is returned because the code exchange must present the
            // same redirect_uri that was sent on the authorize request.
            return new AuthorizationCodeResult(capture.Code, codeVerifier, state, listener.RedirectUri);
        }
        finally
        {
            // When the expired grace pass is armed, Dispose leaves the listener running and the
            // pass closes it.
            listener.Dispose();
        }
    }

    private static PublicClientApplicationBuilder TryDisableBroker(PublicClientApplicationBuilder builder,
        IBravelyAccountLogger logger)
    {
        // When the builder has no WithBroker(bool) we silently fall through.
        try
        {
            // Only a public instance overload taking exactly one bool matches; other WithBroker
            // signatures are ignored.
            System.Reflection.MethodInfo? method = builder.GetType().GetMethod(
                "WithBroker", new[] { typeof(bool) });
            if (method is not null)
            {
                // The returned builder replaces the input, since builder methods return the
                // builder to continue the chain.
                return (PublicClientApplicationBuilder)method.Invoke(builder, new object?[] { false })!;
            }
        }
        catch (Exception ex)
        {
            // Cosmetic configuration-failure swallow; classified 'reflection'.
            BravelyLog.Handled(logger, BravelyLogLevel.Debug, "oauth.disable_broker_failed", "msal/WithBroker",
                ex, "reflection");
        }
        return builder;
    }

    internal static Uri BuildAuthorizeUrl(string codeChallenge, string state, Uri redirectUri, BravelyConfig config,
        ProviderHint? provider = null)
    {
        // ParseQueryString on an empty string yields the collection whose ToString URL-encodes
        // values. A plain NameValueCollection would not encode them.
        NameValueCollection qs = HttpUtility.ParseQueryString(string.Empty);
        qs["response_type"] = "code";
        qs["client_id"] = config.ClientId;
        qs["redirect_uri"] = redirectUri.ToString();
        qs["code_challenge"] = codeChallenge;
        qs["code_challenge_method"] = "S256";
        qs["state"] = state;
        qs["scope"] = "bravely.account bravely.entitlements";
        qs["account_chooser"] = "0";
        // Optional provider hint for the authorize page.
        if (provider is { } hint)
        {
            // Only the three named hints map to a value.
            qs["provider"] = hint switch
            {
                ProviderHint.Apple => "apple",
                ProviderHint.Google => "google",
                ProviderHint.Email => "email",
                _ => null,
            };
        }

        // As above, the leading slash drops any path on AuthorityUrl, so the authorize endpoint is
        // always /oauth/authorize on its host.
        UriBuilder authorize = new(new Uri(config.AuthorityUrl, "/oauth/authorize"))
        {
            Query = qs.ToString()!,
        };
        return authorize.Uri;
    }

    internal static Task DefaultOpenBrowser(Uri url, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            // Spawn `cmd /c start "" "<url>"` explicitly with
            // UseShellExecute=false + CreateNoWindow=true.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd",
                // `start` interprets the FIRST quoted token as a window title,
                // hence the empty `""` separator before the actual URL.
                // The escaped form keeps quotes and spaces out of the command line.
                Arguments = $"/c start \"\" \"{url.AbsoluteUri}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        else
        {
            // Any system that is neither Windows nor macOS uses xdg-open. If the process cannot
            // start, the exception leaves AuthorizeAsync and the listener is disposed.
            string cmd = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            System.Diagnostics.Process.Start(cmd, url.ToString());
        }
        // Completes as soon as the process is spawned, not when the page has loaded.
        return Task.CompletedTask;
    }
}
