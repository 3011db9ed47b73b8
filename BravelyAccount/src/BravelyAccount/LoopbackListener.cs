using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using BravelyAccount.Internal;

namespace BravelyAccount;

/// <summary>
/// Callback values captured by <see cref="LoopbackListener"/> for the authorize step.
/// </summary>
internal sealed record CallbackCapture(string? Code, string? State, string? Error, string? ErrorDescription);

/// <summary>
/// One-shot loopback HTTP listener that captures the OAuth Authorization Code
/// redirect on <c>http://127.0.0.1:&lt;port&gt;/&lt;random&gt;/</c>.
/// </summary>
internal sealed class LoopbackListener : IDisposable
{
    private readonly HttpListener listener;
    private readonly TimeSpan expiredGracePeriod;
    /// <summary>
    /// Set to 1 at most once, by ArmExpiredGraceServing. Dispose reads it to hand closing over to
    /// the grace pass.
    /// </summary>
    private int graceArmed;
    /// <summary>
    /// 0 until the first Close, then 1. This guarantees the HttpListener is closed once, whichever
    /// of the wait, the grace pass or Dispose gets there first.
    /// </summary>
    private int closed;

    public Uri RedirectUri { get; }

    private LoopbackListener(HttpListener listener, Uri redirectUri, TimeSpan expiredGracePeriod)
    {
        this.listener = listener;
        this.RedirectUri = redirectUri;
        this.expiredGracePeriod = expiredGracePeriod;
    }

    /// <summary>
    /// Build and start a listener. The port is taken from the configured
    /// redirect when it names one other than 80, otherwise an ephemeral port
    /// is used; the path is always a fresh random segment. The returned
    /// <see cref="RedirectUri"/> is exactly the registered prefix.
    /// </summary>
    public static LoopbackListener Start(Uri configuredRedirect, TimeSpan expiredGracePeriod)
    {
        ArgumentNullException.ThrowIfNull(configuredRedirect);
        int port = configuredRedirect.Port > 0 && configuredRedirect.Port != 80
            ? configuredRedirect.Port
            : 0;
        // A free port is found with a throwaway socket and written into the prefix as a concrete
        // number.
        if (port == 0) port = GetEphemeralPort();

        // 24 random bytes are 192 bits; base64url encodes them as exactly 32 characters with no
        // padding, since 24 divides by 3.
        byte[] pathBytes = new byte[24];
        RandomNumberGenerator.Fill(pathBytes);
        string path = "/" + PKCE.Base64UrlEncode(pathBytes) + "/";

        // HttpListener prefixes must end in "/", which the path already does.
        string prefix = $"http://127.0.0.1:{port}{path}";

        HttpListener httpListener = new()
        {
            Prefixes = { prefix },
        };
        httpListener.Start();

        // The prefix IS the redirect.
        Uri redirectUri = new(prefix);

        return new LoopbackListener(httpListener, redirectUri, expiredGracePeriod);
    }

    /// <summary>
    /// Wait for <em>one</em> HTTP request, answer it with a completion or
    /// failure page and return its <c>code</c>, <c>state</c>, <c>error</c>
    /// and <c>error_description</c> query values. The listener is closed
    /// afterwards; state validation is left to the caller.
    /// </summary>
    /// <remarks>
    /// When <paramref name="lifetime"/> expires, a short grace window keeps
    /// serving an "expired" page and a <see cref="BravelyApiException"/> with
    /// <c>loopback_expired</c> is thrown. A caller cancellation throws
    /// <see cref="OperationCanceledException"/> instead.
    /// </remarks>
    /// <param name="lifetime">Maximum wall-time the listener will wait.</param>
    /// <param name="ct">Cancellation token from the caller.</param>
    public async Task<CallbackCapture> WaitForCallbackAsync(TimeSpan lifetime, CancellationToken ct)
    {
        // Linked CTS lets both the user-cancel signal and the lifetime
        // timeout wake the same GetContextAsync call.
        using CancellationTokenSource lifetimeCts = new(lifetime);
        using CancellationTokenSource linked = CancellationTokenSource
            .CreateLinkedTokenSource(ct, lifetimeCts.Token);

        HttpListenerContext context;
        try
        {
            // WaitAsync only abandons the wait. The accept underneath stays pending on the
            // listener until it is stopped or closed.
            context = await listener.GetContextAsync().WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is checked first. If both tokens fire, the user's cancel wins,
            // no grace window is armed and the port closes at once.
            Close();
            throw new OperationCanceledException("Sign-in was cancelled.", ct);
        }
        catch (OperationCanceledException)
        {
            // Lifetime expired. Arm a short grace window serving an
            // "expired" page so a late browser redirect gets a real
            // message instead of connection-refused; bounded + self-closing.
            ArmExpiredGraceServing();
            // The message prints the TimeSpan as-is, e.g. "00:30:00" for the default lifetime.
            throw new BravelyApiException(408, "loopback_expired",
                $"Sign-in link expired after {lifetime}. The app should prompt the user to sign in again.");
        }

        try
        {
            // A request with no query yields all-null values. It is shown the completion page here
            // but then fails the caller's state check.
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? string.Empty);
            CallbackCapture capture = new(query["code"], query["state"], query["error"], query["error_description"]);

            // The page depends only on error; state is not checked here. CancellationToken.None
            // keeps caller cancellation from cutting the reply short.
            await WriteHtmlAsync(context, capture.Error is null ? CompletePageHtml : FailedPageHtml(capture), CancellationToken.None).ConfigureAwait(false);
            return capture;
        }
        finally
        {
            // Any first request consumes the one shot, whatever its content.
            Close();
        }
    }

    /// <summary>
    /// Arms a bounded grace-window expired-serving pass, at most once per
    /// listener (CAS on <c>graceArmed</c>). Called from the lifetime-expiry
    /// branch of <see cref="WaitForCallbackAsync"/>.
    /// </summary>
    /// <remarks>
    /// The listener is restarted for a short grace window during which any
    /// inbound request is served the static "Sign-in link expired" page. The
    /// grace pass never extracts code/state and never completes a flow. If
    /// restarting the listener fails, it is simply closed.
    /// </remarks>
    private void ArmExpiredGraceServing()
    {
        // First expiry wins; any concurrent/later arm is a no-op.
        if (Interlocked.Exchange(ref graceArmed, 1) == 1) return;

        try
        {
            // Stop then Start on the same object keeps the same prefix, so a late redirect to the
            // same random path reaches the grace loop.
            listener.Stop();
            listener.Start();
        }
        catch
        {
            // Could not re-arm — the port goes dead.
            Close();
            return;
        }

        // Not awaited: the grace pass runs on its own and self-closes when
        // its window elapses.
        ServeExpiredUntilGraceElapsesAsync();
    }

    /// <summary>
    /// Bounded grace pass: serve the static "link expired" page to any
    /// inbound request until <c>expiredGracePeriod</c> elapses (or the
    /// listener is disposed / torn down), then close.
    /// Best-effort throughout — any failure simply ends the pass and closes.
    /// </summary>
    private async Task ServeExpiredUntilGraceElapsesAsync()
    {
        try
        {
            using CancellationTokenSource graceCts = new(expiredGracePeriod);
            // A request accepted just before the window ends is still answered before the loop
            // exits.
            while (!graceCts.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // The grace token bounds each wait. A listener already closed elsewhere ends
                    // the pass through the catches below.
                    context = await listener.GetContextAsync().WaitAsync(graceCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break; // grace window elapsed (self-timeout)
                }
                catch (ObjectDisposedException)
                {
                    break; // listener disposed
                }
                catch (HttpListenerException)
                {
                    break; // prefix torn down — nothing to serve
                }

                try
                {
                    // The grace pass ONLY serves the expired page. It never
                    // parses query/state/code and never completes an OAuth flow.
                    await WriteHtmlAsync(context, ExpiredPageHtml, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort per request — a bad request must not end the
                    // pass while the grace window is still open.
                }
            }
        }
        catch
        {
            // Defensive: any unanticipated failure just ends the pass
            // (the finally still closes).
        }
        finally
        {
            // Never leave the port bound past the grace window. Idempotent
            // via the Close-once guard.
            Close();
        }
    }

    private static async Task WriteHtmlAsync(HttpListenerContext ctx, string html, CancellationToken ct)
    {
        byte[] rawHtml = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // The length is the UTF-8 byte count, not the character count, so non-ASCII text in an
        // error description is sized correctly.
        ctx.Response.ContentLength64 = rawHtml.Length;
        ctx.Response.StatusCode = 200;
        await ctx.Response.OutputStream.WriteAsync(rawHtml, ct).ConfigureAwait(false);
        // Closing the output stream completes the response.
        ctx.Response.OutputStream.Close();
    }

    private const string CompletePageHtml = "<!doctype html><meta charset=utf-8><title>Sign-in complete</title><style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center}</style><main><h1>Sign-in complete</h1><p>You can close this tab and return to the app.</p></main>";
    private const string ExpiredPageHtml = "<!doctype html><meta charset=utf-8><title>Sign-in link expired</title><style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center;max-width:480px}</style><main><h1>This sign-in link expired</h1><p>Return to the app and press Sign in again.</p></main>";

    /// <summary>
    /// Error and description come straight from the callback query, so both are HTML-encoded before
    /// being placed in the page.
    /// </summary>
    private static string FailedPageHtml(CallbackCapture capture)
        => $"<!doctype html><meta charset=utf-8><title>Sign-in failed</title><style>body{{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}}main{{text-align:center;max-width:480px}}</style><main><h1>Sign-in failed</h1><p>{HttpUtility.HtmlEncode(capture.Error)}: {HttpUtility.HtmlEncode(capture.ErrorDescription ?? string.Empty)}</p></main>";

    private static int GetEphemeralPort()
    {
        using TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        // The port is read while the probe socket is still bound.
        IPEndPoint endpoint = (IPEndPoint)probe.LocalEndpoint;
        probe.Stop();
        return endpoint.Port;
    }

    private void Close()
    {
        // Compare-and-swap makes Close idempotent and safe when called concurrently.
        if (Interlocked.CompareExchange(ref closed, 1, 0) == 0)
        {
            // Exceptions from closing are discarded; the port is considered released either way.
            try { listener.Close(); } catch { }
        }
    }

    /// <summary>
    /// Disposes the listener — UNLESS the loopback-expired grace window is
    /// being served (<c>graceArmed == 1</c>), in which case the listener is
    /// deliberately left alive so the bounded grace pass keeps serving the
    /// "Sign-in link expired" page. The grace pass self-closes at its
    /// <c>expiredGracePeriod</c> bound (or if the prefix is torn down).
    /// </summary>
    public void Dispose()
    {
        // Once the grace pass is armed it owns the close and ends it at its window bound. If
        // re-arming failed, Close already ran.
        if (Volatile.Read(in graceArmed) == 1)
        {
            return;
        }
        Close();
    }
}
