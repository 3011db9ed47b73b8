namespace BravelyAccount.Offer;

/// <summary>
/// Shared, UI-agnostic offer narrative (D2 / R3). One source of truth for every Bravely app
/// shell so the benefit-first copy and the hook/annual/lifetime arms are identical everywhere — only
/// <c>appName</c>/<c>appSlug</c>/<c>type</c> and the guarantee flag vary per consumer.
/// Pure logic: no UI, no IO.
/// </summary>
public static class BravelyOffer
{
    /// <summary>The one trust signal allowed inline (Q2). Frozen D2 string.</summary>
    public const string GuaranteeLabel = "30-Day Money-Back Guarantee";

    /// <summary>Hover-only hook for <see cref="GuaranteeLabel"/> (Q1/Q2). Frozen D2 string.</summary>
    public const string GuaranteeTooltip =
        "I-Hate-Your-Apps-Give-Me-My-Money-Back: 30 days, no questions.";

    /// <summary>Quiet trust line at the foot of the offer screen — the one durability promise (H5).</summary>
    public const string FooterNote = "Bravely Studios · one account, every device.";

    /// <summary>
    /// Bonus-box footer: leads with the user's own three actions. Not the shared
    /// <see cref="FooterNote"/> (that trust line stays on the pre-account screens).
    /// </summary>
    public const string BonusFooter = "One sign-in · instant unlock · sync everywhere";

    /// <summary>Shared CTA micro-states (Q11/H4) — identical everywhere so the loop feels like one app.</summary>
    public const string CtaLoading = "One sec…";

    public const string PendingMessage =
        "Coming right up — we're putting the finishing touches on this option. Check back shortly.";

    public const string ErrorMessage = "Something hiccupped — try again.";

    /// <summary>The bundle value as one frozen tagline: every platform, every device, incl. the bonus bundle.</summary>
    private const string BundleTagline = "all 9 apps, every platform, every device, + the bonus bundle";

    /// <summary>The Monthly trial, stated plainly: no charge today, $9.99/mo after 7 days.</summary>
    private const string HookTaglineRva = "Start free";

    /// <summary>The One-Time rail's standing aside: makes "just this" an honest path.</summary>
    private const string HookTaglineIva = "Just this app";

    /// <summary>The one shared standing nudge's lead: the bundle upsell lives on the hook rails.</summary>
    private const string NudgeLead = "Want the other 8 apps free?";

    /// <summary>Standing-nudge link text: points at the Annual card.</summary>
    private const string NudgeLink = "Go Annual →";

    /// <summary>Plain English for the suite: no codenames, no shorthand.</summary>
    private const string BonusOthersSpan = "the 8 other premium utilities";

    /// <summary>The bonus headline's plain tail; names no apps. Shared by both headline builders.</summary>
    private const string BonusHeadlineTail = " — 9 apps in all";

    /// <summary>
    /// The annual bonus headline names NO apps — the concept only; the apps are listed as bonus
    /// chips. "FREE full access to the 8 other premium utilities — 9 apps in all", with only the
    /// app-count span in cyan.
    /// </summary>
    public static IReadOnlyList<OfferTextSegment> GsoBonusHeadlineSegments() =>
        new[]
        {
            new OfferTextSegment("FREE full access to ", OfferTextEmphasis.Normal),
            new OfferTextSegment(BonusOthersSpan, OfferTextEmphasis.Cyan),
            new OfferTextSegment(BonusHeadlineTail, OfferTextEmphasis.Normal),
        };

    /// <summary>
    /// The LTV bonus headline: the <see cref="GsoBonusHeadlineSegments"/> concept with "lifetime"
    /// carrying its own accent. No app names; only the app-count span is cyan.
    /// </summary>
    public static IReadOnlyList<OfferTextSegment> LtvBonusHeadlineSegments() =>
        new[]
        {
            new OfferTextSegment("FREE ", OfferTextEmphasis.Normal),
            new OfferTextSegment("lifetime", OfferTextEmphasis.Accent),
            new OfferTextSegment(" access to ", OfferTextEmphasis.Normal),
            new OfferTextSegment(BonusOthersSpan, OfferTextEmphasis.Cyan),
            new OfferTextSegment(BonusHeadlineTail, OfferTextEmphasis.Normal),
        };

    private static string JoinSegments(IReadOnlyList<OfferTextSegment> segments) =>
        string.Concat(segments.Select(s => s.Text));

    /// <summary>
    /// The three offer slots (R3 / Q3): HOOK is the app's own arm (Monthly trial for RVA, One-Time
    /// purchase otherwise) carrying the standing bundle nudge; GSO is the annual subscription value
    /// arm with the "Best Value" badge and the bonus box; FRONT LTV is the lifetime value arm with
    /// its own bonus box. Returned in column order: hook, annual, lifetime. Prices come from
    /// <paramref name="prices"/>; the hook and annual arms quote the 7-day free trial only where
    /// <paramref name="introOffers"/> turns it on for them.
    /// </summary>
    public static IReadOnlyList<OfferSlotCopy> Slots(
        string appName,
        string appSlug,
        AppValueType type,
        bool showGuarantee,
        Func<string, string?>? iconUriForSlug = null,
        OfferPrices? prices = null,
        OfferIntroOffers? introOffers = null)
    {
        var bonus = BonusApps(appSlug, iconUriForSlug);
        var money = prices ?? OfferPrices.Default;
        var intros = introOffers ?? OfferIntroOffers.Both;

        // HOOK = this app + the Monthly/One-Time headline.
        // HOOK Bullets render as link rows, so no "✓ " prefix anywhere here.
        var committedRail = type != AppValueType.Rva
            ? new OfferSlotCopy
            {
                Slot = OfferSlot.Hook,
                Title = "One-Time",
                Tagline = HookTaglineIva,
                PriceBig = money.OneTimeDisplay,
                PriceUnit = "once",
                PriceSub = "yours forever · all platforms",
                Bullets = HookBullets(appName, appSlug, type),
                Cta = $"Get {appName}",
                Badge = null,
                // Standing nudge (RI-3): the bundle upsell lives on the hook rail.
                Bonus = null,
                Nudge = new OfferNudge(NudgeLead, NudgeLink),
                ShowsGuarantee = showGuarantee,
                Highlighted = false,
                CtaVariant = OfferCtaVariant.Ghost,
            }
            : new OfferSlotCopy
            {
                Slot = OfferSlot.Hook,
                Title = "Monthly",
                Tagline = intros.Hook ? HookTaglineRva : HookTaglineIva,
                PriceBig = intros.Hook ? "$0.00" : money.MonthlyDisplay,
                PriceUnit = intros.Hook ? "for 7 days" : "/mo",
                PriceSub = intros.Hook ? $"then {money.MonthlyDisplay}/mo · cancel anytime" : "cancel anytime",
                Bullets = HookBullets(appName, appSlug, type),
                Cta = intros.Hook ? HookTaglineRva : $"Get {appName}",
                Badge = null,
                // Standing nudge (RI-3): the bundle upsell lives on the hook rail, pointing at the Annual card.
                Bonus = null,
                Nudge = new OfferNudge(NudgeLead, NudgeLink),
                ShowsGuarantee = false,
                Highlighted = false,
                CtaVariant = OfferCtaVariant.Ghost,
            };

        var gso = new OfferSlotCopy
        {
            Slot = OfferSlot.Gso,
            Title = "Bravely Premium",
            Descriptor = "Annual",
            // The bundle value restated plainly: one frozen tagline, shared with the Lifetime card.
            Tagline = BundleTagline,
            PriceBig = intros.Gso ? "$0.00" : money.AnnualDisplay,
            PriceUnit = intros.Gso ? "for 7 days" : "/yr",
            PriceSub = intros.Gso ? $"then {money.AnnualDisplay}/yr · cancel anytime" : "billed annually",
            Bullets = new[]
            {
                $"Get {appName} on all platforms",
                "Best per-month price",
            },
            Cta = "Get the Best Value",
            // The recommendation badge sits on the Annual column only — never on the Lifetime card.
            Badge = "Best Value",
            // The include box: headline + bonus chips + the plain "+ 5 more" link, with the value
            // and BonusFooter below it.
            Bonus = new OfferBonus(JoinSegments(GsoBonusHeadlineSegments()), bonus, "+ 5 more", "$500 value", BonusFooter, GsoBonusHeadlineSegments()),
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = true,
            CtaVariant = OfferCtaVariant.Loud,
        };

        // Lifetime arm: this app on all platforms, the bonus box and the "$1,200 value" line,
        // with all future updates included.
        var trophyLtv = new OfferSlotCopy
        {
            Slot = OfferSlot.FrontLtv,
            Title = "Bravely Premium",
            Descriptor = "Lifetime",
            // The same value frame as the annual tagline.
            Tagline = BundleTagline,
            PriceBig = money.LifetimeDisplay,
            PriceUnit = null,
            PriceSub = "all future updates included",
            Bullets = new[]
            {
                $"Get {appName} on all platforms",
                "Pay once, yours forever",
            },
            Cta = "Own it for life",
            Badge = null,
            Bonus = new OfferBonus(JoinSegments(LtvBonusHeadlineSegments()), bonus, "+ 5 more", "$1,200 value", BonusFooter, LtvBonusHeadlineSegments()),
            Nudge = null,
            ShowsGuarantee = showGuarantee,
            Highlighted = false,
            CtaVariant = OfferCtaVariant.Default,
        };

        // Column order: hook | annual | lifetime.
        return new[] { committedRail, gso, trophyLtv };
    }

    /// <summary>The app's own annual arm (App Pro, this app only) at the store's price.</summary>
    public static OfferSlotCopy AppAnnualSlot(string appName, string appSlug, string localizedPrice, bool free, bool showGuarantee) => new()
    {
        Slot = OfferSlot.Hook,
        Title = "Annual",
        Descriptor = appName,
        Tagline = free ? HookTaglineRva : HookTaglineIva,
        PriceBig = localizedPrice,
        PriceUnit = "/yr",
        PriceSub = "billed annually",
        Bullets = HookBullets(appName, appSlug, AppValueType.Rva),
        Cta = free ? HookTaglineRva : $"Get {appName}",
        ShowsGuarantee = showGuarantee,
        CtaVariant = OfferCtaVariant.Ghost,
    };

    /// <summary>The app's own lifetime arm (a one-time purchase of this app) at the store's price.</summary>
    public static OfferSlotCopy AppLifetimeSlot(string appName, string localizedPrice, bool showGuarantee) => new()
    {
        Slot = OfferSlot.Hook,
        Title = "Lifetime",
        Descriptor = appName,
        Tagline = HookTaglineIva,
        PriceBig = localizedPrice,
        PriceUnit = "once",
        PriceSub = "yours forever · all platforms",
        Bullets = HookBullets(appName, string.Empty, AppValueType.Iva),
        Cta = $"Get {appName}",
        ShowsGuarantee = showGuarantee,
        CtaVariant = OfferCtaVariant.Ghost,
    };

    /// <summary>The slots a card view can draw: present, titled and with an action label.</summary>
    public static IReadOnlyList<OfferSlotCopy> EnsureRenderable(IReadOnlyList<OfferSlotCopy>? slots) =>
        (slots ?? Array.Empty<OfferSlotCopy>())
            .Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Title) && !string.IsNullOrWhiteSpace(s.Cta))
            .ToList();

    private static IReadOnlyList<string> HookBullets(string appName, string appSlug, AppValueType type)
    {
        if (type == AppValueType.Rva)
        {
            // The trust-critical Scry privacy line is preserved on the RVA rail.
            if (string.Equals(appSlug, "scry", StringComparison.OrdinalIgnoreCase))
                return new[] { $"Get {appName} on all platforms", "Full Pro access", "End-to-end encrypted, peer-to-peer", "Cancel anytime" };

            return new[] { $"Get {appName} on all platforms", "Full Pro access", "Cancel anytime" };
        }

        // One-time purchase rail.
        return new[] { $"Get {appName} on all platforms", "Pay once — no subscription" };
    }

    /// <summary>The shared bundle tagline: identical on the annual and lifetime cards so they always read as one pattern.</summary>
    public static string Tagline => BundleTagline;

    /// <summary>
    /// The three bonus apps shown on the bonus boxes: Scry, PrintScreen.ly and ASAPDF minus the current
    /// app (slug compared case-insensitively), backfilled with Diskaroo when the current app is one of
    /// them. Exactly three; the remaining tools sit behind the "+ 5 more" overflow link.
    /// </summary>
    public static IReadOnlyList<BonusApp> BonusApps(string appSlug, Func<string, string?>? iconUriForSlug = null)
    {
        var apps = new BonusApp[]
        {
            new("Scry", "scry", "Remote desktop", iconUriForSlug?.Invoke("scry")),
            new("PrintScreen.ly", "printscreenly", "Screenshots & recording", iconUriForSlug?.Invoke("")),
            new("ASAPDF", "asapdf", "PDF edit, sign, share", iconUriForSlug?.Invoke("asapdf")),
        };

        var normalized = (appSlug ?? string.Empty).ToLowerInvariant();

        var others = apps
            .Where(a => !string.Equals(a.Slug, normalized, StringComparison.Ordinal))
            .ToList();

        if (others.Count < 3)
            others.Add(new BonusApp("Diskaroo", "diskaroo", "Disk-space visualizer", iconUriForSlug?.Invoke("diskaroo")));

        return others.Take(3).ToList();
    }
}
