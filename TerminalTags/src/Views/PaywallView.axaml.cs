/*
 * Forwards slot purchase requests from the embedded offer view to the paywall view model's
 * purchase method.
 */
using Avalonia.Controls;
using TerminalTags.ViewModels;
using BravelyAccountAvalonia;

namespace TerminalTags.Views;

public partial class PaywallView : UserControl
{
    private readonly BravelyOfferView _offer;

    public PaywallView()
    {
        InitializeComponent();

        _offer = this.FindControl<BravelyOfferView>("Offer")!;
        _offer.SlotPurchaseRequested += OnSlotPurchaseRequested;
    }

    private void OnSlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
    {
        // Requests are dropped unless a PaywallViewModel is bound, and the purchase task runs
        // unawaited.
        if (DataContext is PaywallViewModel vm)
            _ = vm.BuySlotAsync(e.Slot);
    }
}
