/*
 * Drives BravelyAccount's offer and onboarding code through its public calls with fixed inputs. It
 * covers the built-in desktop screens and the cards built from them, decoding of a setup document,
 * the router from access state to money surface, the nudge timing rule, access state derivation,
 * and one onboarding walk. The walk uses ScriptedHost to answer each presented step and an
 * in-memory store. It then reads back the stored progress and the journey steps collected by a
 * delegate sink.
 */
using System.Collections.Concurrent;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Xunit;

namespace TerminalTags.Tests;

/// <summary>BravelyAccount's offer and onboarding engine through its public calls.</summary>
public sealed class OfferOnboardingTests
{
    /// <summary>
    /// A fixed instant keeps the time-based rules deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void BuiltinDesktopScreensGiveTheProgramsThreeCards()
    {
        // A null setup resolves to the built-in screens alone, as Source.IsBuiltin confirms.
        var screens = OfferScreens.Resolve(OfferScreensBuiltin.Desktop("Terminal Tags", "terminaltags", AppValueType.Resident), null);
        var cards = OfferCards.Build(screens).Offers;

        Assert.True(screens.Source.IsBuiltin);
        Assert.Equal([OfferSlot.Hook, OfferSlot.Gso, OfferSlot.FrontLtv], cards.Select(c => c.Slot));
        Assert.Equal(["$9.99", "$95.99", "$399"], cards.Select(c => c.Copy.PriceBig));
        Assert.Equal(["monthly", "annual", "lifetime"], cards.Select(c => c.Copy.OfferPlan));
        Assert.Equal("/mo", cards[0].Copy.PriceUnit);
        Assert.Equal("/yr", cards[1].Copy.PriceUnit);
        // Only the annual card is highlighted and badged; the monthly one nudges toward it with the real saving.
        Assert.Equal([false, true, false], cards.Select(c => c.Copy.Highlighted));
        Assert.Equal("Best Value", cards[1].Copy.Badge);
        // Worked check: twelve months at $9.99 is $119.88, and $95.99 is about 20% less.
        Assert.Contains("save 20%", cards[0].Copy.Nudge!.LinkText);
        Assert.Null(cards[2].Copy.Nudge);
    }

    [Fact]
    public void SetupDecodeAcceptsSchemaOneAndClampsHours()
    {
        // The setup asks for 500 trial hours and a 5-second ttl, and decoding clamps these to 24
        // and 60.
        var setup = OfferSetup.Decode("""
            {"schema":1,"app":"terminaltags","platform":"linux","ttl_seconds":5,
             "no_card_trial":{"hours":500,"extension_hours":6},"screens":{"chip":{"see_offers":"Plans"}}}
            """);

        Assert.NotNull(setup);
        Assert.Equal(24, setup.NoCardTrial.Hours);
        Assert.Equal(6, setup.NoCardTrial.ExtensionHours);
        Assert.Equal(60, setup.TtlSeconds);
        // A document with schema 2 is refused and decodes to null.
        Assert.Null(OfferSetup.Decode("""{"schema":2,"app":"terminaltags","platform":"linux"}"""));
        // The setup's trial hours and screen copy reach the resolved screens.
        var screens = OfferScreens.Resolve(OfferScreensBuiltin.Desktop("Terminal Tags", "terminaltags", AppValueType.Resident), setup);
        // The setup's 6 extension hours show up as the title of the second expiry door.
        Assert.Equal("+6 Hours", screens.Expiry!.Doors[1].Title);
        Assert.Equal("Plans", screens.Chip!.SeeOffers);
    }

    [Fact]
    public void MoneySurfaceRouterPicksTheSurfaceForEachState()
    {
        // Unentitled leads to the trial chooser. An expired trial leads to the expiry chooser
        // while an extension remains and to the final wall after that. An entitled state needs no
        // surface.
        Assert.Equal(MoneySurface.TrialChooser, MoneySurfaceRouter.For(AccessState.Unentitled));
        Assert.Equal(MoneySurface.ExpiryChooser, MoneySurfaceRouter.For(AccessState.TrialExpired(extensionAvailable: true)));
        Assert.Equal(MoneySurface.FinalWall, MoneySurfaceRouter.For(AccessState.TrialExpired(extensionAvailable: false)));
        Assert.Equal(MoneySurface.None, MoneySurfaceRouter.For(AccessState.Entitled()));
        Assert.Equal(OffersOrigin.Final, MoneySurfaceRouter.OriginFor(MoneySurface.FinalWall));
    }

    [Fact]
    public void NudgeWaitsForTrialAgeAndGapAndShowsOncePerSession()
    {
        // The trial started four hours before Now. One minute earlier it is still too young, so
        // the minimum age lies between 3h59 and 4h.
        var started = Now.AddHours(-4);
        Assert.True(NudgePolicy.ShouldShow(Now, started, null, shownThisSession: false));
        Assert.False(NudgePolicy.ShouldShow(Now.AddMinutes(-1), started, null, shownThisSession: false));
        Assert.False(NudgePolicy.ShouldShow(Now, started, null, shownThisSession: true));
        // A nudge shown one hour ago is too recent, and with no trial start there is no nudge.
        Assert.False(NudgePolicy.ShouldShow(Now, started, Now.AddHours(-1), shownThisSession: false));
        Assert.False(NudgePolicy.ShouldShow(Now, null, null, shownThisSession: false));
    }

    [Fact]
    public void AccessStateDerivesTrialExpiredEntitledAndStaleCache()
    {
        // Each case changes one or two inputs of the same base through a with-expression.
        var inputs = AccessStateInputs.Create(Now);
        var trial = new TrialStatus { Active = true, Kind = "no_cc_24h", ExpiresAt = Now.AddHours(3), ExtensionAvailable = true };

        Assert.Equal(AccessStateKind.TrialActive, AccessState.Derive(inputs with { Trial = trial }).Kind);
        // A trial marked inactive, with its expiry an hour past, derives TrialExpired and keeps
        // its extension flag.
        var expired = AccessState.Derive(inputs with { Trial = trial with { Active = false, ExpiresAt = Now.AddHours(-1) } });
        Assert.Equal(AccessStateKind.TrialExpired, expired.Kind);
        Assert.True(expired.ExtensionAvailable);
        Assert.Equal(AccessStateKind.Entitled, AccessState.Derive(inputs with { HasAppEntitlement = true, HasPaidEntitlementMarker = true }).Kind);
        // An entitlement served from a cache 73 hours old derives ReconnectRequired instead of
        // Entitled.
        Assert.Equal(AccessStateKind.ReconnectRequired,
            AccessState.Derive(inputs with { HasAppEntitlement = true, ServedFromCache = true, CacheAge = TimeSpan.FromHours(73) }).Kind);
        // Inputs that are not resolved give Unknown.
        Assert.Equal(AccessStateKind.Unknown, AccessState.Derive(inputs with { Resolved = false }).Kind);
    }

    [Fact]
    public async Task FlowRunsTheJourneyThroughItsHostAndRecordsState()
    {
        var events = new ConcurrentQueue<string>();
        // The sink records each journey step name so that the completion event can be checked.
        var journey = new BravelyJourney(new DelegateJourneySink((step, _) => events.Enqueue(step)), "terminaltags", "linux", "1.0.0", "1.0.0", "install-1");
        var config = new OnboardingConfig
        {
            AppSlug = "terminaltags", AppName = "Terminal Tags", Promise = "Tag your terminals",
            Steps = [ExperienceStep.Card("hello", "Hello", "Welcome aboard"), ExperienceStep.Card("extra", "Extra", "Optional", optional: true)],
        };
        var host = new ScriptedHost();
        var store = new InMemoryOnboardingStateStore();
        // Progress is kept per account; the walk runs signed in.
        await store.SetAccountAsync("account-1");
        var flow = new OnboardingFlow(config, host, new OnboardingSignals(), journey, store);

        // The host skips the optional step, so the walk completes with one skip.
        var result = await flow.RunAsync();

        Assert.Equal(OnboardingRunOutcome.Completed, result.Outcome);
        Assert.Equal(1, result.SkippedCount);
        Assert.Equal(["hello", "extra"], host.Presented);
        Assert.True(host.Dismissed);
        var state = await flow.LoadStateAsync();
        Assert.True(state.OnboardingCompleted);
        // Completed and skipped step ids are stored separately.
        Assert.Equal(["hello"], state.CompletedStepIds);
        Assert.Equal(["extra"], state.SkippedStepIds);
        Assert.Contains("onboarding_completed", events);
        // With onboarding done and an entitled state, the flow sends the user into the app.
        Assert.Equal(PostAuthDestination.App, flow.Decide(state, AccessState.Entitled()));
    }

    /// <summary>Completes mandatory steps and skips optional ones, as a person tapping through would.</summary>
    private sealed class ScriptedHost : IOnboardingHost
    {
        public List<string> Presented { get; } = [];
        public bool Dismissed { get; private set; }
        public void Resize(OnboardingStepSize size) { }
        public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
        {
            Presented.Add(context.Step.Id);
            // Optional steps are skipped and all others completed, so each outcome depends only on
            // the step's optional flag.
            return Task.FromResult(context.Optional ? ExperienceStepOutcome.Skipped : ExperienceStepOutcome.Completed);
        }
        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// No anchor frame is supplied for any anchor.
        /// </summary>
        public AnchorRect? AnchorFrame(AnchorRef anchor) => null;
        public void Dismiss() => Dismissed = true;
    }
}
