/*
 * Checks the subscription client against a fake HTTP handler that records each request and answers
 * through a function. One test follows a log in, a cached read, a restore, and a log out that
 * races a read still in flight. The other maps a 404 and a 503 to their error kinds.
 */
using System.Net;
using System.Text;
using Bravely.RevenueCat;
using Xunit;

namespace TerminalTags.Tests;

public class RevenueCatClientTests
{
    /// <summary>
    /// Seen keeps requests in arrival order, so tests can count calls and check method, path and
    /// headers. The answer function may block, which lets a test hold a request open.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Json(string body, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// One entitlement expires after the request date and one before it, so only tt_pro counts as
    /// active.
    /// </summary>
    private const string Subscriber = """
        {"request_date":"2026-12-01T10:00:00Z","subscriber":{"original_app_user_id":"acct-1",
         "entitlements":{"tt_pro":{"expires_date":"2027-01-01T00:00:00Z","product_identifier":"tt_annual"},
                         "old":{"expires_date":"2026-01-01T00:00:00Z","product_identifier":"tt_month"}}}}
        """;

    [Fact]
    public async Task LogIn_then_customer_info_is_cached_and_pro_is_read_from_entitlements()
    {
        ManualResetEventSlim? hold = null;
        // hold starts null, so requests are answered at once. It is set later to block the handler
        // until released.
        var handler = new Answer(_ => { hold?.Wait(); return Json(Subscriber); });
        using var client = new RevenueCatClient("appl_public", "tt", new HttpClient(handler));

        var info = await client.LogInAsync("acct-1");
        Assert.Equal("acct-1", client.CurrentAppUserId);
        Assert.True(client.HasActiveProEntitlement(info));
        Assert.False(info.HasActiveEntitlement("old"));

        var again = await client.GetCustomerInfoAsync();
        // The same object comes back and no second request is sent, so the log-in result is
        // cached.
        Assert.Same(info, again);
        Assert.Single(handler.Seen);
        Assert.Equal(HttpMethod.Post, handler.Seen[0].Method);
        Assert.EndsWith("/v1/subscribers/identify", handler.Seen[0].RequestUri!.AbsolutePath);
        Assert.Equal("Bearer appl_public", handler.Seen[0].Headers.Authorization!.ToString());

        // A restore always sends a fresh request, and it goes to the subscriber's own path rather
        // than to identify.
        await client.RestorePurchasesAsync();
        Assert.Equal(2, handler.Seen.Count);
        Assert.EndsWith("/v1/subscribers/acct-1", handler.Seen[1].RequestUri!.AbsolutePath);

        // A read still in flight when the user logs out does not bring the account back.
        hold = new ManualResetEventSlim();
        var late = Task.Run(() => client.RestorePurchasesAsync());
        // Waits up to 5 s for the third request to reach the handler, so the log out happens while
        // that read is blocked.
        Assert.True(SpinWait.SpinUntil(() => handler.Seen.Count == 3, 5000));
        await client.LogOutAsync();
        hold.Set();
        await late;
        Assert.NotEqual("acct-1", client.CurrentAppUserId);
        Assert.Null(client.LastCustomerInfo);
    }

    [Fact]
    public async Task Unknown_subscriber_and_server_errors_map_to_their_kinds()
    {
        var code = HttpStatusCode.NotFound;
        // The handler lambda captures code, so changing it between calls changes the next answer
        // without making a new client.
        using var client = new RevenueCatClient("appl_public", "tt", new HttpClient(new Answer(_ => Json("{\"code\":7259}", code))));

        var missing = await Assert.ThrowsAsync<RevenueCatApiException>(() => client.GetCustomerInfoAsync());
        Assert.Equal(RevenueCatApiErrorKind.SubscriberNotFound, missing.Kind);

        code = HttpStatusCode.ServiceUnavailable;
        var busy = await Assert.ThrowsAsync<RevenueCatApiException>(() => client.GetCustomerInfoAsync());
        // A 503 is reported as RateLimited, and the exception keeps the numeric status.
        Assert.Equal(RevenueCatApiErrorKind.RateLimited, busy.Kind);
        Assert.Equal(503, busy.StatusCode);
    }
}
