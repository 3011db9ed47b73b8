using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Onboarding;
using TerminalTags.Diagnostics;

namespace TerminalTags.Services;

/// <summary>
/// The bounded return-flow poll: turns "I clicked a paywall number" into "are you
/// subscribed yet" without dead-ending a paying customer in a premium-locked app.
///
/// Each tick reads the activation state once. A throttled read waits the server's
/// retry hint, clamped between 100ms and 2s, and counts against the throttle budget.
/// Any other read that did not land the purchase counts as an attempt and waits on
/// the ladder. A tick that fails with an exception is treated as an unavailable read
/// and the poll carries on.
///
/// Schedule: 300ms, 600ms, 1s, 1.5s repeating, until the purchase lands, the attempt
/// or throttle budget runs out, or two minutes pass.
/// </summary>
public sealed class ActivationPoller
{
    // =======================================================================
    // Single-flight guard.
    //
    // Two pollers must never run against the same app at once: each one calls
    // the account service, which can write over the other's outcome. PollAsync
    // holds this across the whole poll, backoff delays included, and returns
    // AlreadyPolling without starting one while a poll is running.
    //
    // The guard is static so that anything else spawning a poll can take the same
    // claim before it starts.
    // =======================================================================

    private static int _pollInFlight;

    /// <summary>
    /// Attempts count only non-throttled ticks. The ladder's 80 waits sum to 300+600+1000+77×1500 =
    /// 117,400 ms, so this budget and the two-minute ceiling run out at about the same time.
    /// </summary>
    private const int MaxRetries = 80;
    /// <summary>
    /// Throttled ticks have their own budget. At the 100ms floor it is spent in about 16 seconds of
    /// waiting; at the 2s cap the ceiling ends the poll first.
    /// </summary>
    private const int MaxThrottledTicks = 160;

    /// <summary>
    /// Claims the single-flight poll guard for a caller outside <see cref="PollAsync"/>.
    ///
    /// The claim belongs to the PROCESS, on a bare static. It deliberately does not go
    /// through <see cref="PollAsync"/> nor construct a poller: a second
    /// <see cref="ActivationPoller"/> must still be able to say "a poll is already in
    /// flight" rather than queueing behind the first.
    ///
    /// Pair with <see cref="ReleaseExternalPoll"/> in a finally.
    /// </summary>
    internal static bool TryClaimForExternalPoll()
    {
        return Interlocked.CompareExchange(ref _pollInFlight, 1, 0) == 0;
    }

    /// <summary>Releases a claim taken by <see cref="TryClaimForExternalPoll"/>.</summary>
    internal static void ReleaseExternalPoll()
    {
        // Call this only after TryClaimForExternalPoll returned true. It clears the guard
        // unconditionally, so it would also drop a claim held by a running poll.
        Interlocked.Exchange(ref _pollInFlight, 0);
    }

    // The ladder: 0.3s, 0.6s, 1s, 1.5s, then repeat the last.
    private static readonly int[] LadderMs = { 300, 600, 1000, 1500 };

    private static readonly TimeSpan HardCeiling = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MinThrottleWait = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MaxThrottleWait = TimeSpan.FromSeconds(2);

    private readonly BravelyAccountService _account;
    private readonly AnalyticsService _analytics;

    public ActivationPoller(BravelyAccountService account, AnalyticsService analytics)
    {
        _account = account;
        _analytics = analytics;
    }

    /// <summary>Fires on each tick with the elapsed time so the UI can reflect the poll. For rendering ONLY.</summary>
    public event Action<TimeSpan> Tick;

    /// <summary>
    /// True when a poll's read found the purchase. The entitlement set is PROVED here,
    /// not assumed from the verdict: a 200 with no pro entitlement is "not yet", not
    /// "subscribed".
    /// </summary>
    internal static bool PurchaseLanded(
        ActivationPollRead read,
        AccessState classified)
    {
        // All three must hold. A Success read without a pro entitlement set, or with a
        // classification other than Active, keeps the poll going.
        return read.Outcome == ActivationPollOutcome.Answered &&
               BravelyAccountService.IsProEntitlementSet(read.Entitlements) &&
               classified.Kind == AccessStateKind.Entitled;
    }

    /// <summary>
    /// Runs the cadence until the purchase lands, the budget runs out, or the
    /// ceiling passes. Never throws for the caller to handle as a third outcome: the
    /// return value is the whole contract.
    /// </summary>
    public async Task<ActivationOutcome> PollAsync(CancellationToken ct = default)
    {
        // Claim BEFORE doing anything else, and release in finally. A second caller gets
        // AlreadyPolling rather than a second poller — so the UI can wait for the one
        // in flight instead of reporting a verdict against a poll it never ran.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
        {
            DiagnosticLogBuffer.Shared.Add(
                "info",
                "activation",
                "activation poll already in flight; not starting a second one");
            return ActivationOutcome.AlreadyPolling;
        }

        // The try starts only after the claim succeeded, so the finally never releases a guard
        // that another poll holds.
        try
        {
            return await PollCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    /// <summary>
    /// The ladder itself, behind the single-flight claim.
    /// </summary>
    private async Task<ActivationOutcome> PollCoreAsync(CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        int attempt = 0;
        int throttledTicks = 0;

        while (!ct.IsCancellationRequested)
        {
            var elapsed = DateTimeOffset.UtcNow - started;
            // This is checked before each read, so the ceiling includes time spent in delays and
            // requests. A poll can run past it by at most one read and one wait.
            if (elapsed >= HardCeiling || attempt >= MaxRetries || throttledTicks > MaxThrottledTicks)
                break;

            // UI-only. Never write account state from here.
            Tick?.Invoke(elapsed);

            ActivationPollRead read;
            try
            {
                read = await _account.PollActivationOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop instead of throwing, so a cancelled poll reports
                // PendingRecoverable.
                break;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn",
                    "activation",
                    $"activation poll tick failed on attempt {attempt}; continuing poll",
                    ex);
                // This falls through to the ladder below, so a failing service spends the attempt
                // budget instead of spinning.
                read = ActivationPollRead.Unavailable();
            }

            if (read.Outcome == ActivationPollOutcome.Throttled)
            {
                throttledTicks++;
                // The clamp stops a zero hint from busy-looping and a large one from stalling for
                // more than two seconds.
                var wait = read.RetryAfter;
                if (wait < MinThrottleWait) wait = MinThrottleWait;
                if (wait > MaxThrottleWait) wait = MaxThrottleWait;

                try
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // Skips the attempt increment, so throttling spends only its own budget.
                continue;
            }

            if (PurchaseLanded(read, _account.AccessState))
                return ActivationOutcome.Active;

            // Sent on every tick that did not land, failed reads included. The attempt value is
            // the zero-based index before the increment below.
            _analytics.Track("checkout_activation_delayed", new Dictionary<string, object>
            {
                ["elapsed_seconds"] = (int)elapsed.TotalSeconds,
                ["attempt"] = attempt,
            });

            // The index is clamped to the last rung: attempts 0, 1 and 2 wait 300, 600 and 1000
            // ms, and every later one waits 1500 ms.
            int delay = LadderMs[Math.Min(attempt, LadderMs.Length - 1)];
            attempt++;
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return ActivationOutcome.PendingRecoverable;
    }
}
