using System;
using System.Collections.Generic;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using TerminalTags.Settings;

namespace TerminalTags.Onboarding;

/// <summary>
/// TerminalTags' onboarding config — the steps, the promise line and the entitlement
/// predicates — kept in one place.
///
/// <see cref="TagAnchorId"/> names the button the guided-tag step spotlights.
/// </summary>
internal static class TerminalTagsExperience
{
    /// <summary>The Onboarding window's promise line.</summary>
    public const string Promise = "Never lose track of which terminal is which.";

    /// <summary>Spotlight target for the guided first-tag step.</summary>
    public const string TagAnchorId = "tag_a_window";

    /// <summary>Checkpoint that explains the session requirements before any window is tagged.</summary>
    public const string SessionStepId = "window_tagging";

    /// <summary>Checkpoint step id and completion event for the first guided tag.</summary>
    public const string FirstTagStepId = "first_tag";

    public const string FirstTagSuccess = "That window is tagged.";

    /// <summary>The onboarding config for this app.</summary>
    public static OnboardingConfig Config(
        AppSettings settings,
        SessionPreflight preflight,
        object? lockup = null) =>
        new()
        {
            AppSlug = "terminaltags",
            AppName = "Terminal Tags",
            Promise = Promise,
            // Tagging is the resident capability.
            ValueType = AppValueType.Resident,
            OfferSetupsOnDesktop = TerminalTagsOffers.OfferSetupsOnDesktop,
            Lockup = lockup,
            Steps = Steps(settings, preflight),
        };

    /// <summary>
    /// The config's steps: the session checkpoint, then the guided first tag.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> Steps(AppSettings settings, SessionPreflight preflight)
    {
        return
        [
            // The session checkpoint: explains what tagging needs on this session.
            ExperienceStep.Permission(
                SessionStepId,
                "Tagging on Linux",
                SessionStepId,
                preflight.Explainer,
                true),

            // The guided first tag, spotlighting the tag button.
            ExperienceStep.Guided(
                FirstTagStepId,
                "Tag your first terminal",
                GuidedAsk(preflight),
                new AnchorRef(TagAnchorId),
                FirstTagStepId,
                new HotkeyRef(HotkeyDisplay(settings)),
                true,
                FirstTagSuccess,
                null),
        ];
    }

    /// <summary>
    /// The guided ask: on a Wayland session only XWayland windows are visible — a
    /// native-Wayland window can never appear in the picker or receive a tag.
    /// </summary>
    private static string GuidedAsk(SessionPreflight preflight) =>
        preflight.IsWayland
            ? "Click the button, then click a terminal window. Pick one running under XWayland: native-Wayland windows are invisible to the picker."
            : "Click the button, then click a terminal window. Terminal Tags pins a colored label to it that follows the window as it moves.";

    /// <summary>
    /// Whether a tag action may run: app entry is allowed, or there is no money surface to route to.
    /// </summary>
    public static bool TagActionAllowed(AccessState access) =>
        AppEntryAllowed(access) || MoneySurfaceRouter.For(access) == MoneySurface.None;

    /// <summary>
    /// Whether the app may be entered for this entitlement; unknown or pending states fall back
    /// to the cached legacy unlock.
    /// </summary>
    public static bool AppEntryAllowed(AccessState access, bool cachedLegacyUnlock = false)
    {
        return access.Kind switch
        {
            AccessStateKind.OnboardingPass => true,
            AccessStateKind.Entitled => true,
            AccessStateKind.TrialActive => true,
            AccessStateKind.TrialExpired => false,
            AccessStateKind.Unentitled => false,
            _ => cachedLegacyUnlock, // unknown / pending — avoid locking out mid-outage
        };
    }

    /// <summary>First-use window outcome from an entitlement fact.</summary>
    public static FlowDestination DestinationFor(AccessState access, bool cachedLegacyUnlock = false)
    {
        if (AppEntryAllowed(access, cachedLegacyUnlock)) return FlowDestination.App;
        // When entry is refused and no money surface applies, the flow holds instead of opening
        // the app.
        return MoneySurfaceRouter.For(access) != MoneySurface.None
            ? FlowDestination.Money
            : FlowDestination.Hold;
    }

    /// <summary>The display text of the configured global hotkey, or empty when it is disabled.</summary>
    public static string HotkeyDisplay(AppSettings settings)
    {
        HotkeyBinding hotkey = settings.Hotkey;
        if (!hotkey.Enabled) return string.Empty;
        // Only Ctrl and Shift are shown, e.g. Ctrl and Shift both set gives "Ctrl+Shift+" plus the
        // key name.
        string mods = hotkey.Ctrl ? "Ctrl+" : string.Empty;
        if (hotkey.Shift) mods += "Shift+";
        return mods + TerminalTags.Input.GlobalHotkey.DescribeKey(TerminalTags.Input.GlobalHotkey.ParseKeyCode(hotkey.Key));
    }
}
