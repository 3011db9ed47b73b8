using TerminalTags.Tagging;

namespace TerminalTags.Views;

/// <summary>Display model for one row in the taskbar.</summary>
public sealed class TagRowViewModel
{
    private readonly Tag _tag;

    public TagRowViewModel(Tag tag)
    {
        _tag = tag;
    }

    public string Id => _tag.Id;

    /// <summary>
    /// Both null and an empty label show the placeholder; a whitespace-only label is passed through
    /// unchanged.
    /// </summary>
    public string Label => string.IsNullOrEmpty(_tag.Label) ? "(no label)" : _tag.Label;

    public bool IsAttached => _tag.IsAttached;

    public string StatusLine =>
        !_tag.IsAttached ? "waiting for window" : "tracking — click to bring to front";

    /// <summary>Tag color swatch (falls back to the system accent when unparsable).</summary>
    public string SwatchHex =>
        TagPalette.TryParseHex(_tag.BgColor, out _, out _, out _)
            ? NormalizeHex(_tag.BgColor)
            : "#D97706";

    /// <summary>
    /// Callers pass only colors that TryParseHex accepted; trimming and adding a missing '#' turns,
    /// for example, " d97706 " into "#d97706".
    /// </summary>
    private static string NormalizeHex(string hex)
    {
        var t = hex.Trim();
        return t.StartsWith('#') ? t : "#" + t;
    }
}
