/*
 * Drives the purchase screen: it exposes fixed marketing text, offer slots and a theme, and runs
 * checkout and purchase-restore flows against the account service while reporting each step to
 * analytics. A purchase goes through BuyAsync, which opens checkout, then waits on an
 * ActivationPoller and raises ProActivated on the UI thread once activation succeeds.
 * SyncPurchasesAsync instead refreshes the account's pro status and raises the same event if it is
 * set. Both flows share the IsBusy flag, which disables both commands while either runs and makes
 * BuyAsync ignore calls made while busy.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using BravelyAccount.Offer;
using TerminalTags.Services;

namespace TerminalTags.ViewModels;

public sealed class PaywallViewModel : ViewModelBase
{
    private readonly BravelyAccountService account;
    private readonly AnalyticsService analytics;

    public PaywallViewModel(BravelyAccountService account, AnalyticsService analytics)
    {
        this.account = account;
        this.analytics = analytics;

        Slots = BravelyOffer.Slots(
            "Terminal Tags",
            "terminaltags",
            AppValueType.Utilities,
            showDistribution: true);
        Theme = OfferTheme.For("terminaltags");

        // Both commands read the backing field rather than IsBusy, and the IsBusy setter
        // re-queries them, so the buttons re-enable after a flow ends.
        SyncPurchasesCommand = new RelayCommand(
            SyncPurchasesAsync,
            () => !_isBusy);

        SignOutCommand = new RelayCommand(
            () => SignOutRequested?.Invoke(),
            () => !_isBusy);
    }

    // ── Branded copy ─────────────────────────────────────────────────────
    public string Eyebrow => "Terminal Tags · Terminal Workflow";
    public string Headline => "Know which window is which, at a glance.";

    public string Subhead =>
        "Give every terminal window a color and a label so you always know " +
        "which is which at a glance. A focused, native developer tool for " +
        "Mac, Windows, and Linux.";

    public System.Collections.Generic.IReadOnlyList<OfferSlotCopy> Slots { get; }
    public OfferTheme Theme { get; }

    // ── Observable state ─────────────────────────────────────────────────
    private string? _statusMessage;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The commands are notified only when SetField reports that the value actually
            // changed.
            if (SetField(ref _isBusy, value))
            {
                SyncPurchasesCommand.RaiseCanExecuteChanged();
                SignOutCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private OfferSlot? _busySlot;

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set => SetField(ref _busySlot, value);
    }

    private bool _activating;

    public bool Activating
    {
        get => _activating;
        private set => SetField(ref _activating, value);
    }

    // ── Commands ─────────────────────────────────────────────────────────
    public RelayCommand SyncPurchasesCommand { get; }
    public RelayCommand SignOutCommand { get; }

    // ── Events ───────────────────────────────────────────────────────────
    public event Action? ProActivated;

    public event Action? SignOutRequested;

    public void OnViewed()
    {
        // Logs one paywall_shown event, then one slot_viewed event per slot, so three slots
        // produce four events in total.
        analytics.Track("paywall_shown", new()
        {
            ["app_slug"] = "terminaltags",
            ["app_type"] = "iva",
            ["slots_shown"] = Slots.Count,
            ["surface"] = "post_auth_offer",
            ["product_id"] = "terminaltags_onetime",
        });

        foreach (var slot in Slots)
        {
            analytics.Track("slot_viewed", new()
            {
                ["slot"] = slot.Slot.WireValue(),
                ["app_slug"] = "terminaltags",
            });
        }
    }

    /// Starts checkout for the slot and waits for the purchase to activate.
    public Task BuySlotAsync(OfferSlot slot) => BuyAsync(slot);

    // ── Private ──────────────────────────────────────────────────────────
    private async Task BuyAsync(OfferSlot slot)
    {
        // A second purchase request made while any flow is running is dropped, and nothing is
        // queued or logged for it.
        if (_isBusy) return;

        var slotWire = slot.WireValue();
        // Annual maps to premium_annual, Lifetime to premium_lifetime, and every other slot to
        // onetime; the same token is sent to checkout and tagged on each event.
        var plan = CanonicalPlanToken(slot);

        // Busy state is set before the try, so the finally block always clears it, including on
        // cancel, on failure or on an exception from the account service.
        IsBusy = true;
        BusySlot = slot;
        StatusMessage = null;

        try
        {
            analytics.Track("slot_selected", new()
            {
                ["slot"] = slotWire,
                ["app_slug"] = "terminaltags",
            });

            analytics.Track("checkout_started", new()
            {
                ["slot"] = slotWire,
                ["offer_slot"] = slotWire,
                ["app_slug"] = "terminaltags",
                ["plan"] = plan,
            });

            var result = await account.StartCheckoutAsync(plan);
            // A cancelled checkout clears the status and exits quietly, with no failure event.
            if (result.WasCancelled)
            {
                StatusMessage = null;
                return;
            }

            // When checkout could not be opened, the service's own error text is shown if it gave
            // one, otherwise a generic retry message.
            if (!result.DidOpen)
            {
                StatusMessage = result.ErrorMessage ?? "Checkout is unavailable right now. Please try again.";
                analytics.Track("checkout_failed", new() { ["slot"] = slotWire, ["plan"] = plan });
                return;
            }

            StatusMessage = "Complete your purchase in your browser. We'll unlock Terminal Tags automatically.";
            // Activating stays true for the whole polling wait so the view can show progress; it
            // is reset in finally.
            Activating = true;

            var poll = new ActivationPoller(account, analytics);
            var outcome = await poll.PollAsync();

            if (outcome == ActivationOutcome.Activated)
            {
                analytics.Track("subscription_activated", new()
                {
                    ["slot"] = slotWire,
                    ["offer_slot"] = slotWire,
                    ["sku"] = slotWire,
                    ["plan"] = plan,
                    ["channel"] = "paddle",
                });
                analytics.Track("purchase_completed", new()
                {
                    ["slot"] = slotWire,
                    ["offer_slot"] = slotWire,
                    ["sku"] = slotWire,
                    ["product_id"] = slotWire,
                    ["app_slug"] = "terminaltags",
                    ["plan"] = plan,
                    ["channel"] = "paddle",
                });
                // Subscribers are invoked on the UI thread, whichever thread the preceding awaits
                // resumed on.
                await Dispatcher.UIThread.InvokeAsync(() => ProActivated?.Invoke());
            }
            else
            {
                // Any outcome other than Activated is treated as a delay rather than a failure,
                // and the user is pointed to Sync purchases to finish later.
                StatusMessage = "Still finishing up. Once your purchase completes, Terminal Tags unlocks automatically — or tap Sync purchases.";
                analytics.Track("checkout_activation_delayed", new()
                {
                    ["slot"] = slotWire,
                    ["plan"] = plan,
                });
            }
        }
        finally
        {
            Activating = false;
            BusySlot = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Restores a purchase. Either the refreshed status or the cached flag is enough to unlock, so
    /// a refresh that returns false still succeeds when the cache says pro.
    /// </summary>
    private async Task SyncPurchasesAsync()
    {
        IsBusy = true;
        StatusMessage = "Checking your account…";
        try
        {
            var isPro = await account.RefreshIsProAsync();
            // The status text and the event are both updated on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (isPro || account.IsProCached)
                {
                    analytics.Track("subscription_restored");
                    ProActivated?.Invoke();
                }
                else
                {
                    StatusMessage = "No purchase found on this account yet.";
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Slot -> canonical plan token.</summary>
    private static string CanonicalPlanToken(OfferSlot slot) => slot switch
    {
        OfferSlot.Annual => "premium_annual",
        OfferSlot.Lifetime => "premium_lifetime",
        _ => "onetime",
    };
}
