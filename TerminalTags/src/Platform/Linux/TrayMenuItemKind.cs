namespace TerminalTags.Platform.Linux;

/// <summary>
/// The three rendering kinds a tray context-menu entry can take. Kept GTK-free so the
/// translation layer can be unit-tested against the same enum without GTK widgets.
/// </summary>
internal enum TrayMenuItemKind
{
    /// <summary>Clickable menu row with a label and an Activate callback.</summary>
    Action,

    /// <summary>Thin horizontal divider. Has no label and no callback.</summary>
    Separator,

    /// <summary>Greyed-out informational row. No callback — label is informational.</summary>
    Disabled,
}
