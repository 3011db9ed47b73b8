/*
 * Runs a login-first onboarding window. On first load, a signed-in user goes through claim and
 * entitlement checks, and the window then closes, shows an account-aware sign-in screen or shows
 * the three-slot offer. Anyone else sees plain sign-in. Sign-in, claim consumption, browser
 * checkout, manager entitlement events and window refocus after checkout all converge on
 * RouteAfterAuthAsync or CompleteActivatedAsync. These refresh entitlements, record purchase
 * analytics and close the window. Shared flags stop handlers from overlapping or completing twice,
 * and each new activation wait cancels the previous _activationCts so only one wait stays live.
 */
using System;
using BravelyAccount.Offer;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravelyAccount;
using BravelyAccount.OAuthClient;
using BravelyAccountWpf;
using TerminalTags.Onboarding;
using TerminalTags.Services;

namespace TerminalTags;

public partial class LoginFirstOnboardingWindow : Window
{
    /// <summary>
    /// SignIn and AccountAwareSignIn show the same panel and use the same size class; they differ
    /// only in the signed-in email shown and in analytics.
    /// </summary>
    private enum Step { SignIn, AccountAwareSignIn, Offer }

    /// <summary>
    /// Loaded once per window; its pending claim token is consumed after authentication and cleared
    /// once activation completes.
    /// </summary>
    private readonly PendingClaimStore _claims = PendingClaimStore.Load();
    /// <summary>
    /// Null when the app has no account observer; the activation-wait paths and checkout check for
    /// null before using it.
    /// </summary>
    private readonly BravelyAccountManager? _manager =
        (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager;

    /// <summary>
    /// Re-entrancy guard shared by sign-in, checkout and sync; each of these handlers returns at
    /// once while another one holds it.
    /// </summary>
    private bool _isWorking;
    /// <summary>
    /// Reset on sign-out so the next account again emits paywall_shown and slot_viewed the first
    /// time the offer appears.
    /// </summary>
    private bool _paywallShownTracked;
    private bool _routedFirstAppear;
    /// <summary>
    /// Set only by CompleteAndClose; it makes repeated close requests and late entitlement events
    /// no-ops.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Never reset, so refresh, claim clearing, purchase analytics and close run at most once per
    /// window.
    /// </summary>
    private bool _activationCompleting;
    /// <summary>
    /// A refocus within 45 seconds of the last focus-triggered poll does not start another
    /// activation wait.
    /// </summary>
    private static readonly TimeSpan FocusRefreshMinInterval = TimeSpan.FromSeconds(45);
    private DateTime _lastFocusRearmUtc = DateTime.MinValue;
    /// <summary>
    /// Null until the constructor's ApplyStepSize call, so that first call always sizes the window.
    /// </summary>
    private OfferWindowStep? _appliedSizeClass;
    /// <summary>
    /// Token of the current activation wait; every path that starts a wait cancels the previous one
    /// before replacing it.
    /// </summary>
    private CancellationTokenSource? _activationCts;
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// Set only after a checkout URL was launched; until then, window activation does nothing.
    /// </summary>
    private bool _checkoutOpened;
    /// <summary>
    /// Slot wire of the last checkout or consumed claim, used to attribute purchase_completed when
    /// activation arrives through another path.
    /// </summary>
    private string? _lastCheckoutWire;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so at most one focus-triggered activation wait runs at a
    /// time.
    /// </summary>
    private int _activationInFlight;

    public LoginFirstOnboardingWindow()
    {
        InitializeComponent();

        SignInScreen.AppName = "Terminal Tags";
        SignInScreen.ValueLine = "Spot and jump to the right window at a glance.";

        // Loads every frame of the embedded icon eagerly and keeps the widest one; Freeze makes
        // the chosen frame immutable before it is handed to the sign-in screen.
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
            new Uri("pack://application:,,,/icon.ico"),
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        System.Windows.Media.Imaging.BitmapFrame best = decoder.Frames[0];
        foreach (var frame in decoder.Frames)
        {
            // With 16, 32 and 256 px frames the 256 px frame wins; on equal widths the earlier
            // frame is kept.
            if (frame.PixelWidth > best.PixelWidth) best = frame;
        }
        best.Freeze();
        SignInScreen.AppIcon = best;
        SignInScreen.ProviderStyle = BravelyProviderButtonStyle.Dark(System.Windows.Media.Color.FromRgb(217, 119, 6));
        SignInScreen.PrivacyUri = new Uri("https://vendor.example/privacy/terminaltags");
        SignInScreen.TermsUri = new Uri("https://vendor.example/terms/terminaltags");
        ActivationOverlay.Theme = OfferTheme.For("terminaltags");

        SignInScreen.ContinueToPlansRequested += SignInScreen_ContinueToPlansRequested;
        SignInScreen.UseDifferentAccountRequested += SignInScreen_UseDifferentAccountRequested;

        // Removed again in the Closed handler, so a closed window stops reacting to entitlement
        // changes.
        if (_manager is not null)
        {
            _manager.EntitlementsChanged += OnManagerEntitlementsChanged;
        }

        Loaded += LoginFirstOnboardingWindow_Loaded;
        Activated += LoginFirstOnboardingWindow_Activated;
        Closed += LoginFirstOnboardingWindow_Closed;

        // Sizes for the sign-in step before first show, so the window first appears at sign-in
        // dimensions.
        ApplyStepSize(Step.SignIn);
    }

    private void LoginFirstOnboardingWindow_Closed(object? sender, EventArgs e)
    {
        if (_manager is not null)
        {
            _manager.EntitlementsChanged -= OnManagerEntitlementsChanged;
        }
        SignInScreen.ContinueToPlansRequested -= SignInScreen_ContinueToPlansRequested;
        SignInScreen.UseDifferentAccountRequested -= SignInScreen_UseDifferentAccountRequested;
        // Cancelling lets pending activation waits and sign-in calls end through their
        // OperationCanceledException handlers instead of continuing against a closed window.
        _activationCts?.Cancel();
        _activationCts?.Dispose();
        _activationCts = null;
        _signInCts?.Cancel();
        _signInCts?.Dispose();
        _signInCts = null;
    }

    private async void LoginFirstOnboardingWindow_Activated(object? sender, EventArgs e)
    {
        // Refocus counts only after a browser checkout; returning to the window is taken as a cue
        // that the purchase may be done.
        if (!_checkoutOpened) return;

        if (ActivationService.Instance.IsUnlocked)
        {
            CompleteAndClose();
            return;
        }

        if (_manager is null || !ActivationService.Instance.IsSignedIn) return;

        var now = DateTime.UtcNow;
        // Example: last poll at 30 s, focus at 60 s gives 30 s, under 45 s, so nothing happens; at
        // 80 s (50 s) a new poll starts.
        if (now - _lastFocusRearmUtc < FocusRefreshMinInterval) return;
        // Only the caller that swaps 0 to 1 proceeds; the timestamp is updated only after winning
        // this swap.
        if (Interlocked.CompareExchange(ref _activationInFlight, 1, 0) != 0) return;
        _lastFocusRearmUtc = now;

        var cts = new CancellationTokenSource();
        // Cancels whichever wait was live, such as the checkout wait, so this token is the only
        // active one.
        _activationCts?.Cancel();
        _activationCts = cts;
        try
        {
            var activated = await _manager.WaitForActivationAsync(
                "terminaltags_pro", cts.Token);
            // The cancellation check drops a result from a wait that a newer wait or window close
            // has already replaced.
            if (activated && !cts.IsCancellationRequested)
            {
                await CompleteActivatedAsync(_lastCheckoutWire);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warn("commerce", "focus re-arm activation poll failed", ex);
        }
        finally
        {
            // Released in finally so a later refocus can poll again even after a failure or
            // cancellation.
            Interlocked.Exchange(ref _activationInFlight, 0);
        }
    }

    private void LoginFirstOnboardingWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Routing runs once per window instance, even if Loaded is raised again.
        if (_routedFirstAppear) return;
        _routedFirstAppear = true;
        RouteOnFirstAppear();
    }

    private void RouteOnFirstAppear()
    {
        if (ActivationService.Instance.IsSignedIn)
        {
            SignInScreen.SignedInEmail = null;
            SignInScreen.BusyText = "Checking your account…";
            SignInScreen.IsBusy = true;
            // launchRelaunch sends a signed-in but unentitled user to the account-aware screen
            // rather than straight to the offer; entitlements are refreshed because none came from
            // a fresh sign-in.
            _ = RouteAfterAuthAsync(entitlementsCarriedByAuth: false, launchRelaunch: true);
        }
        else
        {
            ShowSignIn();
        }
    }

    private void ShowSignIn()
    {
        SignInScreen.IsBusy = false;
        SignInScreen.SignedInEmail = null;
        SignInScreen.BusyText = "Finish signing in using your browser.";
        SignInScreen.ErrorMessage = null;
        // Reflects only whether a network interface reports being available at this moment; no
        // server is contacted.
        SignInScreen.IsOffline = !NetworkInterface.GetIsNetworkAvailable();
        Show(Step.SignIn);
        _ = AnalyticsService.Instance.Capture("login_screen_shown", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["install_id"] = InstallIdOrFallback(),
        });
    }

    private void SignInScreen_RetryRequested(object? sender, EventArgs e)
    {
        SignInScreen.ErrorMessage = null;
        SignInScreen.IsOffline = !NetworkInterface.GetIsNetworkAvailable();
    }

    private async void SignInScreen_ProviderTapped(object? sender, ProviderHint provider)
    {
        if (_isWorking) return;
        _isWorking = true;
        SignInScreen.IsBusy = true;
        SignInScreen.ErrorMessage = null;

        var signInCts = new CancellationTokenSource();
        // Kept in a field so SignInScreen_SignInCancelRequested can cancel it; the local copy is
        // what finally disposes.
        _signInCts = signInCts;

        try
        {
            var result = await ActivationService.Instance.EnsureSignedInAsync(
                source: "login_first", provider: provider, cancellationToken: signInCts.Token);

            if (!result.IsSuccess)
            {
                // A user-cancelled sign-in leaves no error text; other failures show the service
                // message or a generic one.
                if (result.Type != ActivationResultType.Cancelled)
                {
                    SignInScreen.ErrorMessage = result.Message ?? "Sign-in didn't complete. Please try again.";
                }
                return;
            }

            // True skips the separate entitlement refresh in RouteAfterAuthAsync after a fresh
            // sign-in.
            await RouteAfterAuthAsync(entitlementsCarriedByAuth: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("auth", "login-first sign-in failed", ex);
            SignInScreen.ErrorMessage = "Sign-in didn't complete. Please try again.";
        }
        finally
        {
            _signInCts = null;
            signInCts.Dispose();
            SignInScreen.IsBusy = false;
            _isWorking = false;
        }
    }

    private void SignInScreen_SignInCancelRequested(object? sender, EventArgs e)
    {
        // Ignored when no sign-in is running, so the token being cancelled always belongs to the
        // active attempt.
        if (!_isWorking) return;
        _signInCts?.Cancel();
    }

    /// <summary>
    /// Order: consume any pending purchase claim, wait for activation if it bound, refresh
    /// entitlements only if neither sign-in nor the wait supplied them, then route. Example:
    /// launch-time user, no claim, still locked, goes to the account-aware screen; the same state
    /// after a provider tap goes to the offer.
    /// </summary>
    private async Task RouteAfterAuthAsync(bool entitlementsCarriedByAuth = false, bool launchRelaunch = false)
    {
        bool claimRefreshedEntitlements = false;
        if (_claims.HasPendingPurchase)
        {
            try
            {
                var consume = await ActivationService.Instance.ConsumeClaimAsync(_claims.PendingClaimToken);
                if (consume.Bound)
                {
                    _ = AnalyticsService.Instance.Capture("account_linked", new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["app_slug"] = "terminaltags",
                        ["status"] = consume.Status ?? "reconciled",
                    });

                    if (_manager is not null)
                    {
                        // Attributes the eventual purchase_completed event to the slot stored with
                        // the pending claim.
                        _lastCheckoutWire = _claims.PendingOfferSlot;
                        var cts = new CancellationTokenSource();
                        _activationCts?.Cancel();
                        _activationCts = cts;

                        ActivationOverlay.Detail = "Hang tight while we confirm your purchase.";
                        ActivationOverlay.Show();
                        try
                        {
                            var activated = await _manager.WaitForActivationAsync(
                                "terminaltags_pro", cts.Token);
                            // Set whether or not activation arrived, so the refresh below is
                            // skipped; a cancelled wait leaves it false.
                            claimRefreshedEntitlements = true;
                            if (activated)
                            {
                                // Closes the window via CompleteAndClose; the routing below then
                                // finds _closed set or IsUnlocked true and does nothing more.
                                await CompleteActivatedAsync(_lastCheckoutWire);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        finally
                        {
                            ActivationOverlay.Hide();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Claim or wait failures are logged and routing continues, so the user still
                // reaches sign-in, offer or close.
                Log.Warn("commerce", "claim consume failed (recoverable)", ex);
            }
        }

        if (!entitlementsCarriedByAuth && !claimRefreshedEntitlements)
        {
            try { await ActivationService.Instance.RefreshEntitlementsAsync(); }
            catch (Exception ex) { Log.Warn("commerce", "entitlement refresh failed", ex); }
        }

        // Routing is decided only by IsUnlocked after the steps above, whatever the claim
        // produced.
        if (ActivationService.Instance.IsUnlocked)
        {
            CompleteAndClose();
        }
        else if (launchRelaunch)
        {
            ShowAccountAwareSignIn();
        }
        else
        {
            ShowOffer();
        }
    }

    private void ShowAccountAwareSignIn()
    {
        SignInScreen.IsBusy = false;
        SignInScreen.ErrorMessage = null;
        SignInScreen.IsOffline = !NetworkInterface.GetIsNetworkAvailable();
        SignInScreen.SignedInEmail = AccountEmailOrFallback();
        Show(Step.AccountAwareSignIn);
        _ = AnalyticsService.Instance.Capture("login_screen_shown", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["variant"] = "account_aware_no_plan",
            ["install_id"] = InstallIdOrFallback(),
        });
    }

    private void SignInScreen_ContinueToPlansRequested(object? sender, EventArgs e)
    {
        SignInScreen.SignedInEmail = null;
        ShowOffer();
    }

    private void SignInScreen_UseDifferentAccountRequested(object? sender, EventArgs e)
    {
        // Ignored while sign-in, checkout or sync runs; otherwise signs out and rearms paywall
        // tracking for the next account.
        if (_isWorking) return;
        ActivationService.Instance.SignOut();
        _paywallShownTracked = false;
        SignInScreen.SignedInEmail = null;
        ShowSignIn();
    }

    private static string AccountEmailOrFallback()
    {
        try
        {
            var email = (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager?.Account?.Email
                ?? ActivationService.Instance.AccountEmail;
            // Prefers the manager's account email, then the service's; blank or a thrown exception
            // falls back to a generic phrase.
            return string.IsNullOrWhiteSpace(email) ? "your Bravely Account" : email!;
        }
        catch
        {
            return "your Bravely Account";
        }
    }

    private void ShowOffer()
    {
        OfferStatus = null;
        // Slots are rebuilt each time the offer is shown, but view analytics fire only once per
        // account (see _paywallShownTracked).
        var slots = BravelyOffer.Slots(
            "Terminal Tags",
            "terminaltags",
            AppValueType.IvaDeveloperTool,
            withFreeTrial: true);
        OfferGrid.Theme = OfferTheme.For("terminaltags");
        OfferGrid.Eyebrow = "Terminal Tags · Terminal Workflow";
        OfferGrid.Headline = "Know which window is which, at a glance.";
        OfferGrid.Subhead = "Give every terminal window a color and a label so you always know which is which at a glance. A focused, native developer tool for Mac and Windows.";
        OfferGrid.Slots = slots;
        OfferGrid.IsBusy = false;
        OfferGrid.BusySlot = null;
        Show(Step.Offer);

        if (!_paywallShownTracked)
        {
            _paywallShownTracked = true;
            _ = AnalyticsService.Instance.Capture("paywall_shown", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["app_slug"] = "terminaltags",
                ["app_type"] = "iva",
                ["slots_shown"] = 3,
                ["surface"] = "post_auth_offer",
                ["install_id"] = InstallIdOrFallback(),
            });
            foreach (var slot in slots)
            {
                _ = AnalyticsService.Instance.Capture("slot_viewed", new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["slot"] = slot.Slot.WireValue(),
                    ["source"] = "post_auth_offer",
                    ["surface"] = "windows_onboarding",
                    ["model"] = "3slot",
                    ["install_id"] = InstallIdOrFallback(),
                });
            }
        }
    }

    private async void OfferGrid_SlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
    {
        if (_isWorking) return;
        var wire = e.Slot.WireValue();
        // Maps the slot to a plan token; for example Gso becomes premium_annual and any unlisted
        // slot becomes onetime.
        var token = PlanTokenFor(e.Slot);
        _isWorking = true;
        OfferGrid.BusySlot = e.Slot;
        OfferStatus = null;

        try
        {
            _ = AnalyticsService.Instance.Capture("slot_selected", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["slot"] = wire,
                ["source"] = "post_auth_offer",
                ["surface"] = "windows_onboarding",
                ["model"] = "3slot",
                ["install_id"] = InstallIdOrFallback(),
            });

            // Both analytics events fire before the manager check, so they are recorded even when
            // checkout cannot start.
            _ = AnalyticsService.Instance.Capture("checkout_started", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["slot"] = wire,
                ["offer_slot"] = e.Slot.TelemetryValue(),
                ["plan"] = token,
                ["sku"] = wire,
                ["model"] = "3slot",
            });

            if (_manager is null)
            {
                OfferStatus = "Checkout is unavailable right now. Please try again.";
                return;
            }

            var checkout = await ActivationService.Instance.CreateCheckoutSessionAsync(token);
            OfferGrid.BusySlot = null;
            if (!checkout.IsSuccess || string.IsNullOrWhiteSpace(checkout.CheckoutUrl))
            {
                OfferStatus = checkout.Message ?? "Checkout is unavailable right now. Please try again.";
                return;
            }

            // Opens the checkout URL through the shell, i.e. the user's default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = checkout.CheckoutUrl,
                UseShellExecute = true,
            });
            // Arms the Activated handler so refocusing the window can also detect completion.
            _checkoutOpened = true;
            _lastCheckoutWire = wire;
            OfferStatus = null;
            ActivationOverlay.Detail = "Finish your purchase in your browser. We'll unlock Terminal Tags automatically.";

            var cts = new CancellationTokenSource();
            _activationCts?.Cancel();
            _activationCts = cts;
            ActivationOverlay.Show();
            // Cancelled when continue-in-background is chosen; that handler hides the overlay and
            // the cancellation is swallowed below.
            var activated = await _manager.WaitForActivationAsync("terminaltags_pro", cts.Token);
            ActivationOverlay.Hide();

            if (activated)
            {
                await CompleteActivatedAsync(wire);
                return;
            }

            // The wait ended without activation, so the offer returns with guidance to sync later.
            Show(Step.Offer);
            OfferStatus = "Still finishing up. Once your purchase completes, Terminal Tags unlocks automatically — or tap Sync purchases.";
            _ = AnalyticsService.Instance.Capture("checkout_activation_delayed", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["source"] = "login_first_onboarding",
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("commerce", "login-first checkout failed", ex);
            OfferStatus = "Checkout is unavailable right now. Please try again.";
        }
        finally
        {
            // Always clears the busy slot and guard, including on early return and cancellation.
            OfferGrid.BusySlot = null;
            _isWorking = false;
        }
    }

    private async void SyncPurchases_Click(object sender, RoutedEventArgs e)
    {
        if (_isWorking) return;
        _isWorking = true;
        OfferStatus = "Checking your account…";
        try
        {
            // Refreshes entitlements and closes if unlocked; otherwise leaves the user on the
            // offer with a status message.
            await ActivationService.Instance.RefreshEntitlementsAsync();
            if (ActivationService.Instance.IsUnlocked)
            {
                _ = AnalyticsService.Instance.Capture("restore_completed", new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["source"] = "login_first_onboarding",
                });
                CompleteAndClose();
                return;
            }
            OfferStatus = "No purchase found on this account yet.";
        }
        catch (Exception ex)
        {
            Log.Warn("commerce", "sync purchases failed", ex);
            OfferStatus = "We couldn't check your account. Please try again.";
        }
        finally
        {
            _isWorking = false;
        }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        ActivationService.Instance.SignOut();
        _paywallShownTracked = false;
        OfferStatus = null;
        ShowSignIn();
    }

    /// <summary>
    /// Stops the foreground wait and starts a service background refresh; a later premium
    /// entitlement event can still complete and close the window.
    /// </summary>
    private void ActivationOverlay_ContinueInBackgroundRequested(object? sender, EventArgs e)
    {
        _ = AnalyticsService.Instance.Capture("activation_overlay_cancelled", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["mode"] = "continue_in_background",
            ["app_slug"] = "terminaltags",
        });
        Log.Info("commerce", "Activation overlay dismissed by user (continue in background); background activation continues.");
        _activationCts?.Cancel();
        ActivationService.Instance.StartBackgroundRefresh();
        ActivationOverlay.Hide();
        Show(Step.Offer);
        OfferStatus = "Still finishing up in the background. Once your purchase completes, Terminal Tags unlocks automatically — or tap Sync purchases.";
    }

    private void Show(Step step)
    {
        var signInVisible = step == Step.SignIn || step == Step.AccountAwareSignIn;
        StepSignIn.Visibility = signInVisible ? Visibility.Visible : Visibility.Collapsed;
        StepOffer.Visibility = step == Step.Offer ? Visibility.Visible : Visibility.Collapsed;
        ApplyStepSize(step);
    }

    private void ApplyStepSize(Step step)
    {
        var signInVisible = step == Step.SignIn || step == Step.AccountAwareSignIn;
        var target = signInVisible ? OfferWindowStep.SignIn : OfferWindowStep.Offer;
        // Skips resizing when the size class is unchanged, so switching between the two sign-in
        // variants keeps the user's size and position.
        if (_appliedSizeClass == target) return;
        _appliedSizeClass = target;
        try
        {
            var work = SystemParameters.WorkArea;
            OfferWindowSize size;
            double minWidth, minHeight;
            if (signInVisible)
            {
                size = BravelyOfferWindowSizer.Preferred(
                    work.Width, work.Height, OfferWindowStep.SignIn);
                minWidth = size.Width;
                minHeight = size.Height;
            }
            else
            {
                size = BravelyOfferWindowSizer.Preferred(
                    work.Width, work.Height, OfferWindowStep.Offer);
                // On the offer step the minimum is 640x480, capped to the preferred size; a
                // preferred 600x450 on a small screen makes the minimum 600x450.
                minWidth = 640;
                minHeight = 480;
            }
            MinWidth = Math.Min(minWidth, size.Width);
            MinHeight = Math.Min(minHeight, size.Height);
            Width = size.Width;
            Height = size.Height;
            // Centers in the work area; for a 1920-wide area and a 1200-wide window, Left is
            // work.Left + 360. An oversized window is pinned to the top-left edge.
            Left = work.Left + Math.Max(0, (work.Width - size.Width) / 2);
            Top = work.Top + Math.Max(0, (work.Height - size.Height) / 2);
        }
        catch
        {
        }
    }

    private void EmitPurchaseCompleted(string? slotWire)
    {
        // Null becomes an empty wire, which the string overload maps to the onetime plan.
        var normalized = slotWire ?? "";
        _ = AnalyticsService.Instance.Capture("purchase_completed", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["slot"] = normalized,
            ["offer_slot"] = normalized,
            ["product_id"] = normalized,
            ["plan"] = PlanTokenFor(normalized),
            ["channel"] = "paddle",
            ["app_slug"] = "terminaltags",
        });
        _ = AnalyticsService.Instance.Capture("subscription_activated", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["source"] = "login_first_onboarding",
        });
    }

    /// <summary>
    /// Write-only; null or whitespace hides the status line, any other text shows it.
    /// </summary>
    private string? OfferStatus
    {
        set
        {
            OfferStatusText.Text = value ?? "";
            OfferStatusText.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private static string InstallIdOrFallback()
    {
        try
        {
            var installId = (System.Windows.Application.Current as App)?.BravelyAccountObserver?.InstallId;
            // Falls back to the service device id when the observer's install id is missing, blank
            // or throws.
            return string.IsNullOrWhiteSpace(installId) ? ActivationService.Instance.DeviceId : installId!;
        }
        catch
        {
            return ActivationService.Instance.DeviceId;
        }
    }

    /// <summary>
    /// Must stay consistent with the string overload below; unlisted slots map to onetime.
    /// </summary>
    private static string PlanTokenFor(BravelyAccount.Offer.OfferSlot slot) => slot switch
    {
        BravelyAccount.Offer.OfferSlot.Hook => "onetime",
        BravelyAccount.Offer.OfferSlot.Gso => "premium_annual",
        BravelyAccount.Offer.OfferSlot.FrontLtv => "premium_lifetime",
        _ => "onetime",
    };

    /// <summary>
    /// Wire-string counterpart of the slot overload; null or unknown wires map to onetime.
    /// </summary>
    private static string PlanTokenFor(string? slotWire) => slotWire switch
    {
        "HOOK" => "onetime",
        "GSO" => "premium_annual",
        "FRONT_LTV" => "premium_lifetime",
        _ => "onetime",
    };

    private async Task CompleteActivatedAsync(string? slotWire)
    {
        // First caller wins; the flag is set before the first await, so concurrent callers on the
        // UI thread return immediately.
        if (_activationCompleting) return;
        _activationCompleting = true;

        try
        {
            await ActivationService.Instance.RefreshEntitlementsAsync();
        }
        catch (Exception ex)
        {
            // A failed refresh does not block completion; the manager already reported activation.
            Log.Warn("commerce", "entitlement sync after activation failed; using manager snapshot", ex);
        }

        // Clears the claim so a later launch does not consume the same purchase token again.
        if (_claims.HasPendingPurchase) _claims.ClearPendingPurchase();
        EmitPurchaseCompleted(slotWire);
        CompleteAndClose();
    }

    private void OnManagerEntitlementsChanged(object? sender, EntitlementsChangedEventArgs e)
    {
        // The manager may raise this off the UI thread; the handler re-posts itself to the
        // dispatcher before touching window state.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnManagerEntitlementsChanged(sender, e)));
            return;
        }

        if (_closed) return;
        if (!e.IsPremiumActive) return;

        // Fire-and-forget; _activationCompleting makes this safe alongside the other completion
        // paths.
        _ = CompleteActivatedAsync(_lastCheckoutWire);
    }

    private void CompleteAndClose()
    {
        // Guards against closing twice when several completion paths reach here.
        if (_closed) return;
        _closed = true;
        Close();
    }

}
