using System.Diagnostics;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using TerminalTags.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount;

namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// The person's first walk through the app: an ordered set of steps, the step
    /// currently on screen, and what they did with it. Makes nothing visible itself:
    /// the <see cref="IOnboardingHost">host</see> does.
    ///
    /// <para><b>The lifecycle the shell drives:</b>
    /// <list type="number">
    /// <item><see cref="RunAsync"/> once, after sign-in has settled somewhere that is
    /// worth opening. It returns the <see cref="OnboardingResult">result</see> and
    /// <i>dismisses the host</i> on every path out.</item>
    /// <item><see cref="Advance"/> / <see cref="Skip"/> / <see cref="AbortStep"/> when
    /// the current step presents a control of its own.</item>
    /// <item><see cref="EndRun"/> to leave from anywhere, including the host's own
    /// window X.</item>
    /// </list></para>
    ///
    /// <para>Safe to construct before sign-in. State is keyed by the signed-in account,
    /// and a run holds the identity it started with until it ends: when a different
    /// account is signed in under a run, the run is finished as
    /// <see cref="OnboardingRunOutcome.Aborted"/> and the host is dismissed.</para>
    ///
    /// <para>Only one <see cref="RunAsync"/> is accepted at a time: a re-entrant call
    /// (the shell raising its prompt again, a double click) returns a
    /// <see cref="OnboardingRunOutcome.Aborted"/> result immediately rather than racing
    /// a second step on top of the one on screen.</para>
    /// </summary>
    public sealed class OnboardingFlow
    {
        readonly OnboardingConfig config;
        readonly IOnboardingHost host;
        readonly OnboardingSignals signals;
        readonly BravelyJourney journey;
        readonly IOnboardingStateStore stateStore;
        readonly IBravelyStorage? storage;
        readonly TimeProvider clock;
        bool nudgeShownThisSession;
        StepControl? currentStepControl;
        int running;
        /// <summary>
        /// Encoding the outcome as value + 1 keeps zero free to mean "no end requested", so a
        /// single int can be set once with CompareExchange. For example, an outcome whose value is
        /// 1 is stored as 2 and read back as 2 - 1 = 1.
        /// </summary>
        int endRun;   // EndRunOutcome's backing store: 0 = no end requested, else the outcome's value + 1
        Func<ExperienceStep, bool>? optionalResolver;
        Func<AccessState>? accessProvider;
        AccessState? routingAccess;
        Func<string?>? signedInAccount;
        Task lastNudgeStamp = Task.CompletedTask;   // the prompt's timestamp write EmitTrialNudgeShownAsync queued this session

        /// <param name="clock">Injected in tests; wall time otherwise.</param>
        public OnboardingFlow(
            OnboardingConfig config,
            IOnboardingHost host,
            OnboardingSignals signals,
            BravelyJourney journey,
            IOnboardingStateStore stateStore,
            // Optional: without it the first-value stamp (BravelyJourney.TryEmitFirstValueAsync)
            // is not written.
            IBravelyStorage? storage = null,
            TimeProvider? clock = null)
        {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(signals);
            ArgumentNullException.ThrowIfNull(journey);
            ArgumentNullException.ThrowIfNull(stateStore);

            this.config = config;
            this.host = host;
            this.signals = signals;
            this.journey = journey;
            this.stateStore = stateStore;
            this.storage = storage;
            this.clock = clock ?? TimeProvider.System;

            // The very same store the nudge's emits read (BravelyJourney.BindOnboardingStateStore).
            journey.BindOnboardingStateStore(stateStore);

            // The prompt owns the pacing marker: every Shown, whoever emits it,
            // stamps the time on the same record the polls read.
            // Fire-and-forget; an emitted prompt is never blocked by bookkeeping.
            this.journey.TrialNudgeShownSideEffect = (_, _) =>
            {
                // Set before the stamp is queued, so the once-per-session rule holds even if the
                // stamp write fails.
                nudgeShownThisSession = true;
                // Kept, not discarded: EmitTrialNudgeShownAsync awaits it.
                lastNudgeStamp = StampNudgeShownAsync(CancellationToken.None);
            };
        }

        /// <summary>
        /// The shell's one-call constructor. The install id is assigned before the flow
        /// reads state, and the state store is the account-keyed one
        /// (BravelyOnboardingStateStore), so the flow can be made before sign-in. Access
        /// state and the signed-in account are read from the account manager.
        /// </summary>
        public static async Task<OnboardingFlow> CreateAsync(
            OnboardingConfig config,
            IOnboardingHost host,
            OnboardingSignals signals,
            BravelyAccountManager account,
            IBravelyStorage storage,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(account);
            ArgumentNullException.ThrowIfNull(storage);

            await account.EnsureInstallIdAsync(ct).ConfigureAwait(false);
            var journey = account.Journey;
            Func<string?> signedInAccount = () => account.Account?.BravelyAccountId;
            return new OnboardingFlow(
                config, host, signals, journey,
                new BravelyOnboardingStateStore(storage, signedInAccount),
                storage)
            {
                accessProvider = () => account.AccessState,
                signedInAccount = signedInAccount
            };
        }

        /// <summary>
        /// <see cref="CreateAsync(OnboardingConfig, IOnboardingHost, OnboardingSignals, BravelyAccountManager, IBravelyStorage, CancellationToken)"/>
        /// plus an explicit sink for the flow's own journey, installed through
        /// <see cref="BravelyJourney.SinkOverride"/>. Null leaves the default routing.
        /// </summary>
        public static async Task<OnboardingFlow> CreateAsync(
            OnboardingConfig config,
            IOnboardingHost host,
            OnboardingSignals signals,
            BravelyAccountManager account,
            IBravelyStorage storage,
            IJourneySink? sink,
            string? appVersion = null,
            CancellationToken ct = default)
        {
            var flow = await CreateAsync(config, host, signals, account, storage, ct).ConfigureAwait(false);
            // A null sink leaves whatever sink override the journey already had.
            if (sink is not null) flow.journey.SinkOverride = sink;
            return flow;
        }

        public OnboardingConfig Config => config;

        /// <summary>
        /// Registers the experience's own answer to "is this step ours to skip?",
        /// evaluated per step at run time. Additive to <see cref="ExperienceStep.Optional"/>
        /// and the entitled rule (see <see cref="IsOptional"/>). A resolver that throws
        /// counts as not optional.
        /// </summary>
        public void StepsOptionalWhen(Func<ExperienceStep, bool>? resolver) => optionalResolver = resolver;

        /// <summary>
        /// Parameterless convenience for experiences whose optionality is one flag for
        /// every step: <see cref="StepsOptionalWhen(Func{ExperienceStep,bool})"/>
        /// with the predicate ignoring the step.
        /// </summary>
        public void StepsOptionalWhen(Func<bool> predicate)
        {
            ArgumentNullException.ThrowIfNull(predicate);
            optionalResolver = _ => predicate();
        }

        /// <summary>
        /// Whether this step's escape hatch may open for the current person:
        /// <see cref="ExperienceStep.Optional"/>, else the entitled rule
        /// (<see cref="BravelyLaunchRouter.ExperienceStepsAreOptional"/>), else the
        /// experience's own <see cref="StepsOptionalWhen"/> answer. The access source is
        /// the account manager when there is one; otherwise whatever the router last saw.
        /// </summary>
        public bool IsOptional(ExperienceStep step)
        {
            ArgumentNullException.ThrowIfNull(step);
            if (step.Optional) return true;
            // Where the access state comes from, in order: the account manager's live value, then
            // the last state passed to Decide, then Unknown.
            var access = accessProvider?.Invoke() ?? routingAccess ?? AccessState.Unknown;
            if (BravelyLaunchRouter.ExperienceStepsAreOptional(access)) return true;
            // If the experience's resolver throws, the step counts as mandatory, so an error there
            // can never open a skip.
            try { return optionalResolver?.Invoke(step) == true; }
            catch { return false; }
        }

        /// <summary>The signal hub the platform raises verifications into.</summary>
        public OnboardingSignals Signals => signals;

        /// <summary>
        /// Where a person goes after sign-in, from the stored state alone: with steps
        /// configured, the experience until onboarding has completed, the app after.
        /// </summary>
        public static PostAuthDestination Decide(OnboardingState state, bool hasSteps = true)
        {
            ArgumentNullException.ThrowIfNull(state);
            if (!hasSteps) return PostAuthDestination.App;
            return !state.OnboardingCompleted
                ? PostAuthDestination.Experience
                : PostAuthDestination.App;
        }

        /// <summary>
        /// <see cref="Decide(OnboardingState, bool)"/> with the access state from the
        /// access provider <see cref="CreateAsync(OnboardingConfig, IOnboardingHost, OnboardingSignals, BravelyAccountManager, IBravelyStorage, CancellationToken)"/>
        /// wires; without one the flow's steps decide alone.
        /// </summary>
        public PostAuthDestination Decide(OnboardingState state) => accessProvider switch
        {
            { } access => Decide(state, access()),
            _ => Decide(state, hasSteps: config.Steps.Count > 0),
        };

        /// <summary>
        /// Post-sign-in routing with an access state known, decided by
        /// <see cref="BravelyLaunchRouter.RouteAfterAuth"/>.
        /// </summary>
        public static PostAuthDestination Decide(AccessState access, OnboardingState state, bool hasSteps = true) =>
            BravelyLaunchRouter.RouteAfterAuth(access, state, hasSteps) switch
            {
                LaunchRoute.Experience => PostAuthDestination.Experience,
                LaunchRoute.App => PostAuthDestination.App,
                LaunchRoute.Hold => PostAuthDestination.Hold,
                _ => PostAuthDestination.TrialChooser,
            };

        /// <summary>
        /// <see cref="Decide(AccessState, OnboardingState, bool)"/> with the flow's steps.
        /// The access state is kept for the run's later <see cref="IsOptional"/> decisions.
        /// </summary>
        public PostAuthDestination Decide(OnboardingState state, AccessState access)
        {
            // Kept so that IsOptional can use it during the run when no account manager provides
            // access.
            routingAccess = access;
            return Decide(access, state, hasSteps: config.Steps.Count > 0);
        }

        /// <summary>
        /// Records that the first-run walk has been shown (<c>first_run_completed</c>).
        /// </summary>
        public async Task MarkFirstRunCompletedAsync(CancellationToken ct = default)
        {
            await OnboardingStateUpdates.UpdateAsync(stateStore,
                state => state with { FirstRunCompleted = true }, ct).ConfigureAwait(false);
        }

        /// <summary>What was recorded last; useful to a shell or a test.</summary>
        public Task<OnboardingState> LoadStateAsync(CancellationToken ct = default) => stateStore.LoadAsync(ct);

        /// <summary>The journey every step's tracking goes through.</summary>
        public BravelyJourney Journey => journey;

        public void EmitWelcomeShown() => journey.EmitWelcomeShown();

        /// <summary>The sign-in screen appeared (see BravelyJourney.EmitLoginScreenShown).</summary>
        public void EmitLoginScreenShown() => journey.EmitLoginScreenShown();

        /// <summary>
        /// Sign-in returned, with the account's new-user status (see
        /// BravelyJourney.EmitSignInCompleted).
        /// </summary>
        public void EmitSignInCompleted(string? provider, bool? isNewUser = null) =>
            journey.EmitSignInCompleted(provider, isNewUser);

        /// <summary>The app's main screen rendered for this launch (see
        /// <see cref="BravelyJourney.EmitAppLanded"/>).</summary>
        public void EmitAppLanded(AccessState access) => journey.EmitAppLanded(access);

        /// <summary>The app's main screen rendered (see
        /// <see cref="BravelyJourney.TryEmitAppLandedAsync"/>).</summary>
        public Task<bool> TryEmitAppLandedAsync(AccessState access, CancellationToken ct = default) =>
            journey.TryEmitAppLandedAsync(access, ct);

        /// <summary>
        /// Plays the person through every step not yet settled, in order: each step is
        /// presented by the host; a guided step also arms the signal it names and settles
        /// from whichever comes first - the person's own control, the host's presentation,
        /// or the signal. Skipping is open only where <see cref="IsOptional"/> says so.
        /// Progress is recorded as it goes, and the host is dismissed on every exit.
        /// </summary>
        /// <param name="ct">Cancels the run; it ends as
        /// <see cref="OnboardingRunOutcome.Aborted"/>.</param>
        public async Task<OnboardingResult> RunAsync(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
                return new OnboardingResult(OnboardingRunOutcome.Aborted, TimeSpan.Zero, 0);

            try
            {
                return await RunCoreAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Released on every path, including a faulted run, so a failure never leaves the
                // flow refusing all later runs.
                Volatile.Write(ref running, 0);
            }
        }

        async Task<OnboardingResult> RunCoreAsync(CancellationToken ct)
        {
            var steps = config.Steps;
            if (steps.Count == 0)
                return new OnboardingResult(OnboardingRunOutcome.Empty, TimeSpan.Zero, 0);

            // A previous run ended by its owner's request is over; this one is a new run.
            Volatile.Write(ref endRun, 0);

            OnboardingState state;
            try
            {
                state = await stateStore.LoadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                host.Dismiss();
                return new OnboardingResult(OnboardingRunOutcome.Aborted, TimeSpan.Zero, 0);
            }
            var runStarted = clock.GetUtcNow();
            // The identity this whole walk belongs to: captured once, compared after
            // every step and before state is settled. A run started signed out takes
            // the first signed-in account it sees as its own.
            var runAccount = SignedInAccountNow();
            // These lists begin with what is already stored, and each update below writes the full
            // arrays back. A resumed run therefore adds to earlier progress and does not replace
            // it.
            var completed = new List<string>(state.CompletedStepIds);
            var skipped = new List<string>(state.SkippedStepIds);

            // StartedAt is kept from the first run ever: with ??, a resumed run never moves it
            // forward. FirstRunCompleted is set as soon as a run actually starts.
            try
            {
                state = await OnboardingStateUpdates.UpdateAsync(stateStore, current =>
                    current with
                    {
                        StartedAt = current.StartedAt ?? runStarted,
                        FirstRunCompleted = true,
                    }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                host.Dismiss();
                return new OnboardingResult(OnboardingRunOutcome.Aborted, clock.GetUtcNow() - runStarted, skipped.Count);
            }
            journey.Emit("onboarding_started", ("step_count", steps.Count));

            var outcome = OnboardingRunOutcome.Completed;
            try
            {
                for (var index = 0; index < steps.Count; index++)
                {
                    ct.ThrowIfCancellationRequested();
                    var step = steps[index];
                    // A step already settled (completed or skipped) on an earlier run is passed
                    // over, so a resumed run picks up at the first step still open.
                    if (state.IsSettled(step.Id)) continue;    // resumed run

                    // The signal is armed before the step is presented and stays armed until the
                    // iteration ends, so an event raised while the card is still coming up is not
                    // lost.
                    using var arm = step is GuidedExperienceStep guided
                        ? signals.Arm(guided.Signal)
                        : null;
                    state = await OnboardingStateUpdates.UpdateAsync(stateStore,
                        current => current with { CurrentStep = step.Id }, ct).ConfigureAwait(false);

                    var stepOutcome = await RunStepAsync(step, index, steps.Count, arm, ct).ConfigureAwait(false);
                    // The identity check runs after every settled step, before that step's outcome
                    // is written, so progress for one account is never recorded under another.
                    if (stepOutcome == ExperienceStepOutcome.Aborted || !RunStillBelongsTo(ref runAccount))
                    {
                        outcome = OnboardingRunOutcome.Aborted;
                        break;
                    }

                    if (stepOutcome == ExperienceStepOutcome.Skipped)
                        skipped.Add(step.Id);
                    else
                        completed.Add(step.Id);

                    state = await OnboardingStateUpdates.UpdateAsync(stateStore, current =>
                        current with
                        {
                            CompletedStepIds = completed.ToArray(),
                            SkippedStepIds = skipped.ToArray(),
                        }, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                outcome = OnboardingRunOutcome.Aborted;
            }
            finally
            {
                // Dismissed in finally so the host closes on every exit, including a cancelled run
                // or a failure in the store or the host.
                host.Dismiss();
            }

            var duration = clock.GetUtcNow() - runStarted;
            // The run-level fence: a run that would complete while a different account
            // is signed in is Aborted before anything is written or emitted for it.
            if (outcome == OnboardingRunOutcome.Completed && !RunStillBelongsTo(ref runAccount))
                outcome = OnboardingRunOutcome.Aborted;
            if (outcome == OnboardingRunOutcome.Completed)
            {
                // Written with CancellationToken.None: once the run is known to be complete, its
                // completion must be recorded even if the caller's token fires now. Otherwise the
                // next sign-in would route back into the experience.
                state = await OnboardingStateUpdates.UpdateAsync(stateStore,
                    current => current with { CurrentStep = null, OnboardingCompleted = true }, CancellationToken.None)
                    .ConfigureAwait(false);
                journey.Emit("onboarding_completed",
                    ("duration_ms", (long)duration.TotalMilliseconds),
                    ("skipped_count", skipped.Count));
            }

            return new OnboardingResult(outcome, duration, skipped.Count);
        }

        /// <summary>The anchor rectangles for one step's keep-clear parts: the declared
        /// parts, each resolved through the host, unresolved or empty parts skipped.</summary>
        IReadOnlyList<AnchorRect> ResolveKeepClear(ExperienceStep step)
        {
            // Plain steps, and guided steps that declare no keep-clear parts, get an empty list,
            // not null.
            if (step is not GuidedExperienceStep guided || guided.KeepClear.Count == 0)
                return Array.Empty<AnchorRect>();
            var rects = new List<AnchorRect>(guided.KeepClear.Count);
            foreach (var part in guided.KeepClear)
                if (host.AnchorFrame(part) is { IsEmpty: false } rect) rects.Add(rect);
            return rects;
        }

        /// <summary>
        /// A guided step whose anchor cannot resolve still runs, unanchored: the card is
        /// there to act on. Logged as a warning when an anchor was declared, as
        /// information when none was.
        /// </summary>
        static void ReportUnresolvedAnchor(GuidedExperienceStep step)
        {
            if (step.Anchor.HasValue)
                DiagnosticLogBuffer.Shared.Warn("onboarding",
                    $"guided step '{step.Id}' resolved no anchor for '{step.Anchor.Id}': the dim passes clicks through and the card is the only thing to act on");
            else
                DiagnosticLogBuffer.Shared.Info("onboarding",
                    $"guided step '{step.Id}' declares no anchor: the dim passes clicks through and the card is the only thing to act on");
        }

        /// <summary>The signed-in account id, or null when signed out.</summary>
        string? SignedInAccountNow()
        {
            var id = signedInAccount?.Invoke();
            // An empty id counts as signed out, so it can never become the run's account.
            return id is { Length: > 0 } ? id : null;
        }

        /// <summary>
        /// The run's identity check: true while signed out or while the signed-in
        /// account is the run's own (a run started signed out takes the first signed-in
        /// account as its own); false once a different account is signed in, which ends
        /// the run as Aborted.
        /// </summary>
        bool RunStillBelongsTo(ref string? runAccount)
        {
            var now = SignedInAccountNow();
            if (now is null) return true;                          // still signed out
            // A run started while signed out takes the first account it sees as its own, so a
            // sign-in during the walk does not abort it. A later switch to a different account
            // does abort it.
            runAccount ??= now;                                    // started signed out: first signed sight is baseline
            return string.Equals(now, runAccount, StringComparison.Ordinal);
        }

        async Task<ExperienceStepOutcome> RunStepAsync(
            ExperienceStep step, int index, int count, OnboardingSignalArm? arm, CancellationToken ct)
        {
            host.Resize(OnboardingStepSize.Experience);
            // Only guided steps are anchored. For a plain step the anchor rectangle is null and
            // nothing is logged.
            var anchorRect = step is GuidedExperienceStep withAnchor ? host.AnchorFrame(withAnchor.Anchor) : null;
            if (step is GuidedExperienceStep declaredAnchor
                && anchorRect is not { IsEmpty: false })
                ReportUnresolvedAnchor(declaredAnchor);

            var stepContext = new ExperienceStepContext(
                step, index, count, anchorRect, config.AppName, config.AppSlug, IsOptional(step))
                {
                    SuccessMessage = (step as GuidedExperienceStep)?.Success,
                    KeepClear = ResolveKeepClear(step),
                };
            // Continuations run asynchronously so that a control calling TrySetResult does not go
            // on to run the rest of this step inline on its own thread.
            var nativeDone = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The flow's own controls (Advance, Skip, AbortStep, EndRun) settle this,
            // exactly like a control the host reports.
            var control = new StepControl(stepContext.Optional, nativeDone);
            // Published only once the step context exists; Advance, Skip, AbortStep and EndRun
            // return false while this is null.
            Volatile.Write(ref currentStepControl, control);

            journey.Emit("onboarding_step_shown",
                ("step_id", step.Id), ("index", index), ("kind", step.KindWireValue));

            var elapsed = Stopwatch.GetTimestamp();
            string? signalName = null;
            ExperienceStepOutcome outcome;
            try
            {
                // An end requested between steps is applied to every step still to come, without
                // presenting it. With Skipped, each remaining step is then recorded as skipped,
                // and the run still counts as completed.
                if (EndRunOutcome is { } ended)
                {
                    // The run was ended before this step came up: it is not presented.
                    Interlocked.CompareExchange(ref currentStepControl, null, control);
                    outcome = ended;
                }
                else if (arm is not null && step is GuidedExperienceStep guided)
                {
                    using var moveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var presentation = host.PresentAsync(stepContext, moveCts.Token);
                    var signaled = arm.Signal.WaitAsync(moveCts.Token);
                    var winner = await Task.WhenAny(presentation, signaled, nativeDone.Task).ConfigureAwait(false);
                    // Cleared as soon as one source has won, and only if it is still this step's
                    // control. From then on a late control gets false and cannot settle the next
                    // step.
                    Interlocked.CompareExchange(ref currentStepControl, null, control);

                    // A signal wait that was cancelled also completes, so only a wait that
                    // completed successfully counts as the signal winning.
                    if (winner == signaled && signaled.IsCompletedSuccessfully)
                    {
                        signalName = guided.Signal;
                        outcome = ExperienceStepOutcome.Completed;
                        // The success beat is shown while the presentation is still open; its
                        // token is cancelled only after the beat finishes.
                        await host.ShowSuccessBeatAsync(stepContext, ct).ConfigureAwait(false);
                        moveCts.Cancel();
                        // The presentation is drained after cancellation so that any fault it
                        // raises is observed and swallowed instead of replacing the decided
                        // outcome.
                        await SwallowAsync(presentation).ConfigureAwait(false);
                    }
                    else if (ReferenceEquals(winner, nativeDone.Task))
                    {
                        outcome = await nativeDone.Task.ConfigureAwait(false);
                        moveCts.Cancel();
                        await SwallowAsync(presentation).ConfigureAwait(false);
                    }
                    else
                    {
                        outcome = await SafeOutcomeAsync(presentation, ct).ConfigureAwait(false);
                        moveCts.Cancel();
                    }
                    // The signal wait is always drained, whichever source won; after moveCts is
                    // cancelled it finishes quickly.
                    await SwallowAsync(signaled).ConfigureAwait(false);
                }
                else
                {
                    using var moveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var presentation = host.PresentAsync(stepContext, moveCts.Token);
                    var winner = await Task.WhenAny(presentation, nativeDone.Task).ConfigureAwait(false);
                    Interlocked.CompareExchange(ref currentStepControl, null, control);
                    if (ReferenceEquals(winner, nativeDone.Task))
                    {
                        outcome = await nativeDone.Task.ConfigureAwait(false);
                        moveCts.Cancel();
                        await SwallowAsync(presentation).ConfigureAwait(false);
                    }
                    else
                        outcome = await SafeOutcomeAsync(presentation, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // This runs again on every path, including an exception from the host, so a failed
                // step never leaves a stale control reachable.
                Interlocked.CompareExchange(ref currentStepControl, null, control);   // failure path included
            }

            // A skip of a mandatory step counts as an abort, unless the run was ended:
            // then the end's outcome stands.
            if (outcome == ExperienceStepOutcome.Skipped && !stepContext.Optional && EndRunOutcome is null)
                outcome = ExperienceStepOutcome.Aborted;

            var elapsedMs = (long)Stopwatch.GetElapsedTime(elapsed).TotalMilliseconds;
            switch (outcome)
            {
                case ExperienceStepOutcome.Skipped:
                    journey.Emit("onboarding_step_skipped", ("step_id", step.Id), ("index", index));
                    break;
                case ExperienceStepOutcome.Completed:
                    journey.Emit("onboarding_step_completed",
                        ("step_id", step.Id), ("index", index), ("signal", signalName), ("duration_ms", elapsedMs));
                    // The first-value record is written only for a step the signal completed.
                    // Without storage it is skipped. It uses CancellationToken.None so that a step
                    // which has already settled is not left half recorded.
                    if (signalName is not null && storage is not null)
                        // The first-useful-action record is written once the step has settled.
                        await journey.TryEmitFirstValueAsync(signalName, storage, CancellationToken.None).ConfigureAwait(false);
                    break;
            }

            return outcome;
        }

        /// <summary>
        /// The person asked for the download link by e-mail for another device. Tracking
        /// only: it settles no step.
        /// </summary>
        public void EmitDownloadEmailRequested(CrossDeviceTarget target, string context,
            DesktopPlatform desktop = DesktopPlatform.Unspecified)
            => journey.EmitDownloadEmailRequested(target, context, desktop);

        /// <summary>The trial chooser appeared.</summary>
        public void EmitTrialChooserShown(bool tryNowVisible) => journey.EmitTrialChooserShown(tryNowVisible);

        /// <summary>
        /// Ends the step on screen with <see cref="ExperienceStepOutcome.Completed"/> -
        /// control 1 of a guided step; control 2 is <see cref="Skip"/>.
        /// </summary>
        /// <returns>False when no step is currently being presented, so a late control
        /// cannot complete something else.</returns>
        public bool Advance() => Settle(ExperienceStepOutcome.Completed);

        /// <summary>
        /// Ends the step on screen with <see cref="ExperienceStepOutcome.Skipped"/> -
        /// only on a step marked optional, and then as a settle, not an end: the host comes
        /// straight back with what the flow presents next. A mandatory step refuses here;
        /// ending the run from a step is <see cref="EndRun"/>.
        /// </summary>
        public bool Skip()
        {
            var control = Volatile.Read(ref currentStepControl);
            // Only an optional step can be skipped here. Whether the step is optional was decided
            // once, when the step was presented.
            return control is { Optional: true } && control.Completion.TrySetResult(ExperienceStepOutcome.Skipped);
        }

        /// <summary>Ends the step on screen with <see cref="ExperienceStepOutcome.Aborted"/>
        /// exactly as the card's control would: the run ends aborted, the host dismisses,
        /// the next launch resumes after the steps already completed. The way to leave a
        /// mandatory step.</summary>
        public bool AbortStep() => Settle(ExperienceStepOutcome.Aborted);

        /// <summary>The way to leave the experience from anywhere: the shell's own
        /// window control, the close button, a menu item. The step on screen settles with
        /// the first requested end's outcome; with no step on screen every step still to
        /// come does, without being presented.
        /// </summary>
        /// <param name="outcome"><see cref="ExperienceStepOutcome.Skipped"/> (the person
        /// left; the remaining steps are recorded as skipped) or
        /// <see cref="ExperienceStepOutcome.Aborted"/> (the run ends aborted).</param>
        /// <returns>False when no run is in flight, so a late control cannot end nothing.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Any other outcome: a run ends as
        /// skipped or aborted, never as completed.</exception>
        public bool EndRun(ExperienceStepOutcome outcome = ExperienceStepOutcome.Skipped)
        {
            if (outcome is not (ExperienceStepOutcome.Skipped or ExperienceStepOutcome.Aborted))
                throw new ArgumentOutOfRangeException(nameof(outcome),
                    outcome, "A run ends as Skipped (the person left) or Aborted (the run is nobody's).");

            // With no run in flight there is nothing to end, and nothing is recorded, so a stale
            // end cannot cut short the next run.
            if (Volatile.Read(ref running) == 0) return false;
            // Only the first requested end is recorded: a later EndRun with a different outcome
            // leaves the stored one alone. The step on screen is then settled with that first
            // outcome, not with this call's argument.
            Interlocked.CompareExchange(ref endRun, (int)outcome + 1, 0);
            Settle(EndRunOutcome ?? outcome);   // wakes the step wait
            return true;
        }

        ExperienceStepOutcome? EndRunOutcome
        {
            get
            {
                var code = Volatile.Read(ref endRun);
                return code == 0 ? null : (ExperienceStepOutcome)(code - 1);
            }
        }

        /// <summary>Ends the step on screen with <paramref name="outcome"/>; false when nothing is on
        /// screen, so a late control cannot settle a different step.</summary>
        bool Settle(ExperienceStepOutcome outcome) =>
            Volatile.Read(ref currentStepControl)?.Completion.TrySetResult(outcome) ?? false;

        /// <summary>The person's choice on the trial chooser.</summary>
        public void EmitTrialChooserChoice(TrialChooserChoice choice) => journey.EmitTrialChooserChoice(choice);

        /// <summary>
        /// The offer screens coming up; <paramref name="origin"/> says what led to them.
        /// </summary>
        public void EmitOffersShown(OffersOrigin origin) => journey.EmitOffersShown(origin);

        /// <summary>
        /// The same Shown, stamped with properties the experience defines.
        /// </summary>
        public void EmitOffersShown(OffersOrigin origin, IReadOnlyDictionary<string, object?>? properties) =>
            journey.EmitOffersShown(origin, properties);

        /// <summary>The person went back from the offer screens.</summary>
        public void EmitOffersBack(OffersOrigin origin) => journey.EmitOffersBack(origin);

        /// <summary>One offer slot was viewed on screen.</summary>
        public void EmitSlotViewed(OfferSlot slot) => journey.EmitSlotViewed(slot);

        /// <summary>The person picked an offer slot.</summary>
        public void EmitSlotSelected(OfferSlot slot) => journey.EmitSlotSelected(slot);

        /// <summary>
        /// The trial prompt appears: emits, and the emit's side effect stamps the pacing
        /// marker with the injected clock. The returned task completes once the stamp has
        /// been written: await it only where read-after-write ordering matters.
        /// </summary>
        public async Task EmitTrialNudgeShownAsync(TimeSpan trialAge, TimeSpan remaining,
            CancellationToken ct = default)
        {
            journey.EmitTrialNudgeShown(trialAge, remaining);
            // The prompt's own write: see StampNudgeShownAsync.
            await lastNudgeStamp.WaitAsync(ct).ConfigureAwait(false);
        }

        /// <summary>Fire-and-forget stamp of the pacing marker; failures are an absent
        /// stamp at worst (the prompt may show again).</summary>
        async Task StampNudgeShownAsync(CancellationToken ct)
        {
            try
            {
                await OnboardingStateUpdates.UpdateAsync(
                    stateStore, state => state with { LastNudgeAt = clock.GetUtcNow() },
                    ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            { /* the prompt is already on screen */ }
        }

        /// <summary>Fire-and-forget convenience for shells that have no task to hand:
        /// the stamp still happens, the caller just doesn't wait.</summary>
        public void EmitTrialNudgeShown(TimeSpan trialAge, TimeSpan remaining)
            => _ = EmitTrialNudgeShownAsync(trialAge, remaining, CancellationToken.None);

        /// <summary>The person's answer to the trial prompt.</summary>
        public void EmitTrialNudgeChoice(TrialNudgeChoice choice) => journey.EmitTrialNudgeChoice(choice);

        /// <summary>The expired-trial chooser appeared.</summary>
        public void EmitTrialExpiryChooserShown() => journey.EmitTrialExpiryChooserShown();

        /// <summary>The lapsed person's answer on the expired-trial chooser.</summary>
        public void EmitTrialExpiryChoice(TrialExpiryChoice choice) => journey.EmitTrialExpiryChoice(choice);

        /// <summary>
        /// The trial's final-wall countdown appeared.
        /// </summary>
        public void EmitTrialFinalWallShown() => journey.EmitTrialFinalWallShown();

        /// <summary>The same Shown, stamped with properties the experience defines.</summary>
        public void EmitTrialFinalWallShown(IReadOnlyDictionary<string, object?>? properties) =>
            journey.EmitTrialFinalWallShown(properties);

        /// <summary>
        /// Whether the trial prompt should be shown now (NudgePolicy): at most once per
        /// session, paced from the last stamp, with the default cadence.
        /// </summary>
        public Task<bool> ShouldShowTrialNudgeAsync(DateTimeOffset? trialStartedAt,
            CancellationToken ct = default) =>
            ShouldShowTrialNudgeAsync(trialStartedAt, cadence: null, ct);

        /// <summary>
        /// <see cref="ShouldShowTrialNudgeAsync(DateTimeOffset?, CancellationToken)"/>
        /// with the experience's own pacing answer. Null takes the default cadence.
        /// </summary>
        public async Task<bool> ShouldShowTrialNudgeAsync(DateTimeOffset? trialStartedAt,
            ResolvedOfferScreens.NudgeCadence? cadence, CancellationToken ct = default) =>
            NudgePolicy.ShouldShow(clock.GetUtcNow(), trialStartedAt,
                (await stateStore.LoadAsync(ct).ConfigureAwait(false)).LastNudgeAt,
                nudgeShownThisSession, cadence);

        /// <summary>
        /// Whether the nudge has been shown in the current session (the in-memory
        /// pacing mark).
        /// </summary>
        public bool NudgeShownThisSession => nudgeShownThisSession;

        /// <summary>
        /// Any exception other than cancellation still propagates, through RunCoreAsync, up to the
        /// caller of RunAsync.
        /// </summary>
        static async Task<ExperienceStepOutcome> SafeOutcomeAsync(Task<ExperienceStepOutcome> task, CancellationToken ct)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return ExperienceStepOutcome.Aborted;   // the end we asked for, not one the host observed
            }
            catch (OperationCanceledException)
            {
                return ExperienceStepOutcome.Aborted;   // the shell cancelled our wait
            }
        }

        /// <summary>Drains a task that is expected to wind down after its controlling token has
        /// been cancelled, without letting a shell-side fault replace the step's own outcome.</summary>
        static async Task SwallowAsync(Task task)
        {
            try { await task.ConfigureAwait(false); }
            catch { /* the step's outcome is already decided */ }
        }

        /// <summary>The step on screen: whether it may be skipped, and how it is settled.</summary>
        sealed record StepControl(bool Optional, TaskCompletionSource<ExperienceStepOutcome> Completion);
    }
}
