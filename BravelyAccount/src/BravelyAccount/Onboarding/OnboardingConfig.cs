using System.Collections.Generic;
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>The onboarding offer's settings for one app.</summary>
public sealed record OnboardingConfig
{
    /// <summary>The app's slug, used in its link and for its theme.</summary>
    public required string AppSlug { get; init; }

    /// <summary>The app's marketing name, used wherever the copy says {app}.</summary>
    public required string AppName { get; init; }

    /// <summary>The headline promise.</summary>
    public required string Promise { get; init; }

    /// <summary>The app's value type.</summary>
    public AppValueType ValueType { get; init; }

    /// <summary>The experience steps a new user tries.</summary>
    public IReadOnlyList<ExperienceStep> Steps { get; init; } = System.Array.Empty<ExperienceStep>();

    /// <summary>The app's lockup artwork.</summary>
    public object? Lockup { get; init; }

    /// <summary>The per-app theme, derived from the slug.</summary>
    public OfferTheme Theme => OfferTheme.For(AppSlug);

    /// <summary>The prices the offer shows.</summary>
    public OfferPrices Prices { get; init; } = OfferPrices.Default;

    /// <summary>Whether the guarantee line is shown.</summary>
    public bool ShowGuarantee { get; init; } = true;

    /// <summary>Whether the cross-device step is offered on the desktop target.</summary>
    public bool OfferSetupsOnDesktop { get; init; } = true;
}
