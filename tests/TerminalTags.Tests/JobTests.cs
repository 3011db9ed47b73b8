using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BravelyAccount.Onboarding;
using TerminalTags.Diagnostics;
using TerminalTags.Services;
using Xunit;
using static BravelyAccount.OAuthClient;

namespace TerminalTags.Tests;

/// <summary>
/// The analytics mirror's address is read from TERMINALTAGS_SERVICE_URL once per process, so before
/// any test runs the test host points it at this loopback listener, which keeps the mirrored events.
/// </summary>
internal static class Mirror
{
    public static readonly ConcurrentQueue<string> AppEvents = new();

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        Environment.SetEnvironmentVariable("TERMINALTAGS_SERVICE_URL", url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/api/app-events")
                    AppEvents.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = 202;
                context.Response.Close();
            }
        });
    }
}

[Collection("Environment")]
public class JobTests
{
    /// <summary>Signs the program's account facade in through the stand-in browser, as AccountFacadeTests does.</summary>
    private static async Task SignedInAsync(Func<StandIn, BravelyAccountService, Task> body)
    {
        using var standIn = await StandIn.StartAsync();
        var temp = Directory.CreateTempSubdirectory();
        var clientFile = Path.Combine(temp.FullName, BravelyAccountService.ClientFileName);
        File.WriteAllText(clientFile,
            $"{{\"app_slug\":\"terminaltags\",\"authority_url\":\"{standIn.Url}\",\"identity_url\":\"{standIn.Url}\",\"scheme\":\"Loopback\"}}");
        try
        {
            await AccountFacadeTests.WithEnvironmentAsync(new()
            {
                ["TERMINALTAGS_CLIENT_JSON"] = clientFile,
                ["BRAVELY_ACCOUNT_ENVIRONMENT"] = "Development",
                ["XDG_DATA_HOME"] = temp.FullName,
                ["PATH"] = Path.Combine(AccountFacadeTests.RepoRoot(), "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"),
            }, async () =>
            {
                await using var account = await BravelyAccountService.CreateAsync("device", default, TimeSpan.FromSeconds(3));
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var result = await account.SignInAsync(ProviderHint.Email, cts.Token);
                Assert.True(result.Succeeded, result.ErrorMessage);
                await body(standIn, account);
                return 0;
            });
        }
        finally
        {
            temp.Delete(recursive: true);
        }
    }

    /// <summary>Sends every request to the stand-in and keeps the last one.</summary>
    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        public HttpRequestMessage? Last;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            request.RequestUri = new Uri(standIn, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task A_manual_diagnostic_report_is_posted_with_the_session_bearer_and_returns_its_short_code()
    {
        await SignedInAsync(async (standIn, account) =>
        {
            var handler = new ToStandIn(standIn.Url);
            var uploader = new DiagnosticUploader(new BasAccessor { Account = account }.GetBasAsync, () => null, () => true,
                httpClient: new HttpClient(handler));

            Assert.Matches("^[0-9A-F]{6}$", await uploader.UploadManualAsync());
            Assert.Equal("/diagnostics", handler.Last!.RequestUri!.AbsolutePath);
            Assert.Equal(account.Manager.SessionToken, handler.Last.Headers.Authorization!.Parameter);
            Assert.Equal("multipart/form-data", handler.Last.Content!.Headers.ContentType!.MediaType);

            var signedOut = new DiagnosticUploader(new BasAccessor().GetBasAsync, () => null, () => true, httpClient: new HttpClient(handler));
            await Assert.ThrowsAsync<InvalidOperationException>(() => signedOut.UploadManualAsync());
        });
    }

    [Fact]
    public async Task A_mirrored_event_reaches_the_app_events_mirror_only_with_consent()
    {
        var analytics = new AnalyticsService(apiKey: "phc_YOUR_POSTHOG_PROJECT_KEY", host: "https://us.i.posthog.com");
        string declined = Guid.NewGuid().ToString("N"), granted = Guid.NewGuid().ToString("N");
        analytics.SetConsent(false);
        analytics.Track("app_first_opened", new Dictionary<string, object> { ["run"] = declined });
        analytics.SetConsent(true);
        analytics.Track("app_first_opened", new Dictionary<string, object> { ["run"] = granted });

        for (var i = 0; i < 100 && !Mirror.AppEvents.Any(e => e.Contains(granted)); i++) await Task.Delay(100);
        var sent = Assert.Single(Mirror.AppEvents, e => e.Contains(granted));
        Assert.Contains("\"event\":\"app_first_opened\"", sent);
        Assert.Contains("\"app_slug\":\"terminaltags\"", sent);
        Assert.DoesNotContain(Mirror.AppEvents, e => e.Contains(declined));
    }

    [Fact]
    public async Task A_purchase_made_while_resident_is_noticed_and_unlocks_the_app()
    {
        var opened = DateTimeOffset.UtcNow;
        Assert.True(ResidentPurchaseWatch.Watches(AccessState.Unentitled));
        Assert.False(ResidentPurchaseWatch.Watches(AccessState.Entitled()));
        Assert.True(ResidentPurchaseWatch.Unlocked(AccessState.Unentitled, AccessState.Entitled()));
        Assert.False(ResidentPurchaseWatch.Unlocked(AccessState.Entitled(), AccessState.Entitled()));
        Assert.True(ResidentPurchaseWatch.PurchasePending(opened, opened.AddMinutes(9)));
        Assert.False(ResidentPurchaseWatch.PurchasePending(opened, opened.AddMinutes(11)));
        Assert.False(ResidentPurchaseWatch.PurchasePending(null, opened));

        await SignedInAsync(async (standIn, account) =>
        {
            var before = account.AccessState;
            using var http = new HttpClient();
            (await http.PostAsync(new Uri(standIn.Url, $"/test/accounts/{account.BravelyAccountId}/paid"), null)).EnsureSuccessStatusCode();
            var analytics = new AnalyticsService("", "");

            var poll = new ActivationPoller(account, analytics).PollAsync();
            Assert.Equal(ActivationOutcome.AlreadyPolling, await new ActivationPoller(account, analytics).PollAsync());
            Assert.Equal(ActivationOutcome.Active, await poll);
            Assert.True(ResidentPurchaseWatch.Unlocked(before, account.AccessState));
        });
    }
}
