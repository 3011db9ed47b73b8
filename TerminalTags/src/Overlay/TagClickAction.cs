namespace TerminalTags.Overlay;

/// <summary>
/// What a click on an overlay tag chip should do.
/// </summary>
public enum TagClickAction
{
    /// <summary>The click is swallowed and does nothing.</summary>
    None,

    /// <summary>Left-click cycles the dot color.</summary>
    CycleColor,

    /// <summary>Right-click terminates the tag's session — drops the attachment and frees the slot.</summary>
    Remove,

    /// <summary>Left-click activates the tag's tab and raises its window together.</summary>
    ActivateTarget,

    /// <summary>Right-click opens the inline label editor in the chip's own column.</summary>
    EditLabel,
}
