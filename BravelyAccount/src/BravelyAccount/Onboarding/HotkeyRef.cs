namespace BravelyAccount.Onboarding;

/// <summary>
/// Which keyboard shortcut confirms a guided step, with the label shown for it.
/// </summary>
public readonly record struct HotkeyRef(string Display)
{
    /// <summary>No fixed hotkey: the step ends on its detection signal or a click
    /// alone.</summary>
    public static readonly HotkeyRef None = new(string.Empty);

    /// <summary>
    /// Both null and empty Display count as no hotkey, so a default HotkeyRef behaves like None.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(Display);

    /// <summary>
    /// Returns the label as is, which may be empty or null.
    /// </summary>
    public override string ToString() => Display;
}
