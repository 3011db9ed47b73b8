namespace BravelyAccount.Onboarding
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>The named progression moments a detection source watches for — the first
    /// capture, the first transcript, the first Sticki, the first task — each of which can land a
    /// step's completion.</summary>
    /// <remarks>
    /// A source names one moment and fires it; whatever has armed for that name is told.
    /// </remarks>
    public static class OnboardingSignalNames
    {
        /// <summary>The first capture has just been created.</summary>
        public const string FirstCapture = "first_capture";

        /// <summary>A transcript has just been produced against an existing capture.</summary>
        public const string FirstTranscript = "first_transcript";

        /// <summary>The first Sticki has just been captured.</summary>
        public const string FirstSticki = "first_sticki";

        /// <summary>An action has just been pushed as a task.</summary>
        public const string FirstTask = "first_task";

        public const string FirstEdit = "first_edit";
        public const string FirstSendForSignature = "first_send_for_signature";
        public const string FirstCloudUpload = "first_cloud_upload";
        public const string FirstScan = "first_scan";
        public const string FirstDrilldown = "first_drilldown";
        public const string FirstTag = "first_tag";
        public const string FirstConnection = "first_connection";
        public const string FirstImport = "first_import";
        public const string FirstSplit = "first_split";
        public const string FirstExport = "first_export";

        /// <summary>Every name a detection source may ask for, named in one place.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            FirstCapture,
            FirstTranscript,
            FirstSticki,
            FirstTask,
            FirstEdit,
            FirstSendForSignature,
            FirstCloudUpload,
            FirstScan,
            FirstDrilldown,
            FirstTag,
            FirstConnection,
            FirstImport,
            FirstSplit,
            FirstExport,
        ];

        /// <summary>
        /// Ordinal, so the check is case-sensitive: "First_Capture" is not known.
        /// </summary>
        public static bool IsKnown(string? name) => name is not null && All.Contains(name, System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Carries named progression moments from detection sources to whatever has armed for them.
    /// </summary>
    public sealed class OnboardingSignals
    {
        readonly object gate = new();
        readonly Dictionary<string, List<OnboardingSignalArm>> armed
            = new(StringComparer.Ordinal);

        /// <summary>Raised for every fired name, whether or not anything was armed for it.</summary>
        public event EventHandler<string>? Fired;

        /// <summary>Arms a listener for <paramref name="name"/>.</summary>
        /// <remarks>Arm before the progression the source is about to produce. A name nothing is
        /// waiting for is still announced through <see cref="Fired"/>.</remarks>
        public OnboardingSignalArm Arm(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            var arm = new OnboardingSignalArm(this, name);
            lock (gate)
            {
                // Arms for one name are kept in arm order, which is the order Fire tries them in.
                if (!armed.TryGetValue(name, out var waiters))
                    armed[name] = waiters = [];
                waiters.Add(arm);
            }

            return arm;
        }

        /// <summary>Marks <paramref name="name"/>'s moment: the first live arm for it that can
        /// still complete is resolved, and the name is announced through <see cref="Fired"/>.</summary>
        public void Fire(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            lock (gate)
            {
                if (armed.TryGetValue(name, out var waiters))
                {
                    // One moment satisfies one waiter.
                    foreach (var waiter in waiters)
                        if (waiter.TryComplete())
                            break;
                }
            }

            // Raised outside the lock, so a handler that arms, fires or resets cannot deadlock on
            // the gate. It is also raised when no arm matched.
            Fired?.Invoke(this, name);
        }

        /// <summary>
        /// Resolves when a source fires <paramref name="name"/> while this wait is armed.
        /// Equivalent to arming, awaiting, and releasing.
        /// </summary>
        public async Task WaitAsync(string name, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // Armed before awaiting, so a fire that lands during the await is not missed; a fire
            // that happened before this call is not seen.
            var arm = Arm(name);
            try
            {
                await arm.Signal.WaitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Releasing on cancellation too keeps cancelled waits from piling up under the
                // name.
                arm.Dispose();
            }
        }

        /// <summary>True when an arm still registered under <paramref name="name"/> has been
        /// resolved by its moment.</summary>
        public bool HasFired(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            lock (gate)
                return armed.TryGetValue(name, out var waiters)
                    && waiters.Exists(arm => arm.HasFired);
        }

        /// <summary>Withdraws every arm registered under <paramref name="name"/>, so a later fire
        /// no longer resolves them. Safe to call when nothing was armed under the name.</summary>
        public void Reset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            List<OnboardingSignalArm>? withdrawn;
            lock (gate)
                armed.Remove(name, out withdrawn);

            // Detached outside the lock. A detached arm's later Dispose does not call back into
            // the owner, and a fire can no longer complete it.
            withdrawn?.ForEach(arm => arm.Detach());
        }

        /// <summary>Withdraws every pending arm, so a source armed earlier cannot fire into a
        /// later listener.</summary>
        public void ResetAll()
        {
            List<OnboardingSignalArm> withdrawn;
            lock (gate)
            {
                withdrawn = armed.Values.SelectMany(v => v).ToList();
                armed.Clear();
            }

            withdrawn.ForEach(arm => arm.Detach());
        }

        internal void Release(OnboardingSignalArm arm)
        {
            lock (gate)
            {
                // The name's entry is dropped once its last arm leaves, so the dictionary does not
                // grow with names no longer waited on.
                if (armed.TryGetValue(arm.Name, out var waiters) && waiters.Remove(arm)
                    && waiters.Count == 0)
                    armed.Remove(arm.Name);
            }
        }
    }

    /// <summary>One armed claim by a detection source on a named progression moment.
    /// Dispose when done listening to release it from its owner.</summary>
    public sealed class OnboardingSignalArm : IDisposable
    {
        readonly OnboardingSignals owner;
        /// <summary>
        /// Continuations run asynchronously, so an awaiting caller never resumes inside Fire while
        /// the gate is held.
        /// </summary>
        readonly TaskCompletionSource<bool> source = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        int released;

        internal OnboardingSignalArm(OnboardingSignals owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        /// <summary>The moment this arm waits for.</summary>
        public string Name { get; }

        /// <summary>Resolves when the named moment is observed while this arm is live.</summary>
        public Task Signal => source.Task;

        public bool HasFired => source.Task.IsCompletedSuccessfully;

        public void Dispose()
        {
            // Only the first Dispose or Detach flips the flag, so Release runs at most once and
            // never after a Reset has withdrawn the arm.
            if (Interlocked.Exchange(ref released, 1) == 0)
                owner.Release(this);
        }

        /// <summary>
        /// A released arm is never completed, even if Fire still finds it in the list.
        /// </summary>
        internal bool TryComplete() =>
            Volatile.Read(ref released) == 0 && source.TrySetResult(true);

        internal void Detach() => Interlocked.Exchange(ref released, 1);
    }
}
