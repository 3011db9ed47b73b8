using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Xunit;

namespace TerminalTags.Tests;

/// <summary>
/// BravelyAccountManager against an identity server on 127.0.0.1. The browser is an xdg-open on
/// PATH that only writes down the authorize URL; the test then plays the redirect.
/// </summary>
[Collection("Environment")]
public sealed class AccountManagerTests : IDisposable
{
    /// <summary>
    /// The process id in the folder name keeps concurrent test processes from sharing one URL file.
    /// </summary>
    private static readonly string BrowserDir = Path.Combine(Path.GetTempPath(), "tt-browser-" + Environment.ProcessId);
    private static readonly string BrowserUrlFile = Path.Combine(BrowserDir, "url");

    private readonly HttpListener server = new();
    private readonly Uri baseUri;
    /// <summary>
    /// A random slug gives each test instance its own storage root and its own "_pro" entitlement
    /// key.
    /// </summary>
    private readonly string slug = "tt" + Guid.NewGuid().ToString("N")[..10];
    private readonly FileStorage storage;
    private readonly ConcurrentQueue<(string Path, string Body, string? Auth, string? DPoP)> seen = new();
    // Path (without query) -> status and JSON body; the test changes answers as it goes.
    private readonly ConcurrentDictionary<string, Func<string, (int Status, string Json)>> routes = new();

    static AccountManagerTests()
    {
        Directory.CreateDirectory(BrowserDir);
        var script = Path.Combine(BrowserDir, "xdg-open");
        // The script writes to .tmp and renames, so BrowseAsync never reads a half-written URL.
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s' \"$1\" > '{BrowserUrlFile}.tmp' && mv '{BrowserUrlFile}.tmp' '{BrowserUrlFile}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // This is prepended once per process. The environment change is process-wide, hence the
        // Environment collection.
        Environment.SetEnvironmentVariable("PATH", BrowserDir + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public AccountManagerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUri = new Uri($"http://127.0.0.1:{port}/");
        storage = new FileStorage(slug);
        server.Prefixes.Add(baseUri.ToString());
        server.Start();
        // The serve loop is not awaited. It ends when Dispose closes the listener and
        // GetContextAsync throws.
        _ = ServeAsync();
        // These are default answers, a session valid 30 days and an unpaid snapshot. Tests replace
        // routes before the requests that use them.
        routes["/api/app-sessions/exchange"] = _ => (200, Session("bas1", "r1", DateTimeOffset.UtcNow.AddDays(30)));
        routes["/api/entitlements"] = _ => (200, Snapshot(paid: false));
    }

    public void Dispose()
    {
        server.Close();
        // Removing the slug's storage root keeps saved sessions from reaching any other test.
        Directory.Delete(storage.StorageRoot, true);
    }

    private async Task ServeAsync()
    {
        while (server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await server.GetContextAsync(); }
            catch (Exception) { return; }
            // The body is read before routing, so it can be both recorded in seen and passed to
            // the route.
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var path = ctx.Request.Url!.AbsolutePath;
            seen.Enqueue((path, body, ctx.Request.Headers["Authorization"], ctx.Request.Headers["DPoP"]));
            // A path with no route answers 404 with an error JSON body.
            var (status, json) = routes.TryGetValue(path, out var route) ? route(body) : (404, "{\"error\":\"not_found\",\"message\":\"no route\"}");
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private static string Session(string token, string refresh, DateTimeOffset expiresAt) => JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["token"] = token, ["refresh_token"] = refresh, ["expires_at"] = expiresAt,
        ["bravely_account_id"] = "acct-1", ["email"] = "user@example.test", ["active_entitlements"] = Array.Empty<object>(),
    });

    private string Snapshot(bool paid) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["taldato_id"] = "acct-1", ["app_slug"] = slug,
        ["active_entitlements"] = paid ? new[] { slug + "_pro" } : Array.Empty<string>(),
        ["subscription"] = paid ? new Dictionary<string, object> { ["active"] = true, ["platform"] = "paddle" } : null,
    });

    private Task<BravelyAccountManager> NewManagerAsync() => BravelyAccountManager.CreateAsync(
        new BravelyConfig(baseUri, baseUri, slug, slug, "1.0.0", "1.0.0", new Uri("http://127.0.0.1:0/"), AuthScheme.Loopback) { Platform = "linux" },
        storage);

    /// <summary>Waits for the authorize URL the app opened, then sends the browser to its redirect.</summary>
    private static async Task<Uri> BrowseAsync(Func<string, string> state)
    {
        // This polls up to 200 × 50 ms = 10 s. If no URL was written, ReadAllText throws
        // FileNotFoundException.
        for (int i = 0; i < 200 && !File.Exists(BrowserUrlFile); i++) await Task.Delay(50);
        var authorize = new Uri(File.ReadAllText(BrowserUrlFile));
        // The file is deleted so the next call waits for a freshly opened URL rather than this
        // one.
        File.Delete(BrowserUrlFile);
        var q = HttpUtility.ParseQueryString(authorize.Query);
        using var browser = new HttpClient();
        // state lets a test pass the value through or tamper with it. code-1 is the code the
        // exchange test checks for.
        await browser.GetAsync(q["redirect_uri"] + "?code=code-1&state=" + Uri.EscapeDataString(state(q["state"]!)));
        return authorize;
    }

    private async Task<BravelyAccountManager> SignedInAsync()
    {
        var manager = await NewManagerAsync();
        // SignInAsync is left pending because it waits for the redirect that BrowseAsync plays.
        var signIn = manager.SignInAsync();
        await BrowseAsync(s => s);
        await signIn;
        return manager;
    }

    [Fact]
    public async Task SignIn_sends_pkce_and_state_and_exchanges_the_callback_code()
    {
        var manager = await NewManagerAsync();
        var signIn = manager.SignInAsync();
        var authorize = await BrowseAsync(s => s);
        var account = await signIn;

        var q = HttpUtility.ParseQueryString(authorize.Query);
        Assert.Equal("/oauth/authorize", authorize.AbsolutePath);
        Assert.Equal("S256", q["code_challenge_method"]);
        Assert.False(string.IsNullOrEmpty(q["state"]));
        var exchange = seen.Single(r => r.Path == "/api/app-sessions/exchange");
        using var body = JsonDocument.Parse(exchange.Body);
        Assert.Equal("code-1", body.RootElement.GetProperty("code").GetString());
        var verifier = body.RootElement.GetProperty("code_verifier").GetString()!;
        // This recomputes the S256 challenge: unpadded base64url of SHA-256 over the ASCII
        // verifier. It must equal the challenge sent to authorize.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(q["code_challenge"], challenge);
        Assert.NotNull(exchange.DPoP);
        Assert.Equal("acct-1", account.BravelyAccountId);
        Assert.Equal(BravelyAccountManager.State.SignedIn, manager.CurrentState);
    }

    [Fact]
    public async Task SignIn_refuses_a_callback_with_the_wrong_state()
    {
        var manager = await NewManagerAsync();
        var signIn = manager.SignInAsync();
        await BrowseAsync(s => s + "x");

        var ex = await Assert.ThrowsAsync<BravelyApiException>(() => signIn);
        Assert.Equal("state_mismatch", ex.ServerError);
        // A state mismatch must stop sign-in before any code exchange.
        Assert.DoesNotContain(seen, r => r.Path == "/api/app-sessions/exchange");
        Assert.Equal(BravelyAccountManager.State.Failed, manager.CurrentState);
    }

    [Fact]
    public async Task Restore_refreshes_an_expired_session_and_uses_the_new_token()
    {
        // The stored session expired a minute ago, so restore has to refresh it.
        routes["/api/app-sessions/exchange"] = _ => (200, Session("bas1", "r1", DateTimeOffset.UtcNow.AddMinutes(-1)));
        routes["/api/app-sessions/refresh"] = _ => (200, Session("bas2", "r2", DateTimeOffset.UtcNow.AddDays(30)));
        await SignedInAsync();

        var restored = await (await NewManagerAsync()).RestoreWithResultAsync();

        Assert.Equal(RestoreOutcome.SignedIn, restored.Outcome);
        var refresh = seen.Single(r => r.Path == "/api/app-sessions/refresh");
        // The refresh sends the stored r1, and later entitlement calls carry the new bas2 token
        // under the DPoP scheme.
        Assert.Equal("r1", JsonDocument.Parse(refresh.Body).RootElement.GetProperty("refresh_token").GetString());
        Assert.Equal("DPoP bas2", seen.Last(r => r.Path == "/api/entitlements").Auth);
        Assert.DoesNotContain(seen, r => r.Path == "/api/whoami");
    }

    [Fact]
    public async Task Entitlements_set_the_access_state_and_an_unpaid_account_stays_locked()
    {
        var manager = await SignedInAsync();
        Assert.Equal(AccessStateKind.Unentitled, manager.AccessState.Kind);
        Assert.False(manager.AccessState.IsUsable);

        routes["/api/entitlements"] = _ => (200, Snapshot(paid: true));
        // forceRefresh makes the new paid route take effect instead of the value already held.
        await manager.GetEntitlementsAsync(forceRefresh: true);
        Assert.Equal(AccessStateKind.Entitled, manager.AccessState.Kind);
    }

    [Fact]
    public async Task A_server_error_serves_the_cached_entitlements()
    {
        routes["/api/entitlements"] = _ => (200, Snapshot(paid: true));
        var manager = await SignedInAsync();
        OfflineEntitlementEventArgs? offline = null;
        manager.OfflineEntitlementServed += (_, e) => offline = e;

        // A 500 on a forced refresh must fall back to the cached paid list, raise
        // OfflineEntitlementServed and keep Entitled.
        routes["/api/entitlements"] = _ => (500, "{\"error\":\"internal\",\"message\":\"down\"}");
        var list = await manager.GetEntitlementsAsync(forceRefresh: true);

        Assert.Contains(list, e => e.LookupKey == slug + "_pro");
        Assert.NotNull(offline);
        Assert.Equal(AccessStateKind.Entitled, manager.AccessState.Kind);
    }
}
