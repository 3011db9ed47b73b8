using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia.Threading;
using TerminalTags.Services;

namespace TerminalTags.ViewModels;

/// <summary>
/// Backs the sign-in gate.
/// </summary>
public sealed class SignInViewModel : ViewModelBase
{
    private readonly BravelyAccountService? account;
    private readonly AnalyticsService analytics;
    private readonly bool canReinit;

    private bool _isBusy;
    private string? _errorMessage;
    private bool _isOffline;

    public SignInViewModel(BravelyAccountService account, AnalyticsService analytics)
    {
        this.account = account;
        this.analytics = analytics;
    }

    /// <summary>The host couldn't be reached at startup, so there is no client to run.</summary>
    public SignInViewModel(AnalyticsService analytics, bool offline)
    {
        this.analytics = analytics;
        canReinit = true;
        _isOffline = offline;
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    /// <summary>Drives the offline panel instead of the gating card.</summary>
    public bool IsOffline
    {
        get => _isOffline;
        private set => SetField(ref _isOffline, value);
    }

    /// <summary>Raised once sign-in succeeds.</summary>
    public event Action? SignedIn;

    /// <summary>Fired on retry so the host can re-create the client and SDK.</summary>
    public event Action? ReinitRequested;

    public void OnViewed()
    {
        analytics.Track("login_screen_shown", new()
        {
            ["app_slug"] = "terminaltags",
            ["platform"] = "linux",
            ["install_id"] = account?.InstallId,
            ["product_id"] = "terminaltags_onetime"
        });

        // Built through the offline constructor, a startup offline flag stays set even if a
        // network interface now reports available; otherwise only current network availability
        // decides.
        IsOffline = canReinit ? IsOffline || !NetworkInterface.GetIsNetworkAvailable() : !NetworkInterface.GetIsNetworkAvailable();
    }

    public void Retry()
    {
        ErrorMessage = null;
        IsOffline = !NetworkInterface.GetIsNetworkAvailable();
        // With a live client, retry only re-checks the network; the host is asked to re-create
        // things only in the offline case.
        if (canReinit)
        {
            ReinitRequested?.Invoke();
        }
    }

    public async Task SignInAsync(AuthProvider provider)
    {
        // Ignores a second sign-in while one is already running.
        if (IsBusy)
        {
            return;
        }

        // Only the offline constructor leaves account null.
        if (account is null)
        {
            // The host couldn't be reached at startup, so there's no client to run.
            IsOffline = true;
            ReinitRequested?.Invoke();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsBusy = true;
            ErrorMessage = null;
        });

        string accountId;
        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, so every property change
            // and event after this goes through the dispatcher.
            var result = await account.SignInAsync(provider).ConfigureAwait(false);
            // A cancelled browser flow shows no error; the message cleared earlier stays empty.
            if (result.WasCancelled)
            {
                analytics.Track("auth_browser_cancelled");
                return;
            }

            // Host unreachable: there's nothing to retry against until the network
            // comes back, so hand off to the offline panel rather than the gate.
            if (result.IsTransportFailure)
            {
                await Dispatcher.UIThread.InvokeAsync(() => IsOffline = true);
                return;
            }

            if (!result.Succeeded)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    ErrorMessage = result.ErrorMessage ?? "Sign-in didn't complete. Please try again.");
                analytics.Track("auth_failed");
                return;
            }

            accountId = result.BravelyAccountId!;
            analytics.Identify(accountId);
            analytics.Track("sign_in_completed", new()
            {
                ["provider"] = provider.ToString().ToLowerInvariant(),
                ["install_id"] = account.InstallId
            });

            await Dispatcher.UIThread.InvokeAsync(() => SignedIn?.Invoke());
        }
        finally
        {
            // Runs on every exit, including cancellation, transport failure and thrown exceptions,
            // so the gate never stays stuck busy.
            await Dispatcher.UIThread.InvokeAsync(() => IsBusy = false);
        }
    }
}
