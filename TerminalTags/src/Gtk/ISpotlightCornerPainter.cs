using BravelyAccount.Onboarding;

namespace TerminalTags.Gtk;

/// <summary>
/// Paints the decorative section-corner piece at the target control's top-right. The target rect
/// arrives in app-window coordinates; the implementation translates to absolute screen space itself.
/// </summary>
internal interface ISpotlightCornerPainter
{
    /// <summary>Draw or move the corner piece, parented just outside the target's top-right. Idempotent.</summary>
    void Show(AnchorRect anchor, double controlCornerRadius);

    /// <summary>Unmap and forget the current target. Idempotent.</summary>
    void Hide();
}
