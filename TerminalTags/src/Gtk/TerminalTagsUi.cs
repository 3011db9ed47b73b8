using Gdk;
using TerminalTags.Diagnostics;

namespace TerminalTags.Gtk;

/// <summary>
/// Terminal Tags' GTK-side UI helpers: the accent colour and the app icon.
/// </summary>
internal static class TerminalTagsUi
{
    /// <summary>
    /// Amber accent shared with the GTK-side styling.
    /// </summary>
    public const string Accent = "#d97706";

    public static Texture LoadAppIcon()
    {
        return BravelyAccountGtk.GtkUi.LoadEmbeddedTexture(
            System.Reflection.Assembly.GetExecutingAssembly(),
            "TerminalTags.Assets.terminaltags-icon-256.png");
    }
}
