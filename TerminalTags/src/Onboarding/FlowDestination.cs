namespace TerminalTags.Onboarding;

/// <summary>
/// Where the shell goes once the network half of launch has settled.
/// </summary>
internal enum FlowDestination
{
    /// <summary>No flow required — show the normal app.</summary>
    App,

    /// <summary>Paint the demo in the shell.</summary>
    Money,

    /// <summary>Bare hold shell.</summary>
    Hold,
}
