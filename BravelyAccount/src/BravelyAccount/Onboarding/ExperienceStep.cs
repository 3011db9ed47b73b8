using System;
using System.Collections.Generic;
using System.Linq;

namespace BravelyAccount.Onboarding;

/// <summary>
/// One teachable moment. The factories are the only public way to build
/// one so that a bad step is rejected at the source rather than drifting into a
/// layout: a guided step with no named anchor has no contract to satisfy, which is
/// why the anchor parameter is required rather than defaulted.
/// </summary>
public abstract record ExperienceStep
{
    /// <summary>
    /// Private protected keeps every subclass in this assembly, so the static factories stay the
    /// only public way to build a step.
    /// </summary>
    private protected ExperienceStep(string id, string title, bool optional)
    {
        // A blank id is rejected because the id is the step's stable identity; a null title, by
        // contrast, becomes an empty string.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        Id = id;
        Title = title ?? string.Empty;
        // Subclass constructors always pass false here, so the factories set Optional afterwards
        // through its init accessor.
        Optional = optional;
    }

    /// <summary>Stable id of the step.</summary>
    public string Id { get; }

    /// <summary>
    /// Never null: a null title is stored as an empty string.
    /// </summary>
    public string Title { get; }

    /// <summary>True for a step the user may skip outright.</summary>
    public bool Optional { get; init; }

    /// <summary>Wire value of the kind; an unknown kind falls back to "card".</summary>
    public string KindWireValue => Kind switch
    {
        ExperienceStepKind.Card => "card",
        ExperienceStepKind.Guided => "guided",
        ExperienceStepKind.Permission => "permission",
        ExperienceStepKind.CrossDevice => "cross_device",
        _ => "card",
    };

    /// <summary>
    /// Each subclass returns one fixed kind, and KindWireValue maps that kind to the same names the
    /// enum serializes with.
    /// </summary>
    public abstract ExperienceStepKind Kind { get; }

    /// <summary>
    /// A self-contained step: title, body and an optional illustration, with no demand on
    /// the user and no per-component branching. This is the baseline every step kind
    /// must be able to scale down to.
    /// </summary>
    public static CardExperienceStep Card(
        string id,
        string title,
        string body,
        string? illustration = null,
        bool optional = false)
        => new CardExperienceStep(id, title, body, illustration) { Optional = optional };

    /// <summary>
    /// A teachable moment the tour follows: an instruction bubble anchored to a
    /// screen element, waiting on a detection signal. The
    /// anchor is required at the type level: a guided step with no anchor has nothing
    /// to point at.
    /// </summary>
    public static GuidedExperienceStep Guided(
        string id,
        string title,
        string ask,
        AnchorRef anchor,
        string signal,
        HotkeyRef hotkey = default,
        bool optional = false,
        string? success = null,
        IReadOnlyList<AnchorRef>? keepClear = null)
        => new GuidedExperienceStep(id, title, ask, anchor, signal, hotkey, success, keepClear)
        {
            Optional = optional,
        };

    /// <summary>
    /// A capability the user grants, named by kind so a missing foreground-process
    /// permission can be told from a missing accessibility read or a missing screen
    /// capture. <paramref name="permissionKind"/> stays a string here so new kinds
    /// slot in the same step kind without a schema change.
    /// </summary>
    public static PermissionExperienceStep Permission(
        string id,
        string title,
        string permissionKind,
        string? body = null,
        bool optional = false)
        => new PermissionExperienceStep(id, title, permissionKind, body)
        {
            Optional = optional,
        };

    /// <summary>
    /// A step that lands the user on the phone or laptop half.
    /// </summary>
    public static CrossDeviceExperienceStep CrossDevice(
        string id,
        string title,
        CrossDeviceTarget target,
        string context,
        bool optional = false,
        string? detail = null)
        => new CrossDeviceExperienceStep(id, title, target, context, detail)
        {
            Optional = optional,
        };
}
