using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using TerminalTags.Diagnostics;
using TerminalTags.Onboarding;
using static BravelyAccount.OAuthClient;

namespace TerminalTags.Services;

/// <summary>Which access read a caller makes; every kind asks the server.</summary>
public enum BravelyEntitlementReadKind
{
    /// <summary>The ordinary read: asks the server.</summary>
    Default,

    /// <summary>Ask the server.</summary>
    Forced,

    /// <summary>Ask the server, as the confirmation read of a money surface that just opened.</summary>
    SurfaceOpen,
}

/// <summary>The outcome of a browser sign-in.</summary>
public sealed record SignInResult(bool Succeeded, bool WasCancelled, bool IsTransportFailure, string? ErrorMessage, string? BravelyAccountId);

/// <summary>
/// The app's account facade over <see cref="BravelyAccountManager"/>: the session, the access
/// state, trials, claims, the activation read, the offer screens and the account-wide inventory.
/// Its settings come from <c>terminaltags.client.json</c>.
/// </summary>
public sealed class BravelyAccountService : IAsyncDisposable
{
    /// <summary>The client file's name; <c>TERMINALTAGS_CLIENT_JSON</c> may name another file.</summary>
    public const string ClientFileName = "terminaltags.client.json";

    private readonly OfferSetupStore _offerSetups;
    private AccountEntitlements? _inventory;

    private BravelyAccountService(BravelyAccountManager manager, IBravelyStorage storage)
    {
        Manager = manager;
        SecretStore = storage;
        BravelyAccount.Diagnostics.BravelyDiagnostics.Shared.AttachAccountFacade(manager);
        var config = manager.Config;
        _offerSetups = new OfferSetupStore(config.AppSlug, config.LibVersion, OfferSetupStore.FetchPlatform(config.Platform),
            storage, () => manager.Journey, () => manager.Account?.BravelyAccountId, () => AccessState.IsUsable, FetchOfferSetupAsync);
    }

    public BravelyAccountManager Manager { get; }

    /// <summary>The account's secret store (session, onboarding state, sentinels).</summary>
    public IBravelyStorage SecretStore { get; }

    public bool IsSignedIn => Manager.IsSignedInOrOffline;

    public string? BravelyAccountId => Manager.Account?.BravelyAccountId;

    public string? SignedInEmail => Manager.Account?.Email;

    public string? InstallId => Manager.InstallId;

    public AccessState AccessState => Manager.AccessState;

    /// <summary>The last read holds the app's pro entitlement or the bundle.</summary>
    public bool IsProCached => IsProEntitlementSet(Manager.Entitlements);

    /// <summary>The account owns every app (the bundle entitlement).</summary>
    public bool OwnsBundle => _inventory?.ActiveEntitlements.Contains(Constants.BundleEntitlement) == true;

    public static bool IsProEntitlementSet(IReadOnlyList<Entitlement> entitlements) =>
        entitlements.Any(e => e.Active && (e.LookupKey == Constants.ProEntitlement || e.LookupKey == Constants.BundleEntitlement));

    /// <summary>
    /// Reads the client file, builds the manager on the default secret store and restores a stored
    /// session within <paramref name="ceiling"/>. Throws when the client file is missing or bad.
    /// </summary>
    public static async Task<BravelyAccountService> CreateAsync(string deviceId, CancellationToken ct, TimeSpan ceiling)
    {
        var config = ReadClientFile(Environment.GetEnvironmentVariable("TERMINALTAGS_CLIENT_JSON") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, ClientFileName));
        var storage = BravelyStorageFactory.CreateDefault(config.AppSlug);
        var manager = await BravelyAccountManager.CreateAsync(config, storage, null, ct).ConfigureAwait(false);
        await manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
        var service = new BravelyAccountService(manager, storage);
        await service.RestoreWithinAsync(ceiling, ct).ConfigureAwait(false);
        return service;
    }

    /// <summary>The manager's settings from the client file: app slug, the two service URLs and the sign-in scheme.</summary>
    internal static BravelyConfig ReadClientFile(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        string Text(string name) => root.GetProperty(name).GetString() is { Length: > 0 } value
            ? value
            : throw new InvalidDataException($"{ClientFileName}: '{name}' is empty.");
        var slug = Text("app_slug");
        var scheme = root.TryGetProperty("scheme", out var s) ? Enum.Parse<AuthScheme>(s.GetString()!, ignoreCase: true) : AuthScheme.MsalNoBroker;
        return new BravelyConfig(new Uri(Text("authority_url")), new Uri(Text("identity_url")), slug, slug,
            Constants.Version, typeof(BravelyAccountManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            new Uri("http://127.0.0.1:0/"), scheme)
        { Platform = "linux" };
    }

    public Task<bool> HasStoredSessionAsync(CancellationToken ct) => Manager.HasPersistedSessionAsync(ct);

    /// <summary>Restores a stored session, waiting at most <paramref name="within"/>.</summary>
    public async Task RestoreWithinAsync(TimeSpan within, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(within);
        try { await Manager.RestoreWithResultAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            DiagnosticLogBuffer.Shared.Add("info", "account", $"Session restore gave no answer within {within.TotalSeconds:0}s.");
        }
    }

    /// <summary>Asks the server for the entitlements: whether the app is owned, and whether the read answered.</summary>
    public async Task<(bool pro, bool answered)> ConfirmIsProAsync(CancellationToken ct = default)
    {
        var list = await Manager.GetEntitlementsAsync(forceRefresh: true, ct, confirmation: true).ConfigureAwait(false);
        return (IsProEntitlementSet(list), Manager.LastEntitlementReadResolved);
    }

    public async Task<AccessState> GetAccessStateAsync(BravelyEntitlementReadKind kind, CancellationToken ct)
    {
        if (IsSignedIn)
            await Manager.GetEntitlementsAsync(forceRefresh: true, ct,
                confirmation: kind == BravelyEntitlementReadKind.SurfaceOpen).ConfigureAwait(false);
        var access = AccessState;
        _offerSetups.AccessChanged(access.IsUsable);
        return access;
    }

    /// <summary>One activation read for the poller: the entitlements when the server answered.</summary>
    public async Task<ActivationPollRead> PollActivationOnceAsync(CancellationToken ct)
    {
        var list = await Manager.GetEntitlementsAsync(forceRefresh: true, ct, confirmation: true).ConfigureAwait(false);
        return Manager.LastEntitlementReadResolved ? ActivationPollRead.Answered(list) : ActivationPollRead.Unavailable();
    }

    public async Task<SignInResult> SignInAsync(ProviderHint provider, CancellationToken ct)
    {
        try
        {
            var account = await Manager.SignInAsync(ct, provider).ConfigureAwait(false);
            _ = _offerSetups.RefreshAsync(OfferSetupStore.Trigger.SignIn);
            return new SignInResult(true, false, false, null, account.BravelyAccountId);
        }
        catch (OperationCanceledException)
        {
            return new SignInResult(false, true, false, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or SocketException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "account", "Sign-in could not reach the account service.", ex);
            return new SignInResult(false, false, true, null, null);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "account", "Sign-in failed.", ex);
            return new SignInResult(false, false, false, ex is BravelyApiException ? ex.Message : null, null);
        }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        var ended = BravelyAccountId;
        await Manager.SignOutAsync(ct).ConfigureAwait(false);
        ClearAccountInventory();
        _offerSetups.AccountCleared(ended);
    }

    public Task<bool> TryMarkFirstOpenAsync() => BravelyInstallMetrics.TryMarkFirstOpenAsync(SecretStore);

    public Task<ClaimConsumeResult> ConsumePayFirstClaimAsync(string claimToken, CancellationToken ct) =>
        Manager.ConsumeClaimAsync(claimToken, ct);

    /// <summary>Starts the card-free trial; null when the service could not be asked.</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync(CancellationToken ct)
    {
        try { return await Manager.StartTrialAsync(Guid.NewGuid().ToString("N"), null, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "account", "Starting the trial failed.", ex);
            return null;
        }
    }

    /// <summary>Extends the card-free trial once; null when the service could not be asked.</summary>
    public async Task<TrialExtensionResult?> ExtendNoCardTrialAsync(CancellationToken ct)
    {
        try { return await Manager.ExtendTrialAsync(Guid.NewGuid().ToString("N"), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "account", "Extending the trial failed.", ex);
            return null;
        }
    }

    /// <summary>The offer screens from what is cached now, never waiting on a fetch.</summary>
    public ResolvedOfferScreens OfferScreensNow() => _offerSetups.ScreensNow(TerminalTagsOffers.Builtin);

    public Task<ResolvedOfferScreens> OfferScreensAsync() => _offerSetups.ScreensAsync(TerminalTagsOffers.Builtin);

    /// <summary>Re-reads which of the maker's apps the account owns.</summary>
    public async Task RefreshAccountInventoryAsync()
    {
        if (!IsSignedIn) return;
        try { _inventory = await Manager.GetAccountEntitlementsAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "account", "Reading the account's apps failed.", ex); }
    }

    public void ClearAccountInventory() => _inventory = null;

    /// <summary>Whether the last inventory read shows the app owned (this app also by its own entitlement).</summary>
    public bool OwnsAppCached(string appSlug) =>
        OwnsBundle || _inventory?.Apps.Any(a => a.AppSlug == appSlug) == true
        || (appSlug == Manager.Config.AppSlug && IsProCached);

    public ValueTask DisposeAsync() => Manager.DisposeAsync();

    /// <summary>GET the offer setup for the app and platform; any failure is an outcome, not a throw.</summary>
    private async Task<OfferSetupStore.FetchResult> FetchOfferSetupAsync(string app, string platform, string lib, CancellationToken ct)
    {
        try
        {
            var url = new Uri(Manager.Config.IdentityUrl,
                $"/api/offer-setup?app={Uri.EscapeDataString(app)}&platform={Uri.EscapeDataString(platform)}&v={Uri.EscapeDataString(lib)}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Bravely-Lib", lib);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await OfferHttp.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new OfferSetupStore.FetchResult.Status((int)response.StatusCode);
            return new OfferSetupStore.FetchResult.Body(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new OfferSetupStore.FetchResult.Failure();
        }
    }

    private static readonly HttpClient OfferHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
}
