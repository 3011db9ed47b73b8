using System.Linq;
using Gtk;

using BravelyAccount.Offer;

namespace BravelyAccountGtk;

public sealed partial class BravelyTrialChooser
{
    /// <summary>
    /// Door titles, emphasis, order and the chrome labels from the resolved chooser; each falls back
    /// to the built-in copy when screens, the chooser or a door is missing. The trial tag stays fixed.
    /// </summary>
    void ApplyScreens()
    {
        var doors = _screens?.Chooser?.Doors;
        var offers = doors?.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.DoorKind.Offers);
        var trial = NoCardDoor;
        _seeOffers.SetLabel(offers?.Title ?? "See Offers Now");
        _tryNowLabel.SetText(trial?.Title ?? "Try Now, No Card Required");
        _tryNow.SetTooltipText(trial?.Title ?? "Try Now, No Card Required");
        SetDoorClass(_seeOffers, (offers?.Emphasis ?? ResolvedOfferScreens.DoorEmphasis.Primary) == ResolvedOfferScreens.DoorEmphasis.Primary);
        SetDoorClass(_tryNow, trial?.Emphasis == ResolvedOfferScreens.DoorEmphasis.Primary);

        var labels = _screens?.Labels ?? OfferChromeLabels.Builtin;
        _useDifferentAccount.SetLabel(labels.UseAnotherAccount);
        _restorePurchases.SetLabel(labels.SyncPurchases);
        _terms.SetLabel(labels.Terms);
        _privacy.SetLabel(labels.Privacy);
        _signOut.SetLabel(labels.SignOut);
        _quit.SetLabel(labels.Quit);

        // The service puts the trial door first when it wants to lead with it; otherwise See Offers leads.
        bool trialFirst = doors is { Count: 2 } && doors[0].Kind == ResolvedOfferScreens.DoorKind.NoCardTrial;
        _doors.ReorderChildAfter(trialFirst ? _tryNow : _seeOffers, null);
    }
}
