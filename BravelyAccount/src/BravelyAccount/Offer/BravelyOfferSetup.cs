using System.Collections.Generic;
using System.Text.Json;
using BravelyAccount;

namespace BravelyAccount.Offer;

/// <summary>
/// Assignment for the setup offer experiment.
/// </summary>
public sealed record OfferSetupExperiment(string Id, string Arm);

/// <summary>
/// No-card start switch plus its timings. <c>Hours</c> is the trial length; <c>ExtensionHours</c> extends a trial that was already started once.
/// </summary>
public sealed record OfferNoCardTrial(bool Available, int Hours, int ExtensionHours)
{
    /// <summary>
    /// Default used when remote configuration supplies no no-card settings: available, a 24-hour
    /// trial and a 24-hour extension.
    /// </summary>
    public static readonly OfferNoCardTrial Builtin = new(true, 24, 24);
}

/// <summary>
/// Bundle of the setup screens' sections. Every field is nullable.
/// </summary>
public sealed record OfferSetupScreens
{
    public OfferSetupCommon? Common { get; init; }
    public OfferSetupChooser? Chooser { get; init; }
    public OfferSetupOffers? Offers { get; init; }
    public OfferSetupExpiry? Expiry { get; init; }
    public OfferSetupFinal? Final { get; init; }
    public OfferSetupNudge? Nudge { get; init; }
    public OfferSetupChip? Chip { get; init; }
    /// <summary>
    /// True only when all seven sections are null; a section that is present but has every field
    /// null still counts, so IsEmpty is false for it.
    /// </summary>
    public bool IsEmpty => Common is null && Chooser is null && Offers is null && Expiry is null && Final is null && Nudge is null && Chip is null;
}

/// <summary>
/// The strings every setup page shares — its title and the labels on its buttons.
/// </summary>
public sealed record OfferSetupCommon
{
    /// <summary>The page title.</summary>
    public string? TrialName { get; init; }
    /// <summary>
    /// May be null even when TrialName is set, so each label needs its own fallback.
    /// </summary>
    public OfferSetupLabels? Labels { get; init; }
}

/// <summary>
/// Every label is optional; a null label is left for the reader to fill or hide.
/// </summary>
public sealed record OfferSetupLabels
{
    /// <summary>The button that lets the player back out one step.</summary>
    public string? Back { get; init; }
    /// <summary>The button that hides the trial.</summary>
    public string? Close { get; init; }
    /// <summary>The Confirm Box's identity line.</summary>
    public string? SignedInAs { get; init; }
    /// <summary>The Confirm Box's other choice — e.g. "Use another account".</summary>
    public string? UseAnotherAccount { get; init; }
    /// <summary>The Confirm Box's second choice — e.g. "Sync purchases".</summary>
    public string? SyncPurchases { get; init; }
    /// <summary>The Confirm Box's legal link — e.g. "Terms".</summary>
    public string? Terms { get; init; }
    /// <summary>The Confirm Box's legal link — e.g. "Privacy".</summary>
    public string? Privacy { get; init; }
    /// <summary>The Confirm Box's separate sign-out choice — e.g. "Sign Out".</summary>
    public string? SignOut { get; init; }
    /// <summary>The Confirm Box's means of leaving the game — e.g. "Quit".</summary>
    public string? Quit { get; init; }
    /// <summary>The Confirm Box's diagnostic choice — e.g. "Diagnostic".</summary>
    public string? Diagnostic { get; init; }
    /// <summary>The state shown after the Diagnostic button is tapped — e.g. "Sending".</summary>
    public string? DiagnosticSending { get; init; }
}

/// <summary>
/// One of the chooser page's doors.
/// </summary>
public sealed record OfferSetupDoor(string? Kind)
{
    /// <summary>
    /// Kind is fixed at construction, while these display fields are optional and may each be null.
    /// </summary>
    public string? Title { get; init; }
    public string? Tag { get; init; }
    public string? Emphasis { get; init; }
}

/// <summary>
/// The chooser page.
/// </summary>
public sealed record OfferSetupChooser
{
    /// <summary>
    /// Nullable so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? Skip { get; init; }
    public string? Body { get; init; }
    /// <summary>
    /// Null means no doors were configured, which is not the same as an empty list; readers should
    /// handle both.
    /// </summary>
    public IReadOnlyList<OfferSetupDoor>? Doors { get; init; }
}
