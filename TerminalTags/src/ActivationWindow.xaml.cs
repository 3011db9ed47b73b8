/*
 * Hosts the upgrade popup, keeping at most one open window and showing pricing or a not-supported
 * notice depending on terminal support and Pro status. Checkout, trial and restore all run through
 * the shared activation service singleton, with a busy flag that lets only one operation run at a
 * time. The window subscribes to the service's entitlement event when it is built and unsubscribes
 * when it closes. That event, arriving on any thread, refreshes the account text and the
 * compatibility view.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TerminalTags.Services;
using BravelyAccount.OAuthClient;

namespace TerminalTags;

/// <summary>Upgrade popup opened from tray icon and contextual requests.</summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// Holds the open window for ShowInstance; cleared by the Closed handler so the next call
    /// builds a fresh window.
    /// </summary>
    private static ActivationWindow? _instance;
    /// <summary>
    /// Where the popup was opened from; sent with the paywall and upgrade analytics events.
    /// </summary>
    private readonly string _source;
    /// <summary>
    /// True while an async operation runs; each operation returns at once when it is set, so
    /// repeated clicks never start overlapping requests.
    /// </summary>
    private bool _busy;

    public ActivationWindow(string source = "tray")
    {
        _source = source;
        InitializeComponent();
        ProviderButtons.ProviderStyle = BravelyAccountWpf.BravelyProviderButtonStyle.Dark(
            Color.FromRgb(0xD9, 0x77, 0x06));
        // The service is a singleton that outlives this window, so OnClosed must remove this
        // handler or closed windows would keep receiving updates.
        ActivationService.Instance.EntitlementChanged += OnEntitlementChanged;
        UpdateAccountSummary();
        ApplyCompatibilityVerdict();

        // Enable window dragging from any area
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the button is no longer down when it runs; the exception is
                // swallowed so a missed drag does nothing.
                try { DragMove(); } catch { }
            }
        };

        AnalyticsService.Instance.TrackPaywallShown(_source);
    }

    /// <summary>
    /// When no supported terminal is installed and the user isn't Pro, a
    /// "not supported" treatment is shown inside the same window and
    /// pricing/checkout is hidden so users don't try to pay for something
    /// they can't run. A Pro user always sees the regular card.
    /// </summary>
    private void ApplyCompatibilityVerdict()
    {
        // A Pro user passes regardless of the preflight result, so the pricing card is hidden only
        // for non-Pro users with no supported terminal. This runs again on every entitlement
        // change, which lets a purchase restore the regular card.
        var supported = TerminalCompatibility.Preflight().Type != TerminalTags.Services.CompatVerdictType.NoSupportedTerminals
                        || ActivationService.Instance.IsPro;
        if (supported)
        {
            CompatBlockedPanel.Visibility = Visibility.Collapsed;
            FeaturesPanel.Visibility = Visibility.Visible;
            PlanPillsGrid.Visibility = Visibility.Visible;
            BuyButton.Visibility = Visibility.Visible;
            TrialButton.Visibility = Visibility.Visible;
        }
        else
        {
            CompatBlockedPanel.Visibility = Visibility.Visible;
            FeaturesPanel.Visibility = Visibility.Collapsed;
            PlanPillsGrid.Visibility = Visibility.Collapsed;
            BuyButton.Visibility = Visibility.Collapsed;
            TrialButton.Visibility = Visibility.Collapsed;
        }
    }

    private void CompatLearnMore_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://vendor.example/terminaltags#requirements");

    public static void ShowInstance(string source = "tray")
    {
        // IsLoaded guards against a stored window that is not loaded, in which case a new one
        // replaces it.
        if (_instance is null || !_instance.IsLoaded)
        {
            _instance = new ActivationWindow(source);
            // Clears the static so a later call creates a new window instead of activating a
            // closed one.
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }
        else
            _instance.Activate();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The main buy button takes the monthly plan, the same as the monthly pill.
    /// </summary>
    private async void Buy_Click(object sender, RoutedEventArgs e)
        => await StartCheckoutAsync("monthly");

    private async void PlanMonthly_Click(object sender, RoutedEventArgs e)
        => await StartCheckoutAsync("monthly");

    private async void PlanAnnual_Click(object sender, RoutedEventArgs e)
        => await StartCheckoutAsync("annual");

    private async void PlanLifetime_Click(object sender, RoutedEventArgs e)
        => await StartCheckoutAsync("lifetime");

    private async void Trial_Click(object sender, RoutedEventArgs e)
        => await StartTrialAsync();

    private async void Restore_Click(object sender, RoutedEventArgs e)
        => await RestoreAsync(null);

    private async void ProviderButtons_ProviderTapped(object? sender, ProviderHint provider)
        => await RestoreAsync(provider);

    private async Task StartCheckoutAsync(string plan)
    {
        if (_busy) return;
        AnalyticsService.Instance.TrackUpgradeClicked(_source);
        AnalyticsService.Instance.TrackPricingCtaClicked(plan, "paywall_win");
        // SetBusy(false) follows the await so the result status below replaces the "Opening
        // checkout..." text.
        SetBusy(true, "Opening checkout...");
        var result = await ActivationService.Instance.CreateCheckoutSessionAsync(plan);
        SetBusy(false);
        // A success without a checkout URL counts as a failure, since there is nothing to open.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.CheckoutUrl))
        {
            ShowStatus(MessageFor(result, "Couldn't start checkout."), isError: true);
            return;
        }

        // The window stays open; a completed purchase reaches it later through EntitlementChanged.
        OpenUrl(result.CheckoutUrl);
        ShowStatus("Checkout opened in your browser.");
    }

    private async Task StartTrialAsync()
    {
        if (_busy) return;
        SetBusy(true, "Starting trial...");
        var result = await ActivationService.Instance.StartTrialAsync();
        SetBusy(false);
        if (!result.IsSuccess)
        {
            ShowStatus(MessageFor(result, "Couldn't start the trial."), isError: true);
            return;
        }

        ShowStatus("Trial started. Pro is active on this PC.");
        // The pause keeps the confirmation visible briefly before the window closes.
        await Task.Delay(900);
        Close();
    }

    private async Task RestoreAsync(ProviderHint? providerHint)
    {
        if (_busy) return;
        SetBusy(true, "Signing in...");
        var signIn = await ActivationService.Instance.EnsureSignedInAsync("restore", providerHint: providerHint);
        // Busy is cleared only on this failure path; on success it stays set while the status
        // switches to the refresh step, so no button is usable between the two calls.
        if (!signIn.IsSuccess)
        {
            SetBusy(false);
            ShowStatus(MessageFor(signIn, "Couldn't sign in."), isError: true);
            return;
        }

        SetBusy(true, "Refreshing Pro access...");
        var refresh = await ActivationService.Instance.RefreshEntitlementsAsync();
        SetBusy(false);
        // The summary is refreshed even when the refresh fails, because sign-in alone changes what
        // it shows.
        UpdateAccountSummary();

        if (!refresh.IsSuccess)
        {
            ShowStatus(MessageFor(refresh, "No active Pro access was found for this account."), isError: true);
            return;
        }

        ShowStatus("Pro access is active on this PC.");
        await Task.Delay(900);
        Close();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://vendor.example/contact?app=terminaltags&platform=windows");

    private void OnEntitlementChanged()
    {
        // The event may fire off the UI thread; this re-queues the same method on the dispatcher,
        // and on that second call the check passes and the controls are updated.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnEntitlementChanged));
            return;
        }
        UpdateAccountSummary();
        ApplyCompatibilityVerdict();
    }

    private void UpdateAccountSummary()
    {
        var activation = ActivationService.Instance;
        // Three states: Pro, signed in without Pro, and signed out; the email is added only when
        // it is not blank.
        AccountStatusText.Text = activation.IsPro
            ? string.IsNullOrWhiteSpace(activation.AccountEmail)
                ? "Pro is active for this Bravely Account."
                : $"Pro is active for {activation.AccountEmail}."
            : activation.IsSignedIn
                ? string.IsNullOrWhiteSpace(activation.AccountEmail)
                    ? "Signed in with a Bravely Account. Pro is not active yet."
                    : $"Signed in as {activation.AccountEmail}. Pro is not active yet."
                : "Sign in only when you want to buy, start a trial, or sync your purchases.";

        // Provider sign-in buttons appear only while signed out; the sync button replaces them
        // once signed in.
        ProviderButtons.Visibility = activation.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
        RestoreButton.Visibility = activation.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        RestoreButton.Content = "Sync purchases";
    }

    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        BuyButton.IsEnabled = !busy;
        MonthlyButton.IsEnabled = !busy;
        AnnualButton.IsEnabled = !busy;
        LifetimeButton.IsEnabled = !busy;
        TrialButton.IsEnabled = !busy;
        RestoreButton.IsEnabled = !busy;
        // Every action button is disabled together with setting the flag, so the UI matches the
        // guard in each async method.
        ProviderButtons.IsBusy = busy;
        if (!string.IsNullOrWhiteSpace(status))
            ShowStatus(status);
    }

    private static string MessageFor(ActivationResult result, string fallback)
    {
        // Specific failure types get fixed wording; others prefer the service message and fall
        // back to the caller's text. Example: a ServerError with no Message and no Reason during
        // checkout yields "Couldn't start checkout. (server_error)".
        return result.Type switch
        {
            ActivationResultType.Cancelled => "Sign-in did not finish. Try again when your browser is ready.",
            ActivationResultType.NetworkError => result.Message ?? "Couldn't reach Harbor Lane Software. Check your connection and try again.",
            ActivationResultType.InvalidCallback => "The sign-in response was invalid. Try starting sign-in again.",
            ActivationResultType.ServerError => result.Message ?? $"{fallback} ({result.Reason ?? "server_error"})",
            ActivationResultType.SignedOut => "Sign in with your Bravely Account first.",
            ActivationResultType.Inactive => result.Message ?? fallback,
            ActivationResultType.Failed => result.Message ?? fallback,
            _ => result.Message ?? fallback,
        };
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser; any launch
            // failure is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ShowStatus(string message, bool isError = false)
    {
        // An empty message hides the status line instead of showing a blank one.
        if (string.IsNullOrEmpty(message))
        {
            StatusMessage.Visibility = Visibility.Collapsed;
            return;
        }

        StatusMessage.Text = message;
        // Errors and successes get different fixed colors; a new brush is built on every call.
        StatusMessage.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
            : new SolidColorBrush(Color.FromRgb(0x4C, 0xC9, 0x64));
        StatusMessage.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Removes the handler added in the constructor so the singleton service stops calling into
        // this window.
        ActivationService.Instance.EntitlementChanged -= OnEntitlementChanged;
        base.OnClosed(e);
    }
}
