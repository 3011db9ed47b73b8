namespace BravelyAccount.Onboarding;

/// <summary>
/// Where the coach panel sits relative to its anchor.
/// </summary>
public enum OverlayCardEdge
{
    /// <summary>Let the shell choose a side that stays on screen.</summary>
    Auto,
    /// <summary>
    /// Auto is member zero, so a default-initialised edge lets the shell choose a side.
    /// </summary>
    Top,
    Right,
    Bottom,
    Left,
}

/// <summary>
/// The overlay's opaque anchor handle. The host's reference resolver, not
/// this shell, decides what an id names. <see cref="None"/> shows the card
/// centred with no spotlight.
/// </summary>
public readonly record struct AnchorRef(string Id)
{
    /// <summary>
    /// Any empty id counts as no anchor; HasValue, not a comparison with None, is the test to use.
    /// </summary>
    public static readonly AnchorRef None = new(string.Empty);

    public bool HasValue => !string.IsNullOrEmpty(Id);

    /// <summary>
    /// Returns the raw id, so interpolating an AnchorRef produces exactly the host's handle.
    /// </summary>
    public override string ToString() => Id;
}

/// <summary>
/// One spotlit rectangle, in the shell's coordinate space. Rounded corners so
/// the cutout reads as the control rather than a box around it.
/// </summary>
public readonly record struct AnchorRect(
    double X,
    double Y,
    double Width,
    double Height,
    double CornerRadius = 0)
{
    /// <summary>
    /// Width or height at or below zero counts as empty, so a negative-size rect is also treated as
    /// no spotlight.
    /// </summary>
    public static readonly AnchorRect Empty = new(0, 0, 0, 0, 0);

    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Right and Bottom are exclusive edges: X 10 with Width 20 gives Right 30.
    /// </summary>
    public double Right => X + Width;

    /// <summary>
    /// Bottom follows the same exclusive-edge rule, computed as Y plus Height.
    /// </summary>
    public double Bottom => Y + Height;

    /// <summary>
    /// The same rect breathing out by <paramref name="padding"/> on every
    /// edge, so the halo clears the control's own border.
    /// </summary>
    public AnchorRect Inflated(double padding) => new(
        Math.Max(0, X - padding),
        Math.Max(0, Y - padding),
        Width + (padding * 2),
        Height + (padding * 2),
        CornerRadius);
}
