using System.Text.RegularExpressions;
using BravelyAccount.Onboarding;

namespace BravelyAccount.Offer;

/// <summary>
/// Resolves a build's compiled defaults plus one optional remote setup into
/// the complete screen plan. It is pure data in and pure data out, so every
/// clamp can be tested without a browser.
///
/// <para><b>Robustness is the contract.</b> A setup resolves field by field:
/// every omitted or invalid field falls back to its compiled default. A setup
/// for another app is ignored. The setup's products overlay the compiled
/// product map.</para>
/// </summary>
public static class OfferScreens
{
    /// <summary>Desktop has no provider subhead generator.</summary>
    public const string DesktopBuiltinSubhead = "";

    /// <summary>
    /// At most this many payload cards are read for each card block.
    /// </summary>
    internal const int MaxResolvedCards = 4;

    public static ResolvedOfferScreens Resolve(
        OfferScreensBuiltin builtin, OfferSetup? setup, int? trialHours = null)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        return ResolveFor(builtin, setup, trialHours, builtin.OfferSetupsEnabled);
    }

    /// <summary>
    /// <paramref name="readsSetups"/> carries <see cref="OfferScreensBuiltin.OfferSetupsEnabled"/>.
    /// When it is set and no setup for this app is present, the chooser shows
    /// only the Offers door, the Offers page has no no-card door and the
    /// expired page has no Extend door. A present setup is honored field by
    /// field either way.
    /// </summary>
    internal static ResolvedOfferScreens ResolveFor(
        OfferScreensBuiltin builtin, OfferSetup? setup, int? trialHours, bool readsSetups)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        // A setup counts only when its App equals this build's slug exactly (ordinal string
        // equality). A null setup or one for another app resolves as if none were given.
        var s = setup is { App: var app } && app == builtin.AppSlug ? setup : null;
        // A build that reads setups but has none yet shows the reduced door set.
        var bundle = readsSetups && s is null;
        var screens = s?.Screens ?? new OfferSetupScreens();
        var trial = s?.NoCardTrial ?? OfferNoCardTrial.Builtin;
        var source = s is null
            ? ResolvedOfferScreens.SourceInfo.Builtin
            : new ResolvedOfferScreens.SourceInfo(s.Setup, s.Experiment?.Id, s.Experiment?.Arm);

        // Products first: the setup's entries overlay the compiled map.
        var products = new Dictionary<string, OfferProductRef>(builtin.Products, StringComparer.Ordinal);
        // Setup products overwrite compiled entries with the same key and add new keys; compiled
        // keys the setup omits stay.
        if (s is not null)
            foreach (var (key, product) in s.Products)
            {
                products[key] = product;
            }

        // This context fills copy with the configured trial length, not the live one. The chooser,
        // offers, final and expiry doors therefore quote the nominal hours.
        var text = new TextContext(builtin.AppName, trial.Hours, trial.ExtensionHours);
        // The live no-card window, clamped to a positive value; absent or
        // invalid falls back to the setup's trial hours.
        var liveHours = trialHours is { } h && h > 0 ? h : trial.Hours;
        // This context fills copy with the live window, so the expiry, nudge and chip text match
        // the trial the user actually has.
        var window = new TextContext(builtin.AppName, liveHours, trial.ExtensionHours);
        // The same common TrialName field feeds both names; only the compiled fallback differs.
        // For example, 24 live hours gives "24-Hour No-Card Trial" here and "24-Hour Trial" for
        // the chip.
        var trialName = window.Screen(screens.Common?.TrialName, 40)
                        ?? Templates.Fill(Templates.TrialName, liveHours, trial.ExtensionHours);
        var chipName = window.Screen(screens.Common?.TrialName, 40)
                       ?? Templates.Fill(Templates.ChipTrialName, liveHours, trial.ExtensionHours);

        var chooser = new ResolvedOfferScreens.ChooserScreen(
            screens.Chooser?.Skip ?? false,
            text.Screen(screens.Chooser?.Body, 240)
            ?? OnboardingCopy.ChooserBody(builtin.AppName),
            bundle ? FallbackChooserDoors() : ChooserDoors(screens.Chooser?.Doors, text, trial));

        // Cards: a broken card must not empty the page; a block with no
        // valid card falls back to the Offers cards, and those to the
        // compiled set.
        var builtinCards = BuiltinCards(products);
        var appSlug = builtin.AppSlug;
        // Fallback chain: Offers cards fall back to the compiled cards. Final and Nudge fall back
        // to the resolved Offers cards, not straight to the compiled ones, so a valid Offers
        // override carries over.
        var offersCards = Cards(screens.Offers?.Cards, products, text, appSlug) ?? builtinCards;
        var finalCards = Cards(screens.Final?.Cards, products, text, appSlug) ?? offersCards;
        var nudgeCards = Cards(screens.Nudge?.Cards, products, text, appSlug) ?? offersCards;

        var offers = new ResolvedOfferScreens.OffersScreen(
            text.CardScreen(screens.Offers?.Headline, 80)
            ?? OnboardingCopy.OffersHeadline(builtin.AppName),
            // Absent or invalid → the built-in (empty) subhead; "" → an explicit blank.
            screens.Offers?.Subhead == DesktopBuiltinSubhead
                ? DesktopBuiltinSubhead
                : text.CardScreen(screens.Offers?.Subhead, 240) ?? DesktopBuiltinSubhead,
            offersCards,
            bundle ? null : OffersDoorFor(screens.Offers?.Doors, text, trial),
            screens.Offers?.LayoutMode == "stack"
                ? OfferLayoutMode.Stack
                : OfferLayoutMode.Columns,
            Footnote(screens.Offers?.Footnote, text));

        var expiry = new ResolvedOfferScreens.ExpiryScreen(
            window.Screen(screens.Expiry?.Headline, 80)
            ?? Templates.Fill(Templates.ExpiryHeadline, liveHours, trial.ExtensionHours),
            // Default fragment carries no subject: a valid expired setup
            // replacing only the headline still leaves a grammatical sentence.
            window.Screen(screens.Expiry?.Sub, 240) ?? "Everything you made is still here.",
            ExpiryDoors(screens.Expiry, text, trial, extend: !bundle));

        var final = new ResolvedOfferScreens.FinalScreen(
            text.CardScreen(screens.Final?.Headline, 80)
            ?? OnboardingCopy.FinalWallHeadline(builtin.AppName),
            finalCards);

        // The quit nudge's copy reads the live no-card window.
        var nudge = new ResolvedOfferScreens.NudgeScreen(
            window.Screen(screens.Nudge?.Headline, 80)
            ?? OnboardingCopy.NudgeHeadline(builtin.AppName),
            window.Screen(screens.Nudge?.Body, 240),
            window.Screen(screens.Nudge?.KeepTrying, 40) ?? "Keep Trying for Free",
            nudgeCards,
            new ResolvedOfferScreens.NudgeCadence(
                Hours(screens.Nudge?.MinHoursIn) ?? 4,
                Hours(screens.Nudge?.MinGapHours) ?? 4));

        var chip = new ResolvedOfferScreens.ChipScreen(
            chipName,
            window.Screen(screens.Chip?.SeeOffers, 40) ?? "See offers");

        return new ResolvedOfferScreens
        {
            Source = source, AppName = builtin.AppName, AppSlug = builtin.AppSlug,
            ValueType = builtin.ValueType, Builtin = builtin,
            Products = products, NoCardTrial = trial,
            TrialName = trialName,
            Chooser = chooser, Offers = offers, Expiry = expiry,
            Final = final, Nudge = nudge, Chip = chip,
            Labels = Labels(screens.Common?.Labels), BuiltinCards = builtinCards,
        };
    }

    // ---- setup field plumbing (each a field-level clamp) -------------------

    /// <summary>A positive finite number of hours up to a week, or null (compiled default).</summary>
    internal static double? Hours(double? value) =>
        value is { } v && double.IsFinite(v) && v is > 0 and <= 168 ? v : null;

    /// <summary>Code-owned chooser doors: Offers first (highlighted), then
    /// No Card Trial.</summary>
    internal static IReadOnlyList<ResolvedOfferScreens.ChooserDoor> BuiltinChooserDoors(OfferNoCardTrial trial) =>
    [
        new(ResolvedOfferScreens.DoorKind.Offers, "See Offers Now", null,
            ResolvedOfferScreens.DoorEmphasis.Primary),
        new(ResolvedOfferScreens.DoorKind.NoCardTrial,
            "Try Now, No Card Required",
            Templates.Fill(Templates.TryNowTag, trial.Hours, trial.ExtensionHours),
            ResolvedOfferScreens.DoorEmphasis.Secondary),
    ];

    /// <summary>
    /// The reduced chooser: the Offers door alone.
    /// </summary>
    internal static IReadOnlyList<ResolvedOfferScreens.ChooserDoor> FallbackChooserDoors() =>
    [
        new(ResolvedOfferScreens.DoorKind.Offers, "See Offers Now", null,
            ResolvedOfferScreens.DoorEmphasis.Primary),
    ];

    private static ResolvedOfferScreens.DoorKind? DoorKindFrom(string? kind) => kind switch
    {
        "offers" => ResolvedOfferScreens.DoorKind.Offers,
        "no_card_trial" => ResolvedOfferScreens.DoorKind.NoCardTrial,
        _ => null,
    };

    private static ResolvedOfferScreens.DoorEmphasis? EmphasisFrom(string? value) => value switch
    {
        "primary" => ResolvedOfferScreens.DoorEmphasis.Primary,
        "secondary" => ResolvedOfferScreens.DoorEmphasis.Secondary,
        _ => null,
    };

    private static IReadOnlyList<ResolvedOfferScreens.ChooserDoor> ChooserDoors(
        IReadOnlyList<OfferSetupDoor>? doors, TextContext text, OfferNoCardTrial trial)
    {
        var builtin = BuiltinChooserDoors(trial);
        if (doors is null)
        {
            return builtin; // field omitted — nothing to clamp
        }

        var result = new List<ResolvedOfferScreens.ChooserDoor>();
        foreach (var d in doors)
        {
            // Unknown kinds are skipped before the duplicate check, so they never cause the whole
            // list to be discarded.
            if (DoorKindFrom(d.Kind) is not { } kind)
            {
                continue; // unknown kinds drop
            }
            if (result.Any(r => r.Kind == kind))
            {
                // A repeated known kind rejects every door, including valid ones already
                // collected.
                return builtin; // a duplicate kind discards the whole list
            }
            // This lookup cannot miss: DoorKindFrom yields only Offers or NoCardTrial, and the
            // compiled list holds both.
            var fallback = builtin.First(b => b.Kind == kind); // copy can only clamp, never invent
            result.Add(new ResolvedOfferScreens.ChooserDoor(
                kind,
                text.Screen(d.Title, 40) ?? fallback.Title,
                text.Tag(d.Tag, fallback.Tag),
                EmphasisFrom(d.Emphasis) ?? fallback.Emphasis));
        }

        // No Offers door, or more than one highlighted action, falls back
        // whole to the compiled door list.
        if (!result.Any(d => d.Kind == ResolvedOfferScreens.DoorKind.Offers)
            || result.Count(d => d.Emphasis == ResolvedOfferScreens.DoorEmphasis.Primary) > 1)
        {
            return builtin;
        }
        return result;
    }

    /// <summary>Single validated no-card door only; anything else is null.</summary>
    private static ResolvedOfferScreens.OffersDoor? OffersDoorFor(
        IReadOnlyList<OfferSetupOffersDoor>? doors, TextContext text, OfferNoCardTrial trial)
    {
        // Zero doors, several doors, or a single door of another kind all mean no door. The page
        // is never left with a partial list.
        if (doors is not { Count: 1 } || doors[0].Kind != "no_card_trial")
        {
            return null;
        }
        var d = doors[0];
        return new ResolvedOfferScreens.OffersDoor(
            text.Screen(d.Title, 40) ?? "Try Now, No Card Required",
            text.Tag(d.Tag, Templates.Fill(Templates.TryNowTag, trial.Hours, trial.ExtensionHours)),
            d.Position == "above"
                ? ResolvedOfferScreens.OffersDoorPosition.Above
                : ResolvedOfferScreens.OffersDoorPosition.Below);
    }

    /// <summary>
    /// The expired page's actions: "See Offers" always, and "Extend" (a
    /// no-card trial renewal) unless <paramref name="extend"/> is false.
    /// An order that is not exactly the two known doors keeps the compiled
    /// order; labels fall back per field.
    /// </summary>
    private static IReadOnlyList<ResolvedOfferScreens.ExpiryDoor> ExpiryDoors(
        OfferSetupExpiry? expiry, TextContext text, OfferNoCardTrial trial, bool extend = true)
    {
        var seeOffers = new ResolvedOfferScreens.ExpiryDoor(
            ResolvedOfferScreens.ExpiryDoorKind.SeeOffers,
            text.Screen(expiry?.SeeOffers, 40) ?? "See Offers", null,
            ResolvedOfferScreens.DoorEmphasis.Primary);
        // Without Extend there is nothing to order, so the setup's Order field is ignored.
        if (!extend)
        {
            return new[] { seeOffers };
        }

        var extendDoor = new ResolvedOfferScreens.ExpiryDoor(
            ResolvedOfferScreens.ExpiryDoorKind.Extend,
            text.Screen(expiry?.Extend, 40)
            ?? Templates.Fill(Templates.ExtendHours, trial.Hours, trial.ExtensionHours),
            text.Tag(expiry?.ExtendTag, "1 time only"),
            ResolvedOfferScreens.DoorEmphasis.Secondary);
        IReadOnlyList<ResolvedOfferScreens.ExpiryDoor> compiled = [seeOffers, extendDoor];

        var order = expiry?.Order;
        if (order is null)
        {
            return compiled; // field omitted — nothing to clamp
        }
        var mapped = order.Select(o => o switch
        {
            "see_offers" => (ResolvedOfferScreens.ExpiryDoorKind?)ResolvedOfferScreens.ExpiryDoorKind.SeeOffers,
            "extend" => ResolvedOfferScreens.ExpiryDoorKind.Extend,
            _ => null,
        }).Where(k => k is not null).Select(k => k!.Value).ToList();
        // The order must name exactly the two known doors, each once;
        // anything else keeps the compiled order.
        return mapped.Count == 2 && mapped.Distinct().Count() == 2 && mapped.Count == order.Count
            ? mapped.Select(k => k == ResolvedOfferScreens.ExpiryDoorKind.SeeOffers
                ? seeOffers : extendDoor).ToList()
            : compiled;
    }

    /// <summary>The typed-builtin cards — exactly what an empty setup shows.
    /// A missing, inconsistent or mismatched product drops its card.</summary>
    internal static IReadOnlyList<OfferCardSpec> BuiltinCards(
        IReadOnlyDictionary<string, OfferProductRef> products)
    {
        (string Key, OfferSlot Slot)[] slots =
        [
            ("hook", OfferSlot.Hook),
            ("gso", OfferSlot.Gso),
            ("ltv", OfferSlot.FrontLtv),
        ];
        var result = new List<OfferCardSpec>();
        foreach (var (key, slot) in slots)
        {
            // A compiled card appears only when its key exists, the product is consistent and its
            // grant/plan fits the slot. So an overlaid product with the wrong plan removes that
            // card.
            if (products.TryGetValue(key, out var product) && product.IsConsistent
                && SlotMatches(slot, product))
            {
                result.Add(new OfferCardSpec
                {
                    Id = slot.TelemetryValue(), ProductKey = key, Product = product,
                    Slot = slot, Highlighted = slot == OfferSlot.Gso,
                });
            }
        }
        return result;
    }

    internal static bool SlotMatches(OfferSlot slot, OfferProductRef product) => slot switch
    {
        OfferSlot.Hook => product.Grants == OfferProductGrant.AppPro
                          && product.Plan is OfferProductPlan.Weekly or OfferProductPlan.Monthly or OfferProductPlan.OneTime,
        OfferSlot.Gso => product.Grants == OfferProductGrant.Premium
                         && product.Plan == OfferProductPlan.Annual,
        OfferSlot.FrontLtv => product.Grants == OfferProductGrant.Premium
                              && product.Plan == OfferProductPlan.Lifetime,
        _ => false,
    };

    internal static OfferSlot? SlotFromWire(string? value) => value switch
    {
        "hook" => OfferSlot.Hook,
        "gso" => OfferSlot.Gso,
        "ltv" => OfferSlot.FrontLtv,
        _ => null,
    };

    // ---- cards: clamp each card, then enforce the weak-contract invariants

    /// <summary>
    /// Resolves a payload's card list from its first
    /// <see cref="MaxResolvedCards"/> entries: each card fails independently
    /// (a bad or duplicate id, an unknown slot or product, an inconsistent
    /// product, or a product whose grant/plan does not match the slot);
    /// survivors keep their payload order and only the first highlighted card
    /// stays highlighted. An empty survivor set is null — the block shows the
    /// fallback cards.
    /// </summary>
    private static IReadOnlyList<OfferCardSpec>? Cards(
        IReadOnlyList<OfferSetupCard>? cards, IReadOnlyDictionary<string, OfferProductRef> products,
        TextContext text, string appSlug)
    {
        if (cards is null)
        {
            return null; // field omitted (or not an array) — nothing to clamp
        }

        var result = new List<OfferCardSpec>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var hadHighlight = false;
        // Entries after the fourth are never read, even if earlier ones are rejected. The result
        // can hold fewer than four cards but never more.
        foreach (var card in cards.Take(MaxResolvedCards))
        {
            // The id is claimed before the slot and product checks. A card rejected for its
            // product still reserves its id, so a later card with the same id is also dropped.
            if (!CardId.IsMatch(card.Id) || !ids.Add(card.Id)
                || SlotFromWire(card.Slot) is not { } slot
                || !products.TryGetValue(card.Product, out var product)
                || !product.IsConsistent
                || !SlotMatches(slot, product))
            {
                continue;
            }

            var premium = product.Grants == OfferProductGrant.Premium;
            // An absent intro is read as the enum's default value, which counts as paid only if
            // Paid is that default.
            var priceBuilt = product.Intro.GetValueOrDefault() == OfferProductIntro.Paid;
            var overrides = new OfferCardOverrides
            {
                Tagline = text.Card(card.Tagline, 60, OfferTextPolicy.StrictClaim),
                Bullets = text.Bullets(card.Bullets, OfferTextPolicy.StrictClaim),
                BulletsTrial = text.Bullets(card.BulletsTrial, null),
                Cta = text.Card(card.Cta, 40, OfferTextPolicy.CtaClaim),
                CtaTrial = text.Card(card.CtaTrial, 40, null),
                // Badges use the same claim contract as a CTA.
                Badge = text.Badge(card.Badge, OfferTextPolicy.CtaClaim),
                BadgeTrial = text.Badge(card.BadgeTrial, null),
                BonusHeadline = premium ? text.Card(card.BonusHeadline, 120, OfferTextPolicy.StrictClaim) : null,
                Nudge = slot == OfferSlot.Hook
                    ? card.Nudge is { Length: 0 } blank ? blank
                        : text.Card(card.Nudge, 120, OfferTextPolicy.StrictClaim)
                    : null,
                Title = Title(card.Title, premium, text),
                Descriptor = Descriptor(card.Descriptor),
                Price = PriceTemplates(card.Price, paidRef: priceBuilt),
                Bonus = premium ? Bonus(card.Bonus, appSlug) : OfferBonusOverrides.None,
            };
            // Only the first surviving card marked highlighted keeps the flag. Later ones render
            // unhighlighted, and a block may end with none.
            var highlighted = card.Highlighted == true && !hadHighlight;
            if (highlighted)
            {
                hadHighlight = true;
            }
            result.Add(new OfferCardSpec
            {
                Id = card.Id, ProductKey = card.Product, Product = product, Slot = slot,
                Overrides = overrides, Highlighted = highlighted,
                Emphasis = card.PriceEmphasis == "billed"
                    ? OfferPriceEmphasis.Billed
                    : OfferPriceEmphasis.Trial,
                Sections = Sections(card.Sections),
                Compact = card.Compact == true,
            });
        }
        // An all-rejected list returns null rather than empty, so the caller's fallback applies
        // instead of an empty page.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// The setup's chrome labels over this build's built-ins, each validated:
    /// a missing, blank or invalid label keeps its built-in.
    /// </summary>
    internal static OfferChromeLabels Labels(OfferSetupLabels? wire)
    {
        var b = OfferChromeLabels.Builtin;
        if (wire is null)
        {
            return b;
        }
        var signedInAs = Text(wire.SignedInAs, 48, b.SignedInAs, OfferTextPolicy.LabelTokens);
        // The page substitutes {email} at render — a template without the
        // token would lose the address entirely, so the whole field falls
        // back rather than rendering a sentence with no subject.
        if (!signedInAs.Contains("{email}", StringComparison.Ordinal))
        {
            signedInAs = b.SignedInAs;
        }
        return new OfferChromeLabels(
            Arrowed(Text(wire.Back, 24, b.Back), b.Back),
            // "Close" is not arrowed.
            Text(wire.Close, 24, b.Close),
            signedInAs,
            Text(wire.UseAnotherAccount, 40, b.UseAnotherAccount),
            // A label matching the restore word keeps the built-in.
            wire.SyncPurchases is { } sp && OfferTextPolicy.RestoreWord.IsMatch(sp)
                ? b.SyncPurchases
                : Text(wire.SyncPurchases, 24, b.SyncPurchases),
            Text(wire.Terms, 16, b.Terms),
            Text(wire.Privacy, 16, b.Privacy),
            Text(wire.SignOut, 16, b.SignOut),
            Text(wire.Quit, 16, b.Quit),
            Text(wire.Diagnostic, 40, b.Diagnostic),
            Text(wire.DiagnosticSending, 40, b.DiagnosticSending));
    }

    /// <summary>
    /// Prefixes a custom back label with an arrow unless it already starts
    /// with one; the built-in label and an empty label stay as they are.
    /// </summary>
    internal static string Arrowed(string back, string builtin)
    {
        // Comparing with the built-in keeps it exactly as compiled, whether or not it already
        // carries an arrow.
        if (back == builtin || back.Length == 0)
        {
            return back;
        }
        var first = char.ConvertToUtf32(back, 0);
        // These ranges are the Unicode Arrows, Supplemental Arrows-A, Supplemental Arrows-B and
        // Miscellaneous Symbols and Arrows blocks. Reading the first code point (not char) lets a
        // surrogate-pair arrow count too.
        var isArrow = first is (>= 0x2190 and <= 0x21FF)
            or (>= 0x27F0 and <= 0x27FF)
            or (>= 0x2900 and <= 0x297F)
            or (>= 0x2B00 and <= 0x2BFF);
        return isArrow ? back : "← " + back;
    }

    internal static OfferPriceTemplates PriceTemplates(OfferSetupPrice? wire, bool paidRef = false)
    {
        if (wire is null)
        {
            return OfferPriceTemplates.None;
        }
        // The withheld-price lines are checked against a different rule when the card's product
        // has a paid intro.
        var withheld = paidRef ? OfferPriceRule.WithheldPaidRef : OfferPriceRule.Withheld;
        return new OfferPriceTemplates
        {
            Free = PriceLine(OfferPriceRule.FreeUnit, OfferPriceRule.FreeSub, wire.Free),
            FreeBilled = PriceLine(OfferPriceRule.FreeBilledUnit, OfferPriceRule.FreeBilledSub, wire.FreeBilled),
            Paid = PriceLine(OfferPriceRule.PaidUnit, OfferPriceRule.PaidSub, wire.Paid),
            PaidBilled = PriceLine(OfferPriceRule.PaidBilledUnit, OfferPriceRule.PaidBilledSub, wire.PaidBilled),
            Billed = PriceLine(OfferPriceRule.BilledUnit, OfferPriceRule.BilledSub, wire.Billed),
            Once = PriceLine(OfferPriceRule.OnceUnit, OfferPriceRule.OnceSub, wire.Once),
            WithheldStore = withheld.Check(wire.WithheldStore),
            WithheldHistory = withheld.Check(wire.WithheldHistory),
        };
    }

    internal static OfferBonusOverrides Bonus(OfferSetupBonus? wire, string appSlug)
    {
        if (wire is null)
        {
            return OfferBonusOverrides.None;
        }
        return new OfferBonusOverrides
        {
            Show = wire.Show switch
            {
                "always" => OfferBonusShow.Always,
                "wide" => OfferBonusShow.Wide,
                "never" => OfferBonusShow.Never,
                _ => (OfferBonusShow?)null,
            },
            Style = wire.Style switch
            {
                "rows" => OfferBonusStyle.Rows,
                "icons" => OfferBonusStyle.Icons,
                _ => (OfferBonusStyle?)null,
            },
            Tag = OptionalText(wire.Tag, 16),
            Emphasis = OptionalText(wire.Emphasis, 120),
            Apps = BonusApps(wire.Apps, appSlug),
            More = OptionalText(wire.More, 24, OfferTextPolicy.BonusMoreTokens),
            Value = OptionalText(wire.Value, 24, OfferTextPolicy.BonusValueTokens),
            ValueAmount = wire.ValueAmount is >= 1 and <= 9999 ? wire.ValueAmount : null,
            Footer = OptionalText(wire.Footer, 80),
        };
    }

    /// <summary>
    /// One to three known bonus apps, none of them this app and none twice;
    /// any violation drops the whole list.
    /// </summary>
    internal static IReadOnlyList<BonusApp>? BonusApps(IReadOnlyList<OfferSetupBonusApp>? items, string appSlug)
    {
        // More than three or fewer than one item rejects the list outright before any item is
        // examined.
        if (items is null || items.Count < 1 || items.Count > 3)
        {
            return null;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<BonusApp>();
        foreach (var item in items)
        {
            var app = OfferBonusCatalog.App(item.Slug);
            // This app's slug is lowered before comparing, but item slugs are not. Duplicates are
            // detected with ordinal, case-sensitive matching.
            if (app is null || item.Slug == appSlug.ToLowerInvariant() || !seen.Add(item.Slug))
            {
                return null;
            }
            // An invalid or absent detail keeps the catalog descriptor for that app instead of
            // rejecting the whole list.
            var descriptor = item.Detail is { } detail
                             && OfferTextPolicy.IsAllowed(detail, 40, OfferTextPolicy.NoTokens, OfferTextPolicy.StrictClaim)
                ? detail
                : app.Descriptor;
            result.Add(app with { Descriptor = descriptor });
        }
        return result;
    }

    /// <summary>
    /// Exactly four distinct known sections with the price first or second;
    /// anything else is null.
    /// </summary>
    internal static IReadOnlyList<OfferCardSection>? Sections(IReadOnlyList<string>? wire)
    {
        if (wire is null || wire.Count != 4)
        {
            return null;
        }
        var parsed = wire.Select(OfferCardSections.FromWire).ToList();
        if (parsed.Any(p => p is null))
        {
            return null;
        }
        var sections = parsed.Select(p => p!.Value).ToList();
        if (sections.Distinct().Count() != sections.Count)
        {
            return null;
        }
        var price = sections.IndexOf(OfferCardSection.Price);
        // The price must sit first or second. For example, [price, a, b, c] and [a, price, b, c]
        // pass, while [a, b, price, c] returns null.
        if (price < 0 || price > 1)
        {
            return null;
        }
        return sections;
    }

    /// <summary>
    /// A card title whose premium wording matches the product's grant, with
    /// the app name filled in; anything else is null.
    /// </summary>
    internal static string? Title(string? wire, bool premium, TextContext text)
    {
        // Only the {app} token is allowed, and titles are limited to 28 characters before the name
        // is filled in. The filled text can therefore be longer.
        if (wire is null || !OfferTextPolicy.IsAllowed(wire, 28, AppToken, OfferTextPolicy.StrictClaim))
        {
            return null;
        }
        // The premium word must appear exactly when the product grants Premium. That stops an
        // AppPro card from claiming Premium, and a Premium card from omitting it.
        if (OfferTextPolicy.PremiumWord.IsMatch(wire) != premium)
        {
            return null;
        }
        return text.FillApp(wire);
    }

    internal static string? Descriptor(string? wire)
    {
        if (wire is null || !OfferTextPolicy.IsAllowed(wire, 20, OfferTextPolicy.NoTokens, OfferTextPolicy.StrictClaim))
        {
            return null;
        }
        return wire;
    }

    /// <summary>Absent → null; "" → an explicit blank; otherwise clamped.</summary>
    internal static string? Footnote(string? wire, TextContext text)
    {
        if (wire is null)
        {
            return null;
        }
        // An exact "" is returned before clamping so a setup can deliberately blank the footnote.
        // Null leaves the screen's default.
        if (wire.Length == 0)
        {
            return "";
        }
        return text.CardScreen(wire, 240);
    }

    /// <summary>
    /// Card ids are 1–32 characters of lowercase ASCII letters, digits, underscore or hyphen. An
    /// uppercase id or a null id never matches.
    /// </summary>
    private static readonly Regex CardId = new("^[a-z0-9_-]{1,32}$", RegexOptions.CultureInvariant);

    private static readonly IReadOnlySet<string> AppToken =
        new HashSet<string>(["app"], StringComparer.Ordinal);

    /// <summary>A valid, non-blank label, or the built-in.</summary>
    internal static string Text(string? text, int limit, string builtin, IReadOnlySet<string>? tokens = null)
    {
        // Blank text falls back even when it would pass the policy, so a label can never render
        // empty.
        if (text is null || OfferTextPolicy.IsBlank(text)
            || !OfferTextPolicy.IsAllowed(text, limit, tokens ?? OfferTextPolicy.NoTokens, OfferTextPolicy.StrictClaim))
        {
            return builtin;
        }
        return text;
    }

    internal static OfferPriceTemplates.Line PriceLine(
        OfferPriceRule unit, OfferPriceRule sub, OfferSetupPriceLine? line) =>
        new(unit.Check(line?.Unit), sub.Check(line?.Sub));

    /// <summary>Absent or invalid → null; "" → an explicit blank; otherwise the value.</summary>
    internal static string? OptionalText(string? value, int limit, IReadOnlySet<string>? tokens = null)
    {
        if (value is null)
        {
            return null;
        }
        if (value.Length == 0)
        {
            return "";
        }
        if (!OfferTextPolicy.IsAllowed(value, limit, tokens ?? OfferTextPolicy.NoTokens, OfferTextPolicy.StrictClaim))
        {
            return null;
        }
        return value;
    }

    public static class Templates
    {
        /// <summary>The "Try now" door tag: "24 HOURS" pattern.</summary>
        public const string TryNowTag = "{trial_hours} HOURS";

        /// <summary>The trial's own name for itself: "24-Hour No-Card Trial" pattern.</summary>
        public const string TrialName = "{trial_hours}-Hour No-Card Trial";

        /// <summary>The trial chip's trial name: "24-Hour Trial" pattern.</summary>
        public const string ChipTrialName = "{trial_hours}-Hour Trial";

        /// <summary>The expired page: "Your 24-hour trial is up." pattern.</summary>
        public const string ExpiryHeadline = "Your {trial_hours}-hour trial is up.";

        /// <summary>The expired page's Extend door label: "+3 Hours" pattern.</summary>
        public const string ExtendHours = "+{extension_hours} Hours";

        /// <summary>Fills the trial-hours and extension-hours tokens.</summary>
        public static string Fill(string template, int trialHours, int extensionHours) =>
            template
                .Replace("{trial_hours}", trialHours.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                .Replace("{extension_hours}", extensionHours.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
