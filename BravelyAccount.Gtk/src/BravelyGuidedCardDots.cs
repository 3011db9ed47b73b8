using System;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// Builds and maintains the guide card's multi-step progress dots
/// (<c>index × count</c>, the reached ones filled). A stateless Builder plus a
/// static Fill helper.
/// <para/>
/// <see cref="BravelyGuidedCardCss.Dot"/> owns only the colour; each dot is a
/// Gtk.Box handed its width/height directly. Fill() discards every child and
/// builds fresh ones on every call, so styling is rebuilt wholesale rather
/// than accumulated.
public static class BravelyGuidedCardDots
{
    /// <summary>
    /// Returns a left-aligned row with 5px spacing, already filled for the given step.
    /// </summary>
    public static Box Build(GuidedCardPalette palette, int index, int count)
    {
        ArgumentNullException.ThrowIfNull(palette);

        var box = GtkUi.Box(Orientation.Horizontal, 5);
        box.Halign = Align.Start;
        Fill(box, palette, index, count);
        return box;
    }

    /// Replaces whatever dots <paramref name="row"/> currently holds and
    /// lays out a fresh count/filled pair. A <paramref name="count"/> of zero or
    /// less hides the row. Callable by the overlay as the user advances.
    public static void Fill(Box row, GuidedCardPalette palette, int index, int count)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(palette);

        // Read the next sibling before removing the current child, because a removed child no
        // longer links to the rest of the row.
        for (var child = row.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            row.Remove(child);
            child = next;
        }

        // Exit after clearing, so a later call with a positive count starts from an empty row.
        if (count <= 0)
        {
            row.Visible = false;
            return;
        }

        for (var i = 0; i < count; i++)
        {
            var dot = GtkUi.Box(Orientation.Horizontal, 0);
            // The current dot is 14×5 and the others 6×5. With index 2 and count 4, the widths are
            // 6, 6, 14, 6.
            dot.SetSizeRequest(i == index ? 14 : 6, 5);
            dot.Valign = Align.Center;
            // Dots up to and including index are filled. An index at or past count fills every dot
            // and widens none.
            GtkUi.AddInlineCss(dot, BravelyGuidedCardCss.Dot(palette, i <= index), BravelyGuidedCardCss.Priority);
            row.Append(dot);
        }

        row.Visible = true;
    }
}
