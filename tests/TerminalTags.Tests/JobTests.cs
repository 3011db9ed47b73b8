/*
 * End-to-end tests of account, diagnostics, analytics and purchase behaviour. Mirror runs at
 * module load, before any test, and opens a loopback HTTP listener whose address it publishes in
 * TERMINALTAGS_SERVICE_URL. SignedInAsync writes a client file pointing at a StandIn server, signs
 * an account in under a temporary environment, and hands both to a test body. Other tests start
 * the built program as a child process against the same StandIn and watch its session file,
 * StandIn's log and its windows. The "Environment" collection makes these tests run one at a time
 * with the other tests in that collection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
    /// <summary>
    /// Bodies posted to /api/app-events, in arrival order, shared by every test in the process.
    /// </summary>
    public static readonly ConcurrentQueue<string> AppEvents = new();

    [ModuleInitializer]
    internal static void Start()
    {
        // Binding to port 0 lets the system choose a free port. The probe is stopped at once so
        // that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        // Set only once the listener is accepting, so the first mirrored event already has
        // somewhere to go.
        Environment.SetEnvironmentVariable("TERMINALTAGS_SERVICE_URL", url);
        // The loop never ends. It answers every request with 202 and keeps only the app-events
        // bodies.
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
    internal static async Task SignedInAsync(Func<StandIn, BravelyAccountService, Task> body)
    {
        using var standIn = await StandIn.StartAsync();
        // This one directory holds both the client file and XDG_DATA_HOME, so stored account data
        // lands here and is removed in finally.
        var temp = Directory.CreateTempSubdirectory();
        var clientFile = Path.Combine(temp.FullName, BravelyAccountService.ClientFileName);
        File.WriteAllText(clientFile,
            $"{{\"app_slug\":\"terminaltags\",\"authority_url\":\"{standIn.Url}\",\"identity_url\":\"{standIn.Url}\",\"scheme\":\"Loopback\"}}");
        try
        {
            // PATH is prefixed with the repository's stubs/browser directory, so the browser
            // launched during sign-in is found there first.
            await AccountFacadeTests.WithEnvironmentAsync(new()
            {
                ["TERMINALTAGS_CLIENT_JSON"] = clientFile,
                ["BRAVELY_ACCOUNT_ENVIRONMENT"] = "Development",
                ["XDG_DATA_HOME"] = temp.FullName,
                ["PATH"] = Path.Combine(AccountFacadeTests.RepoRoot(), "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"),
            }, async () =>
            {
                // The account is disposed when the body finishes, while still inside the temporary
                // environment.
                await using var account = await BravelyAccountService.CreateAsync("device", default, TimeSpan.FromSeconds(3));
                // Sign-in gets sixty seconds before it is cancelled.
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

            // The short code must be exactly six upper-case hexadecimal characters.
            Assert.Matches("^[0-9A-F]{6}$", await uploader.UploadManualAsync());
            Assert.Equal("/diagnostics", handler.Last!.RequestUri!.AbsolutePath);
            Assert.Equal(account.Manager.SessionToken, handler.Last.Headers.Authorization!.Parameter);
            Assert.Equal("multipart/form-data", handler.Last.Content!.Headers.ContentType!.MediaType);

            var signedOut = new DiagnosticUploader(new BasAccessor().GetBasAsync, () => null, () => true, httpClient: new HttpClient(handler));
            await Assert.ThrowsAsync<InvalidOperationException>(() => signedOut.UploadManualAsync());
        });
    }

    /// <summary>Starts the program (the built launcher) against the stand-in, with its config in <paramref name="config"/>.</summary>
    private static Process StartProgram(string config, StandIn standIn) => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "terminaltags"))
    {
        Environment =
        {
            ["XDG_CONFIG_HOME"] = config,
            ["TERMINALTAGS_SERVICE_URL"] = standIn.Url.ToString(),
            ["BRAVELY_SERVICE_URL"] = standIn.Url.ToString(),
            ["TERMINALTAGS_UPDATE_FEED_URL"] = new Uri(standIn.Url, "/updates/").ToString(),
        },
    })!;

    internal static async Task UntilAsync(Func<bool> done, string what)
    {
        // Polls every 100 ms, up to 300 times (about 30 seconds), then checks once more so that a
        // late success still passes.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), what);
    }

    /// <summary>
    /// Sequential layout with a fixed size, so the struct can be passed by reference where Xlib
    /// takes an event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    private struct XClientMessageEvent
    {
        public int Type;
        public nuint Serial;
        public int SendEvent;
        public nint Display;
        public nuint Window;
        public nuint MessageType;
        public int Format;
        public nint Data0, Data1, Data2, Data3, Data4;
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern nuint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(nint display, nuint window, bool propagate, nint mask, ref XClientMessageEvent e);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);

    /// <summary>Asks each window of that title to close, as a window manager's close button does (WM_DELETE_WINDOW).</summary>
    private static async Task CloseWindowsAsync(string title)
    {
        // The search repeats until at least one visible window's name matches the title exactly,
        // anchored by ^ and $.
        string[] windows = [];
        await UntilAsync(() =>
        {
            using var search = Process.Start(new ProcessStartInfo("xdotool", ["search", "--onlyvisible", "--name", $"^{title}$"]) { RedirectStandardOutput = true })!;
            windows = search.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return windows.Length > 0;
        }, $"no window '{title}'");
        var display = XOpenDisplay(null);
        foreach (var window in windows)
        {
            // Each event asks the window to close through WM_PROTOCOLS, with WM_DELETE_WINDOW as
            // its first 32-bit data item.
            var close = new XClientMessageEvent
            {
                Type = 33, Display = display, Window = nuint.Parse(window), Format = 32,
                MessageType = XInternAtom(display, "WM_PROTOCOLS", false), Data0 = (nint)XInternAtom(display, "WM_DELETE_WINDOW", false),
            };
            // Sent straight to the window, with no event mask and no propagation.
            XSendEvent(display, close.Window, false, 0, ref close);
        }
        XCloseDisplay(display);
    }

    [Fact]
    public async Task After_an_unclean_exit_the_next_start_sends_one_automatic_report_and_after_a_clean_quit_none()
    {
        await SignedInAsync(async (standIn, account) =>
        {
            var config = Directory.CreateTempSubdirectory().FullName;
            var session = Path.Combine(config, "Terminal Tags", "diagnostics", "session.json");
            // The file counts as running only when it says "running" and names the signed-in
            // account, so a clean record does not match.
            bool Running() => File.Exists(session) && File.ReadAllText(session) is var s && s.Contains("\"running\"") && s.Contains(account.BravelyAccountId!);
            // Counts StandIn log lines for diagnostic posts answered with 200.
            int Reports() => standIn.Log.Count(l => l.StartsWith("POST /diagnostics -> 200"));
            try
            {
                // The first start restores the stored session and is killed: an unclean exit.
                using (var first = StartProgram(config, standIn))
                {
                    await UntilAsync(Running, "the first start did not record its session");
                    first.Kill();
                    first.WaitForExit();
                }
                // The next start sends one automatic report; closing its window quits cleanly.
                using (var second = StartProgram(config, standIn))
                {
                    // Waits for the one automatic report, then quits this run through its window
                    // so that a clean exit is recorded.
                    await UntilAsync(() => Reports() == 1, "no automatic report after an unclean exit");
                    await CloseWindowsAsync("Terminal Tags");
                    Assert.True(second.WaitForExit(20_000), "closing the window did not quit");
                }
                // The clean quit must be in session.json before the third start reads it.
                Assert.Contains("\"clean\"", File.ReadAllText(session));
                using (var third = StartProgram(config, standIn))
                {
                    await UntilAsync(Running, "the third start did not record its session");
                    // Five seconds give the third run a chance to send a report before it is
                    // killed.
                    await Task.Delay(5000);
                    third.Kill();
                    third.WaitForExit();
                }
                // Still one: the start after a clean quit sent none, and the kill of the third run
                // is never followed by another start.
                Assert.Equal(1, Reports());
            }
            finally
            {
                Directory.Delete(config, recursive: true);
            }
        });
    }

    [Fact]
    public async Task A_mirrored_event_reaches_the_app_events_mirror_only_with_consent()
    {
        var analytics = new AnalyticsService(apiKey: "phc_YOUR_POSTHOG_PROJECT_KEY", host: "https://us.i.posthog.com");
        // Unique run ids let each event be found in the shared queue among events from other
        // tests.
        string declined = Guid.NewGuid().ToString("N"), granted = Guid.NewGuid().ToString("N");
        analytics.SetConsent(false);
        analytics.Track("app_first_opened", new Dictionary<string, object> { ["run"] = declined });
        analytics.SetConsent(true);
        analytics.Track("app_first_opened", new Dictionary<string, object> { ["run"] = granted });

        // Waits up to ten seconds for the consented event to reach the mirror.
        for (var i = 0; i < 100 && !Mirror.AppEvents.Any(e => e.Contains(granted)); i++) await Task.Delay(100);
        var sent = Assert.Single(Mirror.AppEvents, e => e.Contains(granted));
        Assert.Contains("\"event\":\"app_first_opened\"", sent);
        Assert.Contains("\"app_slug\":\"terminaltags\"", sent);
        // Once the granted event has arrived, the declined one must be absent.
        Assert.DoesNotContain(Mirror.AppEvents, e => e.Contains(declined));
    }

    [Fact]
    public async Task A_purchase_made_while_resident_is_noticed_and_unlocks_the_app()
    {
        var opened = DateTimeOffset.UtcNow;
        // Only an unentitled state is watched for a purchase, and a move from unentitled to
        // entitled counts as an unlock.
        Assert.True(ResidentPurchaseWatch.Watches(AccessState.Unentitled));
        Assert.False(ResidentPurchaseWatch.Watches(AccessState.Entitled()));
        Assert.True(ResidentPurchaseWatch.Unlocked(AccessState.Unentitled, AccessState.Entitled()));
        Assert.False(ResidentPurchaseWatch.Unlocked(AccessState.Entitled(), AccessState.Entitled()));
        // A purchase is still pending 9 minutes after the offer opened but not at 11, and never
        // when there is no opened time.
        Assert.True(ResidentPurchaseWatch.PurchasePending(opened, opened.AddMinutes(9)));
        Assert.False(ResidentPurchaseWatch.PurchasePending(opened, opened.AddMinutes(11)));
        Assert.False(ResidentPurchaseWatch.PurchasePending(null, opened));

        await SignedInAsync(async (standIn, account) =>
        {
            var before = account.AccessState;
            using var http = new HttpClient();
            (await http.PostAsync(new Uri(standIn.Url, $"/test/accounts/{account.BravelyAccountId}/paid"), null)).EnsureSuccessStatusCode();
            var analytics = new AnalyticsService("", "");

            // The first poll is left running, so a second poller started meanwhile reports
            // AlreadyPolling; the first then ends Active.
            var poll = new ActivationPoller(account, analytics).PollAsync();
            Assert.Equal(ActivationOutcome.AlreadyPolling, await new ActivationPoller(account, analytics).PollAsync());
            Assert.Equal(ActivationOutcome.Active, await poll);
            Assert.True(ResidentPurchaseWatch.Unlocked(before, account.AccessState));
        });
    }
}
