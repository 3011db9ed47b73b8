/*
 * Builds the display text for one discovered window row from its X11 window details.
 */
using TerminalTags.Platform.X11;

namespace TerminalTags.Views;

/// <summary>
/// Row shape for a discovered terminal window (Window management tab).
/// </summary>
public sealed class WindowRowViewModel
{
    public WindowRowViewModel(X11WindowInfo info) => Info = info;

    public X11WindowInfo Info { get; }

    public string DisplayName => Info.DisplayName;

    public string Subtitle
    {
        get
        {
            // Only the available parts are joined, with two spaces around each dot. A pid of zero
            // or less is left out, and a row with none of the three parts gets an empty string.
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(Info.WmClass))
                parts.Add(Info.WmClass!);
            if (Info.Pid > 0)
                parts.Add($"pid {Info.Pid}");
            if (Info.LooksLikeTerminal)
                parts.Add("terminal");

            return string.Join("  ·  ", parts);
        }
    }
}
