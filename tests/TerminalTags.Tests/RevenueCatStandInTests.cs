using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bravely.RevenueCat;
using Xunit;

namespace TerminalTags.Tests;

public class RevenueCatStandInTests
{
    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Host = standIn.Host, Port = standIn.Port, Scheme = standIn.Scheme }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Customer_info_from_the_account_stand_in_is_unpaid_until_the_test_pays()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AccountService.dll")}\" {port}")
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            Assert.Contains("listening", await standIn.StandardOutput.ReadLineAsync());
            var baseUri = new Uri($"http://127.0.0.1:{port}");
            using var http = new HttpClient(new ToStandIn(baseUri));
            using var client = new RevenueCatClient("appl_public", "terminaltags", http);

            var info = await client.LogInAsync("acct-stand-in");
            Assert.Equal("acct-stand-in", info.OriginalAppUserId);
            Assert.False(client.HasActiveProEntitlement(info));

            (await http.PostAsync(new Uri(baseUri, "/test/accounts/acct-stand-in/paid"), null)).EnsureSuccessStatusCode();
            Assert.True(client.HasActiveProEntitlement(await client.RestorePurchasesAsync()));
        }
        finally
        {
            standIn.Kill();
        }
    }
}
