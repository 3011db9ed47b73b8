using System;
using System.Collections.Generic;

namespace BravelyAccount.Offer;

/// <summary>
/// The offer flow's declarative inputs: per-application copy, the product catalog the
/// offer cards buy, the displayed prices and the host's icon lookup.
/// </summary>
/// <remarks>
/// Use <see cref="Desktop"/> (or <see cref="FromConfig"/>) for the builtin Desktop
/// catalog.
/// </remarks>
public sealed record OfferScreensBuiltin
{
    /// <summary>User-facing application name.</summary>
    public required string AppName { get; init; }
    /// <summary>Stable application slug used by the host for support URLs, accounts and requests.</summary>
    public required string AppSlug { get; init; }
    /// <summary>
    /// UI-treatment selector for Value-derived apps: <see cref="AppValueType.Iva"/>
    /// (upfront lifetime purchase) versus <see cref="AppValueType.Monetization"/>
    /// (upfront monthly fee) versus <see cref="AppValueType.Unknown"/> (both).
    /// </summary>
    public AppValueType ValueType { get; init; }
    /// <summary>The catalog products keyed by card slot (<c>hook</c>, <c>gso</c>, <c>ltv</c>).</summary>
    public required IReadOnlyDictionary<string, OfferProductRef> Products { get; init; }
    /// <summary>
    /// Whether the guarantee block is shown. <see langword="true"/> (the default) renders it
    /// with <see cref="AppName"/> resolved; <see langword="false"/> collapses it out.
    /// </summary>
    public bool ShowGuarantee { get; init; } = true;
    /// <summary>
    /// The displayed prices — defaults to <see cref="OfferPrices.Default"/>.
    /// </summary>
    public OfferPrices Prices { get; init; } = OfferPrices.Default;
    /// <summary>
    /// Maps a product slug to a browser-loadable icon URL. <see langword="null"/> leaves the
    /// icon to the template's fallback.
    /// </summary>
    public System.Func<string, string>? IconUriForSlug { get; init; }
    /// <summary>
    /// Whether offer setups may go live on Desktop.
    /// </summary>
    public bool OfferSetupsEnabled { get; init; }

    /// <summary>
    /// The built-in Desktop catalog: the hook card (one-time purchase for IVA apps, monthly
    /// otherwise), the annual premium card and the lifetime premium card.
    /// </summary>
    /// <param name="appName">The application name.</param>
    /// <param name="appSlug">The application slug.</param>
    /// <param name="type">The app's Value-type selector.</param>
    /// <param name="showGuarantee">Whether the guarantee block is shown.</param>
    /// <param name="prices">The displayed prices; <see langword="null"/> keeps <see cref="OfferPrices.Default"/>.</param>
    /// <param name="introOffers">Which intro offers the cards surface; <see langword="null"/> keeps both.</param>
    /// <param name="iconUriForSlug">Product slug → icon URI, see <see cref="IconUriForSlug"/>.</param>
    /// <param name="offerSetupsEnabled">
    /// Whether offer setups may go live on Desktop; <see langword="false"/> by default.
    /// </param>
    public static OfferScreensBuiltin Desktop(string appName,
        string appSlug,
        AppValueType type,
        bool showGuarantee = true,
        OfferPrices? prices = null,
        OfferIntroOffers? introOffers = null,
        System.Func<string, string>? iconUriForSlug = null,
        bool offerSetupsEnabled = false)
    {
        // A null selection keeps both intro offers on, matching the parameter's documented
        // default.
        var intros = introOffers ?? OfferIntroOffers.Both;
        // Ordinal keys: the slot names "hook", "gso" and "ltv" must match exactly, case included.
        var products = new Dictionary<string, OfferProductRef>(StringComparer.Ordinal)
        {
            ["hook"] = type == AppValueType.Iva
                ? OfferProductRef.OneTime("onetime")
                : OfferProductRef.Monthly("monthly", intros.Hook ? OfferProductIntro.Paid : OfferProductIntro.None),
            ["gso"] = OfferProductRef.Annual("premium_annual", intros.Gso ? OfferProductIntro.Paid : OfferProductIntro.None),
            ["ltv"] = OfferProductRef.Lifetime("premium_lifetime"),
        };
        // Product store ids here are the base ids ("monthly", "premium_annual"); the
        // paid-first-month variants in DesktopPlans are not picked by this catalog.
        return new OfferScreensBuiltin
        {
            AppName = appName,
            AppSlug = appSlug,
            ValueType = type,
            Products = products,
            ShowGuarantee = showGuarantee,
            Prices = prices ?? OfferPrices.Default,
            IconUriForSlug = iconUriForSlug,
            OfferSetupsEnabled = offerSetupsEnabled,
        };
    }

    /// <summary>Convenience for hosts that already carry an <see cref="Onboarding.OnboardingConfig"/>.</summary>
    /// <param name="config">The host's onboarding configuration.</param>
    /// <param name="iconUriForSlug">Product slug → icon URI, see <see cref="IconUriForSlug"/>.</param>
    /// <param name="introOffers">Which intro offers the cards surface; <see langword="null"/> keeps both.</param>
    /// <exception cref="ArgumentNullException"><paramref name="config"/> is <see langword="null"/>.</exception>
    public static OfferScreensBuiltin FromConfig(Onboarding.OnboardingConfig config, Func<string, string>? iconUriForSlug = null,
        OfferIntroOffers? introOffers = null)
    {
        // Forwards the config's own value type, guarantee flag, prices and setup switch, so only
        // icons and intros can differ from the config.
        ArgumentNullException.ThrowIfNull(config);
        return Desktop(config.AppName, config.AppSlug, config.ValueType, config.ShowGuarantee, config.Prices, introOffers,
            iconUriForSlug, config.OfferSetupsOnDesktop);
    }
}
