using System.Globalization;
using BravelyAccount.Onboarding;

namespace BravelyAccount.Offer;

public static class OfferCards
{
    /// <summary>The emphasised (cyan) range of the built-in bonus headline. The built-in segments are reused
    /// only when the emphasis is exactly this value; any other emphasis is located in the headline anew.</summary>
    public const string BuiltinBonusEmphasis = "the 8 other premium utilities";

    public const string BuiltinBonusMore = "+ {more_count} more";
    public const string BuiltinBonusValue = "{bonus_value} value";

    public static OfferCardSet Build(ResolvedOfferScreens resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        return Build(resolved, OfferStoreFacts.Desktop(resolved.Products, resolved.Builtin.Prices, resolved.ValueType));
    }

    public static OfferCardSet Build(ResolvedOfferScreens resolved, IReadOnlyDictionary<string, OfferStoreFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(facts);
        var fallback = resolved.BuiltinCards;
        return new OfferCardSet(
            List(resolved.Offers.Cards, fallback, facts, resolved),
            List(resolved.Final.Cards, fallback, facts, resolved),
            List(resolved.Nudge.Cards, fallback, facts, resolved));
    }

    private static IReadOnlyList<ResolvedOfferCard> List(
        IReadOnlyList<OfferCardSpec> specs,
        IReadOnlyList<OfferCardSpec> fallback,
        IReadOnlyDictionary<string, OfferStoreFacts> facts,
        ResolvedOfferScreens resolved)
    {
        var priced = Price(specs, facts, resolved);
        // An empty result falls back to the builtin cards, unless these specs are the builtin list
        // itself, whose empty result is returned as is.
        if (priced.Count > 0 || ReferenceEquals(specs, fallback))
        {
            return priced;
        }

        return Price(fallback, facts, resolved);
    }

    private static IReadOnlyList<ResolvedOfferCard> Price(
        IReadOnlyList<OfferCardSpec> specs,
        IReadOnlyDictionary<string, OfferStoreFacts> facts,
        ResolvedOfferScreens resolved)
    {
        // Specs whose product has no store facts are skipped before the cap, so up to three priced
        // cards survive even when earlier specs are unpriced.
        var priced = specs
            .Where(s => facts.ContainsKey(s.ProductKey))
            .Take(3)
            .ToList();
        // Savings and annual presence are computed over the capped list only, so a card cut by
        // Take(3) neither earns a savings figure nor triggers a nudge.
        var screen = new Screen(
            SavingsPercent(priced, facts, OfferProductGrant.Premium),
            SavingsPercent(priced, facts, OfferProductGrant.AppPro),
            priced.Any(s => s.Slot == OfferSlot.Gso),
            priced.Any(s => IsAppAnnual(s.Product)));
        return priced.Select(s => Card(s, facts[s.ProductKey], screen, resolved)).ToList();
    }

    private static bool IsAppAnnual(OfferProductRef p) => p.Grants == OfferProductGrant.AppPro && p.Plan == OfferProductPlan.Annual;

    internal static int SavingsPercent(IReadOnlyList<OfferCardSpec> specs, IReadOnlyDictionary<string, OfferStoreFacts> facts)
        => SavingsPercent(specs, facts, OfferProductGrant.Premium);

    /// The annual with the given grant (selected by grant, not slot) against the App Pro monthly; 0 unless
    /// both are priced in the same currency.
    internal static int SavingsPercent(
        IReadOnlyList<OfferCardSpec> specs,
        IReadOnlyDictionary<string, OfferStoreFacts> facts,
        OfferProductGrant annualGrant)
    {
        // The first matching spec of each kind is compared; a second App Pro monthly or matching
        // annual further down is ignored.
        var appProMonthly = specs.FirstOrDefault(s => s.Product.Plan == OfferProductPlan.Monthly && s.Product.Grants == OfferProductGrant.AppPro);
        var premiumAnnual = specs.FirstOrDefault(s => s.Product.Plan == OfferProductPlan.Annual && s.Product.Grants == annualGrant);
        var monthly = appProMonthly != null && facts.TryGetValue(appProMonthly.ProductKey, out var m) ? m : null;
        var annual = premiumAnnual != null && facts.TryGetValue(premiumAnnual.ProductKey, out var a) ? a : null;
        // Comparing prices across currencies would give a meaningless percentage, so a missing
        // side or a currency mismatch reports 0, which later suppresses savings badges and savings
        // tokens.
        if (monthly is null || annual is null || monthly.CurrencyCode != annual.CurrencyCode)
        {
            return 0;
        }

        return OfferPrices.ComputeSavePercent(monthly.Price, annual.Price);
    }

    /// <summary>Prices one card for a screen that headlines a single savings figure.</summary>
    internal static ResolvedOfferCard Card(
        OfferCardSpec spec,
        OfferStoreFacts facts,
        int savingsPercent,
        bool annualOnScreen,
        ResolvedOfferScreens resolved)
    {
        return Card(spec, facts, Screen.Today(savingsPercent, annualOnScreen), resolved);
    }

    /// <summary>What a card needs to know about the other cards on its screen.</summary>
    /// <param name="PremiumSavings">The savings headlined for a Premium annual.</param>
    /// <param name="AppSavings">The savings headlined for an App annual.</param>
    /// <param name="PremiumAnnualOnScreen">True where a Gso card is among the priced cards.</param>
    /// <param name="AppAnnualOnScreen">True where an App annual is among the priced cards.</param>
    internal readonly record struct Screen(
        int PremiumSavings,
        int AppSavings,
        bool PremiumAnnualOnScreen,
        bool AppAnnualOnScreen)
    {
        public static Screen Today(int savingsPercent, bool annualOnScreen) => new(savingsPercent, 0, annualOnScreen, false);
    }

    internal readonly record struct Block(string Big, string Unit, string Sub);

    internal static ResolvedOfferCard Card(
        OfferCardSpec spec,
        OfferStoreFacts facts,
        Screen screen,
        ResolvedOfferScreens resolved)
    {
        var p = spec.Product;
        var builtin = resolved.Builtin;
        // Only auto-renewing products carry an introductory term.
        var intro = p.Type == OfferProductKind.Subscription ? facts.Intro : null;
        var free = intro is not null && intro.Kind == OfferIntroKind.Free;
        var isAppAnnual = spec.Slot == OfferSlot.Hook && IsAppAnnual(p);
        var isAppLifetime = spec.Slot == OfferSlot.Hook && p.Plan == OfferProductPlan.OneTime && resolved.ValueType == AppValueType.Rva;
        // Hook cards take their value type from their own plan, one-time meaning Opp (the one-time
        // arm) and anything else Rva (the monthly arm); other slots use the screen-wide value type.
        var valueType = spec.Slot == OfferSlot.Hook ? p.Plan == OfferProductPlan.OneTime ? AppValueType.Opp : AppValueType.Rva : resolved.ValueType;
        var slots = isAppAnnual
            ? BravelyOffer.AppAnnualSlot(resolved.AppName, resolved.AppSlug, facts.LocalizedPrice, free, builtin.ShowGuarantee)
            : isAppLifetime
                ? BravelyOffer.AppLifetimeSlot(resolved.AppName, facts.LocalizedPrice, builtin.ShowGuarantee)
                : BravelyOffer.Slots(
                    resolved.AppName,
                    resolved.AppSlug,
                    valueType,
                    builtin.ShowGuarantee,
                    builtin.IconUriForSlug,
                    builtin.Prices,
                    new OfferIntroOffers(free, free)).First(s => s.Slot == spec.Slot);
        var isAppMonthly = spec.Slot == OfferSlot.Hook && p.Plan == OfferProductPlan.Monthly;
        // An app annual, or an app monthly beside one, headlines the App savings; every other card the
        // Premium savings.
        var savingsPercent = isAppAnnual || isAppMonthly && screen.AppAnnualOnScreen
            ? screen.AppSavings
            : screen.PremiumSavings;
        var o = spec.Overrides;
        var price = PriceBlock(p, facts, spec.Emphasis, intro is not null, slots, o.Price);
        var cta = o.CtaTrial;
        var badge = o.BadgeTrial;
        var bullets = o.BulletsTrial;
        // Trial copy that promises a free start must not show on a paid intro.
        if (intro is not null && intro.Kind == OfferIntroKind.Paid)
        {
            if (cta is not null && Free(cta))
            {
                cta = null;
            }

            if (badge is not null && Free(badge))
            {
                badge = null;
            }

            if (bullets is not null && bullets.Any(Free))
            {
                bullets = null;
            }
        }
        // Trial copy applies only while an intro applies; otherwise the regular overrides, then the builtin.
        var bulletList = (intro is not null ? FillAll(bullets, savingsPercent) : null)
            ?? FillAll(o.Bullets, savingsPercent)
            ?? slots.Bullets;
        var ctaText = intro is not null ? SavingsFilled(cta, savingsPercent) : SavingsFilled(o.Cta, savingsPercent);
        ctaText ??= slots.Cta;
        var badgeText = intro is not null ? badge : o.Badge;
        string? badgeFinal;
        // An empty-string badge override removes the badge outright, whereas null falls through to
        // the fallback below.
        if (badgeText == string.Empty)
        {
            badgeFinal = null;
        }
        else
        {
            var badgeFallback = slots.Badge;
            // A Gso card on an Opp screen shows "SAVE n%" only when the savings are positive; at 0
            // it shows no badge instead of the builtin one.
            if (spec.Slot == OfferSlot.Gso && valueType == AppValueType.Opp && savingsPercent <= 0)
            {
                badgeFallback = null;
            }
            else if (spec.Slot == OfferSlot.Gso && valueType == AppValueType.Opp)
            {
                badgeFallback = $"SAVE {savingsPercent}%";
            }
            else if (isAppAnnual)
            {
                badgeFallback = savingsPercent > 0 ? $"SAVE {savingsPercent}%" : null;
            }

            // An override whose savings token cannot be filled yields null here, so the fallback
            // badge is used instead.
            badgeFinal = SavingsFilled(badgeText, savingsPercent) ?? badgeFallback;
        }

        // A highlighted card always takes the accent CTA, and a Loud builtin variant is also shown
        // as accent.
        var ctaVariant = spec.Highlighted ? OfferCtaVariant.Accent : slots.CtaVariant == OfferCtaVariant.Loud ? OfferCtaVariant.Accent : slots.CtaVariant;
        var showsGuarantee = slots.ShowsGuarantee;
        var showsNudge = !isAppAnnual && !isAppLifetime && spec.Slot == OfferSlot.Hook;
        var nudge = slots.Nudge;
        if (showsNudge)
        {
            // A monthly front card is nudged when any annual is on screen; an App Pro annual is
            // nudged only when an app annual is present.
            var offerAnnualOnScreen = (p.Plan == OfferProductPlan.Monthly && (screen.PremiumAnnualOnScreen || screen.AppAnnualOnScreen))
                || (p.Plan == OfferProductPlan.Annual && p.Grants == OfferProductGrant.AppPro && screen.AppAnnualOnScreen);
            // With no nudge override, only a Premium annual on screen brings in the builtin nudge,
            // and only when the builtin slot has one; a lone app annual gives no nudge.
            nudge = !offerAnnualOnScreen ? null
                : SavingsFilled(o.Nudge, savingsPercent) is { } nudgeLine ? new OfferNudge(string.Empty, nudgeLine)
                : screen.PremiumAnnualOnScreen ? (slots.Nudge is null ? null : OnboardingCopy.AnnualNudge(screen.PremiumSavings))
                : null;
        }
        else
        {
            nudge = null;
        }
        // One-time products show no nudge; unless highlighted, they take the accent CTA without the guarantee.
        if (p.Type == OfferProductKind.OneTime)
        {
            nudge = null;
            if (!spec.Highlighted)
            {
                ctaVariant = OfferCtaVariant.Accent;
                showsGuarantee = false;
            }
        }

        var copy = new OfferSlotCopy
        {
            Slot = spec.Slot,
            Title = o.Title ?? slots.Title,
            Descriptor = o.Descriptor ?? slots.Descriptor,
            Tagline = SavingsFilled(o.Tagline, savingsPercent) ?? slots.Tagline,
            PriceBig = price.Big,
            PriceUnit = price.Unit,
            PriceSub = price.Sub,
            Bullets = bulletList,
            Cta = ctaText,
            Badge = badgeFinal,
            Bonus = p.Grants == OfferProductGrant.Premium && slots.Bonus is not null ? BonusFor(slots.Bonus, o, spec.Slot, facts, savingsPercent, builtin) : null,
            Nudge = nudge,
            ShowsGuarantee = showsGuarantee,
            Highlighted = spec.Highlighted,
            CtaVariant = ctaVariant,
            CardId = spec.Id,
            ProductKey = spec.ProductKey,
            // The parsed product's own values, each leg as its wire value.
            OfferProduct = p.StoreId,
            OfferGrant = OfferProductWire.WireValue(p.Grants),
            OfferPlan = OfferProductWire.WireValue(p.Plan),
            Sections = spec.Sections ?? OfferCardSections.BuiltinOrder,
            Compact = spec.Compact,
        };
        return new ResolvedOfferCard
        {
            Id = spec.Id,
            Slot = spec.Slot,
            ProductKey = spec.ProductKey,
            Product = p,
            Copy = copy,
            IntroApplies = intro is not null,
        };

        // Matching this pattern marks the text as a free-start promise that must not sit beside a
        // paid intro.
        static bool Free(string text) => OfferTextPolicy.PaidIntroClaim.IsMatch(text);
    }

    /// Whether text matches the paid-intro claim pattern of <see cref="OfferTextPolicy.PaidIntroClaim"/>.
    internal static bool PromisesFree(string t) => OfferTextPolicy.PaidIntroClaim.IsMatch(t);

    /// <summary>Replaces <c>{savings_pct}</c> in store copy; null when the token would otherwise carry an
    /// empty or unearned percentage, so the caller's builtin copy can supply the line instead.</summary>
    internal static string? SavingsFilled(string? text, int percent)
    {
        if (text is null || !text.Contains("{savings_pct}", StringComparison.Ordinal))
        {
            return text;
        }

        // Text without the token is returned unchanged even at 0 percent; only text carrying the
        // token depends on the percentage.
        return percent > 0
            ? text.Replace("{savings_pct}", percent.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : null;
    }

    private static IReadOnlyList<string>? FillAll(IReadOnlyList<string>? list, int percent)
    {
        if (list is null)
        {
            return null;
        }

        // All-or-nothing: one unfillable line voids the list rather than shipping a "{savings_pct}" token.
        var filled = new List<string>(list.Count);
        foreach (var line in list)
        {
            var result = SavingsFilled(line, percent);
            if (result is null)
            {
                return null;
            }

            filled.Add(result);
        }

        return filled;
    }

    /// <summary>The price block: a one-time price, the billed price with its period, or the intro's
    /// terms while one applies. Each line may be replaced by the card's templates; a trial sub-line is
    /// used only when it still names the full price.</summary>
    internal static Block PriceBlock(
        OfferProductRef product,
        OfferStoreFacts facts,
        OfferPriceEmphasis emphasis,
        bool introApplies,
        OfferSlotCopy builtin,
        OfferPriceTemplates templates)
    {
        var price = facts.LocalizedPrice;
        // Both non-renewing types take this path: the unit defaults to "once" and no intro terms
        // are offered to the templates.
        if (product.Type != OfferProductKind.Subscription)
        {
            var tokens = new PriceTokens(price, null, null, null);
            return new Block(price, tokens.Fill(templates.Once.Unit) ?? "once", tokens.Fill(templates.Once.Sub) ?? builtin.PriceSub);
        }

        var per = product.Plan == OfferProductPlan.Annual ? "/yr" : "/mo";
        var then = $"then {price}{per} · {"cancel anytime"}";
        var terms = introApplies ? facts.Intro : null;
        if (terms is null)
        {
            var tokens = new PriceTokens(price, per, null, null);
            return new Block(price, tokens.Fill(templates.Billed.Unit) ?? builtin.PriceUnit, tokens.Fill(templates.Billed.Sub) ?? builtin.PriceSub);
        }

        // The zero price is worked out on every intro path; it is used only for free trials and
        // the intro_price token.
        var zero = ZeroPrice(facts);
        var terms2 = new PriceTokens(price, per, terms, zero);
        return terms.Kind switch
        {
            OfferIntroKind.Free when emphasis == OfferPriceEmphasis.Trial => new Block(
                zero,
                terms2.Fill(templates.Free.Unit) ?? FreeLead(terms),
                TrialLine(templates.Free.Sub) ?? then),

            OfferIntroKind.Free => new Block(
                price,
                terms2.Fill(templates.FreeBilled.Unit) ?? per,
                terms2.Fill(templates.FreeBilled.Sub) ?? $"{LengthAdjective(terms)} free trial, {then}"),

            OfferIntroKind.Paid when emphasis == OfferPriceEmphasis.Trial => new Block(
                IntroPrice(terms),
                terms2.Fill(templates.Paid.Unit) ?? PaidLead(terms),
                TrialLine(templates.Paid.Sub) ?? then),

            _ => new Block(
                price,
                terms2.Fill(templates.PaidBilled.Unit) ?? per,
                terms2.Fill(templates.PaidBilled.Sub) ?? $"{IntroPrice(terms)} {PaidLead(terms)}, {then}"),
        };

        string? TrialLine(string? template)
        {
            var line = terms2.Fill(template);
            // A trial sub-line that no longer contains the localized full price is dropped, so the
            // trial emphasis always states what the product costs after the intro.
            return line is null || !line.Contains(price, StringComparison.Ordinal) ? null : line;
        }
    }

    /// <summary>A zero amount in the store's currency: "$0.00" for USD or no currency; otherwise formatted
    /// by the first culture that uses the currency, falling back to the intro's own price.</summary>
    internal static string ZeroPrice(OfferStoreFacts facts)
    {
        var code = facts.CurrencyCode?.ToUpperInvariant();
        // A missing currency code is formatted as USD.
        if (code is null or "USD")
        {
            return "$0.00";
        }

        try
        {
            // First specific culture whose ISO currency symbol matches the store's code wins.
            var culture = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .FirstOrDefault(c => new RegionInfo(c.Name).ISOCurrencySymbol == code);
            if (culture is not null)
            {
                return (0m).ToString("C", culture);
            }
        }
        catch (ArgumentException)
        {
            // No region for this culture — fall through.
        }

        // When no culture uses the currency, the intro's own localized price stands in for zero;
        // this is reached mainly for free intros, whose price is typically zero.
        return facts.Intro?.LocalizedPrice ?? "$0.00";
    }

    /// <summary>Trial length: "7 days" when shown in days, otherwise "2 months" or "1 year".</summary>
    internal static string LengthPhrase(OfferIntroTerms terms)
    {
        if (terms.ShowsInDays)
        {
            // Example: 1 gives "1 day" and 14 gives "14 days"; the plural is added only when the
            // count is not 1.
            return $"{terms.Days} day{(terms.Days == 1 ? string.Empty : "s")}";
        }

        var total = terms.TotalUnits;
        // Anything that is not a month is named as a year, so a week unit not shown in days would
        // read as years.
        return $"{total} {(terms.Unit == OfferIntroUnit.Month ? "month" : "year")}{(total == 1 ? string.Empty : "s")}";
    }

    internal static string FreeLead(OfferIntroTerms terms)
    {
        return $"for {LengthPhrase(terms)}";
    }

    /// <summary>Hyphenated trial length for use mid-sentence: "7-day", "2-month".</summary>
    internal static string LengthAdjective(OfferIntroTerms terms) => !terms.ShowsInDays
        ? $"{terms.TotalUnits}-{(terms.Unit == OfferIntroUnit.Month ? "month" : "year")}"
        : $"{terms.Days}-day";

    /// <summary>"for the first month" — names which phase the intro price is for, so it can't be read
    /// as the steady-state rate.</summary>
    internal static string PaidLead(OfferIntroTerms terms) => terms.ShowsInDays
        ? $"for {terms.Days} day{(terms.Days == 1 ? string.Empty : "s")}"
        : terms.TotalUnits == 1
            ? $"for the first {(terms.Unit == OfferIntroUnit.Month ? "month" : "year")}"
            : $"for the first {terms.TotalUnits} {(terms.Unit == OfferIntroUnit.Month ? "months" : "years")}";

    /// <summary>The intro price, with a per-unit suffix when it is paid per period over several periods.</summary>
    internal static string IntroPrice(OfferIntroTerms terms) => !terms.PayAsYouGo || terms.NumberOfPeriods <= 1
        ? terms.LocalizedPrice
        : terms.Unit switch
        {
            OfferIntroUnit.Day => $"{terms.LocalizedPrice}/day",
            OfferIntroUnit.Week => $"{terms.LocalizedPrice}/wk",
            OfferIntroUnit.Month => $"{terms.LocalizedPrice}/mo",
            _ => $"{terms.LocalizedPrice}/yr",
        };

    private static OfferBonus? BonusFor(
        OfferBonus? builtinBonus,
        OfferCardOverrides o,
        OfferSlot slot,
        OfferStoreFacts facts,
        int savingsPercent,
        OfferScreensBuiltin builtin)
    {
        var bonus = o.Bonus;
        if (bonus.Show == OfferBonusShow.Never)
        {
            return null;
        }

        var headline = SavingsFilled(o.BonusHeadline, savingsPercent) ?? builtinBonus!.Headline;
        // A null emphasis keeps the builtin one, while an empty string turns off the cyan run.
        var emphasis = bonus.Emphasis is null ? BuiltinBonusEmphasis : bonus.Emphasis.Length == 0 ? null : bonus.Emphasis;
        var apps = bonus.Apps is null
            ? builtinBonus!.Apps
            : bonus.Apps.Select(a => a with { IconResourceUri = builtin.IconUriForSlug?.Invoke(a.Slug) }).ToList();
        var moreTemplate = bonus.More is null ? BuiltinBonusMore : bonus.More;
        // 8 − displayed, floored at 0 — a store list longer than the row would otherwise print a negative.
        var more = Math.Max(0, 8 - apps.Count);
        // An empty template, or a count of zero in a template that uses the count, hides the more
        // line rather than printing "+ 0 more".
        var moreLine = moreTemplate.Length == 0 || (moreTemplate.Contains("{more_count}", StringComparison.Ordinal) && more == 0)
            ? string.Empty
            : moreTemplate.Replace("{more_count}", more.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        var tag = bonus.Tag is null ? "BONUS" : bonus.Tag.Length == 0 ? null : bonus.Tag;
        var footer = bonus.Footer is null ? (string?)builtinBonus!.Footer : bonus.Footer;

        // The builtin segments ride only with the verbatim builtin headline and emphasis.
        var segments = headline == builtinBonus!.Headline && emphasis == BuiltinBonusEmphasis
            ? builtinBonus.HeadlineSegments
            : HeadlineSegments(headline, emphasis, slot == OfferSlot.FrontLtv);

        return builtinBonus with
        {
            Headline = headline,
            Apps = apps,
            MoreLine = moreLine,
            ValuePill = BonusValue(bonus, facts, slot, builtinBonus.ValuePill),
            Footer = footer,
            HeadlineSegments = segments,
            Tag = tag,
        };
    }

    /// <summary>The value pill: empty outside USD or when the override is an empty string; the builtin
    /// line when neither a value template nor an amount is set; otherwise the template (or
    /// <see cref="BuiltinBonusValue"/>) filled with the override's amount or the slot's default.</summary>
    internal static string BonusValue(OfferBonusOverrides o, OfferStoreFacts facts, OfferSlot slot, string builtin)
    {
        // Both the builtin and override pills are dollar amounts, so any non-USD store shows no
        // pill at all.
        if (!string.Equals(facts.CurrencyCode, "USD", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (o.Value == string.Empty)
        {
            return string.Empty;
        }

        if (o.Value is null && o.ValueAmount is null)
        {
            return builtin;
        }

        // Example: with no amount set, FrontLtv reads "$1,200 value" and other slots "$500 value";
        // en-US grouping keeps the dollar format whatever the user's culture is.
        var worth = o.ValueAmount ?? (slot == OfferSlot.FrontLtv ? 1200 : 500);
        return (o.Value ?? BuiltinBonusValue).Replace("{bonus_value}", "$" + worth.ToString("#,0", CultureInfo.GetCultureInfo("en-US")), StringComparison.Ordinal);
    }

    /// <summary>Splits the headline into runs: the emphasis in <see cref="OfferTextEmphasis.Cyan"/> and,
    /// when asked, "lifetime" in <see cref="OfferTextEmphasis.Accent"/>. An empty emphasis adds no cyan run.</summary>
    public static IReadOnlyList<OfferTextSegment> HeadlineSegments(string headline, string? emphasis, bool lifetimeAccent)
    {
        var role = new OfferTextEmphasis[headline.Length];
        if (!string.IsNullOrEmpty(emphasis))
        {
            var start = headline.IndexOf(emphasis, StringComparison.Ordinal);
            if (start >= 0)
            {
                // Only the first occurrence of the emphasis is coloured.
                Array.Fill(role, OfferTextEmphasis.Cyan, start, emphasis.Length);
            }
        }
        if (lifetimeAccent)
        {
            var start = headline.IndexOf("lifetime", StringComparison.Ordinal);
            if (start >= 0)
            {
                // The lifetime accent is applied after the cyan run and overwrites it wherever the
                // two overlap.
                Array.Fill(role, OfferTextEmphasis.Accent, start, "lifetime".Length);
            }
        }
        var segments = new List<OfferTextSegment>();
        var rangeStart = 0;
        // An empty headline yields no segments, because the loop body never runs.
        for (var i = 1; i <= headline.Length; i++)
        {
            // Runs split wherever the role changes, so the segments rebuild the headline exactly
            // in order.
            if (i == headline.Length || role[i] != role[rangeStart])
            {
                segments.Add(new OfferTextSegment(headline[rangeStart..i], role[rangeStart]));
                rangeStart = i;
            }
        }
        return segments;
    }

    /// <summary>The values for the tokens a price template may carry.</summary>
    private readonly record struct PriceTokens(string Price, string? Per, OfferIntroTerms? Terms, string? Zero)
    {
        private string? Value(string token) => token switch
        {
            "price" => Price,
            "per" => Per,
            "intro_price" => Terms is null ? null : Terms.Kind == OfferIntroKind.Free ? Zero : IntroPrice(Terms),
            "intro_term" => Terms is null ? null : Terms.Kind == OfferIntroKind.Free ? FreeLead(Terms) : PaidLead(Terms),
            "intro_length" => Terms is null ? null : LengthPhrase(Terms),
            "intro_length_adj" => Terms is null ? null : LengthAdjective(Terms),
            _ => null,
        };

        /// <summary>Fills every token of the template; null when the template is null or any token has
        /// no value.</summary>
        public string? Fill(string? template)
        {
            if (template is null)
            {
                return null;
            }

            var filled = template;
            foreach (var token in OfferTextPolicy.Tokens(template).Distinct(StringComparer.Ordinal))
            {
                var value = Value(token);
                if (value is null)
                {
                    return null;
                }

                filled = filled.Replace("{" + token + "}", value, StringComparison.Ordinal);
            }
            return filled;
        }
    }
}
