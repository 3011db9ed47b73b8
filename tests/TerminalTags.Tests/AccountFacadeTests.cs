using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BravelyAccount.Onboarding;
using TerminalTags.Onboarding;
using TerminalTags.Services;
using Xunit;
using static BravelyAccount.OAuthClient;

namespace TerminalTags.Tests;

/// <summary>The account stand-in (stubs/AccountService) as a process on a free loopback port.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;

    private StandIn(Process process, Uri url) => (_process, Url) = (process, url);

    public Uri Url { get; }

    /// <summary>The requests it answered, one "METHOD /path -> status" line each.</summary>
    public ConcurrentQueue<string> Log { get; } = new();

    public static async Task<StandIn> StartAsync()
    {
        // Port 0 makes the OS pick a free loopback port. The listener is stopped so the child
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AccountService.dll")}\" {port}")
        {
            RedirectStandardOutput = true,
        })!;
        // This blocks until the first stdout line. Requests are only sent once the StandIn says it
        // is listening, and any other first line fails the test.
        Assert.Contains("listening", await process.StandardOutput.ReadLineAsync());
        var standIn = new StandIn(process, new Uri($"http://127.0.0.1:{port}"));
        // Stdout keeps draining into Log for the life of the process. The loop ends when the
        // killed process closes the stream.
        _ = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line) standIn.Log.Enqueue(line);
        });
        return standIn;
    }

    public void Dispose() => _process.Kill();
}

/// <summary>The program's account facade as AppController builds it: from the client file, on the default storage.</summary>
[Collection("Environment")]
public class AccountFacadeTests
{
    internal static async Task<T> WithEnvironmentAsync<T>(Dictionary<string, string?> values, Func<Task<T>> body)
    {
        // Each prior value is kept, null when unset, and is restored in finally even if body
        // throws. Setting null removes the variable.
        var saved = values.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var (k, v) in values) Environment.SetEnvironmentVariable(k, v);
        try { return await body(); }
        finally { foreach (var (k, v) in saved) Environment.SetEnvironmentVariable(k, v); }
    }

    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TerminalTags.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    [Fact]
    public async Task Sign_in_through_the_stand_in_browser_reaches_signed_in_not_entitled()
    {
        using var standIn = await StandIn.StartAsync();
        var temp = Directory.CreateTempSubdirectory();
        var clientFile = Path.Combine(temp.FullName, BravelyAccountService.ClientFileName);
        File.WriteAllText(clientFile,
            $"{{\"app_slug\":\"terminaltags\",\"authority_url\":\"{standIn.Url}\",\"identity_url\":\"{standIn.Url}\",\"scheme\":\"Loopback\"}}");
        try
        {
            var (result, signedIn, id, access, entry) = await WithEnvironmentAsync(new()
            {
                ["TERMINALTAGS_CLIENT_JSON"] = clientFile,
                ["BRAVELY_ACCOUNT_ENVIRONMENT"] = "Development",
                ["XDG_DATA_HOME"] = temp.FullName,
                ["PATH"] = Path.Combine(RepoRoot(), "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"),
            }, async () =>
            {
                await using var account = await BravelyAccountService.CreateAsync("device", default, TimeSpan.FromSeconds(3));
                Assert.False(account.IsSignedIn);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var result = await account.SignInAsync(ProviderHint.Email, cts.Token);
                var access = await account.GetAccessStateAsync(BravelyEntitlementReadKind.Forced, cts.Token);
                // Everything is read inside the lambda, because the account is disposed when the
                // lambda returns.
                return (result, account.IsSignedIn, account.BravelyAccountId, access,
                    TerminalTagsExperience.AppEntryAllowed(access, account.IsProCached));
            });

            Assert.True(result.Succeeded, result.ErrorMessage);
            Assert.True(signedIn);
            Assert.Equal(result.BravelyAccountId, id);
            Assert.StartsWith("ba_", id);
            Assert.Equal(AccessStateKind.Unentitled, access.Kind);
            // A signed-in account without an entitlement must not be let into the app.
            Assert.False(entry);
        }
        finally
        {
            temp.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task A_missing_or_bad_client_file_fails_the_facade_so_the_app_shows_sign_in_offline()
    {
        var temp = Directory.CreateTempSubdirectory();
        var bad = Path.Combine(temp.FullName, "bad.json");
        File.WriteAllText(bad, "{\"app_slug\":\"\",\"authority_url\":\"http://127.0.0.1:1\",\"identity_url\":\"http://127.0.0.1:1\"}");
        try
        {
            // Both a path that does not exist and a malformed file must make CreateAsync throw.
            foreach (var file in new[] { Path.Combine(temp.FullName, "missing.json"), bad })
            {
                await WithEnvironmentAsync(new() { ["TERMINALTAGS_CLIENT_JSON"] = file, ["BRAVELY_ACCOUNT_ENVIRONMENT"] = "Development" },
                    async () => await Assert.ThrowsAnyAsync<Exception>(() => BravelyAccountService.CreateAsync("device", default, TimeSpan.FromSeconds(1))));
            }
        }
        finally
        {
            temp.Delete(recursive: true);
        }
    }
}
