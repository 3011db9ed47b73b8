using Gtk;

namespace TerminalTags.Gtk;

/// <summary>Gives a shared chooser's doors the Windows/Mac door shape (the <c>terminaltags-door</c> rule of the app sheet).</summary>
internal static class ChooserDoors
{
    /// <summary>Marks every filled (<c>cta-loud</c>) and outlined (<c>cta-ghost</c>) door button under <paramref name="root"/>.</summary>
    public static void MatchWindowsAndMac(Widget root)
    {
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is Button && (child.HasCssClass("cta-loud") || child.HasCssClass("cta-ghost")))
                child.AddCssClass("terminaltags-door");
            MatchWindowsAndMac(child);
        }
    }
}
