using BravelyAccount.Onboarding;
namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// Splits one OnboardingState into a device-wide portion and a per-account portion, and merges
    /// them back on read, so step progress never leaks between accounts while first-run and nudge
    /// timing stay shared.
    /// </summary>
    public sealed class InMemoryOnboardingStateStore : IOnboardingStateStore
    {
        // The device-wide portion, and one account portion per account.
        private OnboardingState install;
        /// <summary>
        /// Account ids are matched ordinally, so ids that differ only in case are separate
        /// accounts.
        /// </summary>
        private readonly Dictionary<string, OnboardingState> byAccount =
            new(StringComparer.Ordinal);
        private string? currentAccountId;

        // The account portion held before any account was set. It is handed to
        // the first account that becomes current.
        private OnboardingState unmigrated;

        /// <summary>
        /// A seed with progress puts that progress in the unmigrated slot. It is then held until an
        /// account claims it.
        /// </summary>
        public InMemoryOnboardingStateStore(OnboardingState? initial = null)
        {
            var seed = initial ?? OnboardingState.Empty;
            install = InstallPortion(seed);
            unmigrated = AccountPortion(seed);
        }

        /// <summary>
        /// With no current account, or one that has never saved, the account fields read as Empty
        /// while the device-wide fields still show.
        /// </summary>
        public OnboardingState Current =>
            Merge(install, currentAccountId is { } id && byAccount.TryGetValue(id, out var account)
                ? account
                : OnboardingState.Empty);

        public Task<OnboardingState> LoadAsync(CancellationToken ct = default) =>
            Task.FromResult(Current);

        /// <summary>
        /// A null state saves as Empty. Without a current account only the device-wide portion is
        /// kept, and the account fields are dropped.
        /// </summary>
        public Task SaveAsync(OnboardingState state, CancellationToken ct = default)
        {
            state ??= OnboardingState.Empty;
            install = InstallPortion(state);
            if (currentAccountId is { } id)
                byAccount[id] = AccountPortion(state);

            return Task.CompletedTask;
        }

        public Task SetAccountAsync(string? accountId, CancellationToken ct = default)
        {
            // A null or empty id signs out. Later saves then touch only the device-wide portion.
            currentAccountId = string.IsNullOrEmpty(accountId) ? null : accountId;

            // Hand an account whatever it is owed, once: onboarding that was
            // running before any account now belongs to whichever account
            // without a portion of its own becomes current first. Claimed at
            // most once, so a later sign-in finds nothing left to owe.
            if (currentAccountId is { } id
                && !byAccount.ContainsKey(id)
                && !IsAccountPortionDefault(unmigrated))
            {
                // Clearing after the handover means a second account that signs in later starts
                // from Empty and does not get the same progress.
                byAccount[id] = unmigrated;
                unmigrated = OnboardingState.Empty;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The check is field by field because the step-id collections are compared by count, not
        /// by reference.
        /// </summary>
        private static bool IsAccountPortionDefault(OnboardingState s) =>
            s.CurrentStep is null
            && s.StartedAt is null
            && s.CompletedStepIds.Count == 0
            && s.SkippedStepIds.Count == 0
            && s.OnboardingCompleted == false;

        // Device-wide fields, shared by every account.
        private static OnboardingState InstallPortion(OnboardingState s) => OnboardingState.Empty with
        {
            FirstRunCompleted = s.FirstRunCompleted,
            AppLandedAt = s.AppLandedAt,
            LastNudgeAt = s.LastNudgeAt,
        };

        private static OnboardingState AccountPortion(OnboardingState s) => OnboardingState.Empty with
        {
            CurrentStep = s.CurrentStep,
            StartedAt = s.StartedAt,
            CompletedStepIds = s.CompletedStepIds,
            SkippedStepIds = s.SkippedStepIds,
            OnboardingCompleted = s.OnboardingCompleted,
        };

        /// <summary>
        /// The device-wide fields come from install and every account field comes from account, so
        /// Merge(InstallPortion(s), AccountPortion(s)) rebuilds the fields split out of s.
        /// </summary>
        private static OnboardingState Merge(OnboardingState install, OnboardingState account) => install with
        {
            CurrentStep = account.CurrentStep,
            StartedAt = account.StartedAt,
            CompletedStepIds = account.CompletedStepIds,
            SkippedStepIds = account.SkippedStepIds,
            OnboardingCompleted = account.OnboardingCompleted,
        };
    }
}
