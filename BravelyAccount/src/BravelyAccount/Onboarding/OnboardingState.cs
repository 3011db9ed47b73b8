namespace BravelyAccount.Onboarding
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    using System.Text;


    /// <summary>The one persisted record describing where a user is in the onboarding
    /// journey.</summary>
    public sealed record OnboardingState
    {
        [JsonPropertyName("current_step")]
        public string? CurrentStep { get; init; }

        [JsonPropertyName("started_at")]
        public DateTimeOffset? StartedAt { get; init; }

        [JsonPropertyName("completed_step_ids")]
        public IReadOnlyList<string> CompletedStepIds { get; init; } = Array.Empty<string>();

        [JsonPropertyName("skipped_step_ids")]
        public IReadOnlyList<string> SkippedStepIds { get; init; } = Array.Empty<string>();

        [JsonPropertyName("first_run_completed")]
        public bool FirstRunCompleted { get; init; }

        [JsonPropertyName("onboarding_completed")]
        public bool OnboardingCompleted { get; init; }

        [JsonPropertyName("last_nudge_at")]
        public DateTimeOffset? LastNudgeAt { get; init; }

        /// <summary>When the app surface was first observed as landed.</summary>
        [JsonPropertyName("app_landed_at")]
        public DateTimeOffset? AppLandedAt { get; init; }

        public static readonly OnboardingState Empty = new();

        /// <summary>True when this step is either completed or skipped.</summary>
        public bool IsSettled(string stepId) =>
            CompletedStepIds.Contains(stepId, StringComparer.Ordinal)
            || SkippedStepIds.Contains(stepId, StringComparer.Ordinal);

    }

    public interface IOnboardingStateStore
    {
        Task<OnboardingState> LoadAsync(CancellationToken ct = default);
        Task SaveAsync(OnboardingState state, CancellationToken ct = default);

        /// <summary>Binds the store to an account identifier. <c>null</c> clears the current
        /// binding. A no-op by default, for stores that keep no account portion at all.</summary>
        Task SetAccountAsync(string? accountId, CancellationToken ct = default) =>
            Task.CompletedTask;
    }

    /// <summary>
    /// Persists the single state record across restarts. The install-only fields (first run,
    /// landing, last nudge) stay under the install key; the journey fields live under a
    /// per-account key once an account is bound, migrated out of the install record the first
    /// time that account is seen. The detector-event signal store is a separate
    /// <see cref="OnboardingSignals"/>, deliberately not folded into this record.
    /// </summary>
    public sealed class BravelyOnboardingStateStore : IOnboardingStateStore
    {
        public const string StorageKey = "onboarding_state.v1";
        public const string AccountStorageKeyPrefix = "onboarding_state.account.v1.";

        static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        readonly IBravelyStorage storage;

        /// <summary>Told the outcome and the record name whenever a comparing read sets a record
        /// aside.</summary>
        internal Action<SetAsideOutcome, string>? RecordsSetAside { get; set; }

        Action<SetAsideOutcome>? NoteSetAside(string record)
        {
            var note = RecordsSetAside;
            return note is null ? null : outcome => note(outcome, record);
        }

        // One lock orders the in-memory snapshots and the read-modify-write against storage.
        readonly SemaphoreSlim gate = new(1, 1);

        // What this instance believes is on disk in the install portion; replaced on every
        // reconcile.
        OnboardingState memory = OnboardingState.Empty;

        // Install-portion mutations requested since memory last matched storage, in order.
        readonly List<(OnboardingState Before, OnboardingState After)> pending = [];

        // What this instance believes is on disk in the CURRENT account's portion. Kept
        // independent from the install portion because the two live under different storage keys.
        OnboardingState accountMemory = OnboardingState.Empty;
        readonly List<(OnboardingState Before, OnboardingState After)> accountPending = [];

        /// <summary>Optional external sign-in source, read before every record access; unset
        /// keeps the current association.</summary>
        readonly Func<string?>? signedInAccount;

        // The account the account portion is currently bound to, or null when none is.
        string? currentAccountId;

        // The install record's bytes as last read or written by a landing claim; the next claim
        // write compares against them.
        byte[]? claimExpected;

        public BravelyOnboardingStateStore(IBravelyStorage storage)
        {
            this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>Builds a store whose account association follows
        /// <paramref name="signedInAccount"/>, read under the store lock before every record
        /// access.</summary>
        internal BravelyOnboardingStateStore(IBravelyStorage storage, Func<string?> signedInAccount)
            : this(storage) =>
            this.signedInAccount = signedInAccount
                ?? throw new ArgumentNullException(nameof(signedInAccount));

        /// <summary>The per-account storage key for <paramref name="accountId"/> — one hash at the
        /// boundary so the identifier's own characters are never themselves part of a storage
        /// key.</summary>
        public static string AccountKey(string accountId) =>
            AccountStorageKeyPrefix
            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(accountId)));

        public async Task<OnboardingState> LoadAsync(CancellationToken ct = default)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await FollowSignedInAccountAsync(ct).ConfigureAwait(false);

                // A failed reconcile degrades to this instance's last-seen picture rather than
                // throwing, but never by swallowing a cancellation.
                try
                {
                    await ReconcileInstallAsync(ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // The unwritten portion stays pending for a later mutation to land.
                }

                if (currentAccountId is { } accountId)
                {
                    try
                    {
                        await ReconcileAccountAsync(accountId, ct).ConfigureAwait(false);
                    }
                    catch (Exception) when (!ct.IsCancellationRequested)
                    {
                        // Same as above, for the account portion.
                    }

                    return Merge(memory, accountMemory);
                }

                return Merge(memory, OnboardingState.Empty);
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task SaveAsync(OnboardingState state, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(state);

            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The pair is recorded as before-and-after install fields, so the replay
                // re-applies only what this save changed over whatever is on disk by then.
                pending.Add((InstallPortion(memory), InstallPortion(state)));
                memory = InstallPortion(state);

                // Reconcile failure is deliberately not surfaced to the caller within this method, but
                // never by swallowing a cancellation.
                try
                {
                    await ReconcileInstallAsync(ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // The unwritten portion stays pending for a later mutation to land.
                }

                // No account bound: there is simply no account portion to write.
                if (currentAccountId is not { } accountId)
                {
                    return;
                }

                // The before side is the cached account picture, which is Empty right after a bind
                // when the account had no record and nothing was adopted, so every non-default
                // field of the save counts as changed.
                accountPending.Add((accountMemory, AccountPortion(state)));
                accountMemory = AccountPortion(state);

                try
                {
                    await ReconcileAccountAsync(accountId, ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Same as install above.
                }
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>Binds account association to <paramref name="accountId"/>. The departing
        /// account's pending portion is landed first, then the account portion is cleared and the
        /// incoming account's record is migrated from the install record if it has none.</summary>
        public async Task SetAccountAsync(string? accountId, CancellationToken ct = default)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await BindAccountAsync(accountId, ct).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        Task FollowSignedInAccountAsync(CancellationToken ct)
        {
            if (signedInAccount is null)
            {
                // No sign-in source: the binding changes only through SetAccountAsync.
                return Task.CompletedTask;
            }

            var source = signedInAccount();
            // An empty identifier from the source means signed out.
            if (string.IsNullOrEmpty(source))
            {
                source = null;
            }

            // Rebinding happens only when the source differs from the current binding, so a
            // repeated load under the same account skips migration and the settle of the departing
            // account.
            return string.Equals(source, currentAccountId, StringComparison.Ordinal)
                ? Task.CompletedTask
                : BindAccountAsync(source, ct);
        }

        async Task BindAccountAsync(string? accountId, CancellationToken ct)
        {
            // An association change first settles the prior account's pending changes.
            var departing = currentAccountId;
            // The departing account's queued changes have to land under its own key before
            // currentAccountId moves; after the switch they would be replayed onto the wrong
            // account.
            if (departing is not null && accountPending.Count > 0)
            {
                try
                {
                    await ReconcileAccountAsync(departing, ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // The departing account's unwritten portion is abandoned rather than blocking
                    // the switch itself.
                    accountPending.Clear();
                }
            }

            // An empty string is treated as no account, the same as null, so AccountKey is never
            // computed for "".
            currentAccountId = string.IsNullOrEmpty(accountId) ? null : accountId;
            // The account cache and queue are reset even after a failed settle, so nothing from
            // one account can replay into another.
            accountMemory = OnboardingState.Empty;
            accountPending.Clear();

            if (currentAccountId is { } incomingAccountId)
            {
                try
                {
                    await MigrateIfNeededAsync(incomingAccountId, ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A failed migration degrades to whatever is already on disk for the incoming
                    // account — never worse than no migration at all.
                }
            }
        }

        /// <summary>Copies the install record's account portion into the account key when this
        /// account has no record yet, and strips it out of the install record at the same
        /// time (see <see cref="Merge"/>) — the install-only fields are kept in place.</summary>
        async Task MigrateIfNeededAsync(string accountId, CancellationToken ct)
        {
            var accountKey = AccountKey(accountId);
            // Any existing record, even an empty one, blocks migration, so an account is migrated
            // at most once per absent key.
            if (await storage.GetSecretAsync(accountKey, ct).ConfigureAwait(false) is not null)
            {
                // An account record already exists for this account — never re-migrate over real
                // history on a later observation of the same account.
                return;
            }

            byte[]? installBytes;
            OnboardingState installState;
            try
            {
                installBytes = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
                installState = Decode(installBytes);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A missing or unreadable install record simply has nothing to migrate.
                return;
            }

            var toAdopt = AccountPortion(installState);
            // When nothing is adopted, the install record is also left untouched.
            if (IsAccountPortionDefault(toAdopt))
            {
                // Nothing to carry over — leave the account key absent rather than writing an
                // empty account record.
                return;
            }

            // The account record is written plainly, not compared; the compared write that follows
            // is what refuses to strip the install record if it changed since it was read.
            await storage.SetSecretAsync(
                    accountKey,
                    JsonSerializer.SerializeToUtf8Bytes(Merge(OnboardingState.Empty, toAdopt), Options),
                    ct)
                .ConfigureAwait(false);

            // Strips the adopted account-side fields back out of the install record, keeping only
            // the install-only fields. Written after the account record, so a crash between the two
            // writes can leave both records holding the adopted value, never neither.
            await WriteComparedAsync(
                    StorageKey,
                    installBytes,
                    JsonSerializer.SerializeToUtf8Bytes(Merge(installState, OnboardingState.Empty), Options),
                    ct)
                .ConfigureAwait(false);

            // Seed the account cache from the adopted portion so the next load or save does not
            // start from Empty.
            if (currentAccountId == accountId)
            {
                accountMemory = toAdopt;
            }
        }

        static OnboardingState Decode(byte[]? bytes)
        {
            if (bytes is null)
            {
                return OnboardingState.Empty;
            }

            var decoded = JsonSerializer.Deserialize<OnboardingState>(
                bytes,
                Options);
            // System.Text.Json can set the list properties to null from an explicit JSON null, so
            // such records are rejected as unreadable instead of failing later on Contains or
            // Count.
            if (decoded is null
                || decoded.CompletedStepIds is null
                || decoded.SkippedStepIds is null)
            {
                throw new JsonException("Unreadable onboarding record.");
            }

            return decoded;
        }

        /// <summary>The install-only portion of <paramref name="s"/> — the first-run, landing and
        /// nudge fields.</summary>
        static OnboardingState InstallPortion(OnboardingState s) =>
            OnboardingState.Empty with
            {
                FirstRunCompleted = s.FirstRunCompleted,
                AppLandedAt = s.AppLandedAt,
                LastNudgeAt = s.LastNudgeAt,
            };

        /// <summary>The per-account portion of <paramref name="s"/> — everything except the
        /// install-only fields.</summary>
        static OnboardingState AccountPortion(OnboardingState s) =>
            OnboardingState.Empty with
            {
                CurrentStep = s.CurrentStep,
                StartedAt = s.StartedAt,
                CompletedStepIds = s.CompletedStepIds,
                SkippedStepIds = s.SkippedStepIds,
                OnboardingCompleted = s.OnboardingCompleted,
            };

        /// <summary>One <see cref="OnboardingState"/> built from the install-only fields of
        /// <paramref name="install"/> and the account fields of <paramref name="account"/>.</summary>
        static OnboardingState Merge(OnboardingState install, OnboardingState account) =>
            install with
            {
                CurrentStep = account.CurrentStep,
                StartedAt = account.StartedAt,
                CompletedStepIds = account.CompletedStepIds,
                SkippedStepIds = account.SkippedStepIds,
                OnboardingCompleted = account.OnboardingCompleted,
            };

        /// <summary>True when every account-portion field is still its own default — there is
        /// nothing real to write for this account, so migration skips it rather than synthesizing
        /// an empty account record.</summary>
        static bool IsAccountPortionDefault(OnboardingState s) =>
            s.CurrentStep is null
            && s.StartedAt is null
            && s.CompletedStepIds.Count == 0
            && s.SkippedStepIds.Count == 0
            && !s.OnboardingCompleted;

        /// <summary>Reloads the install portion, replays pending writes over it, and — when
        /// something was pending — writes the result back through the comparing write. Throws
        /// rather than claiming persistence: the caller decides how much a failed reconcile
        /// means.</summary>
        async Task ReconcileInstallAsync(CancellationToken ct)
        {
            // With pending writes this reads through the transaction's comparing read, whose bytes
            // the write-back reverifies. With nothing pending this writes nothing, so a plain load
            // suffices.
            var stored = pending.Count == 0
                ? await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false)
                : await StorageTransaction.GetForWriteAsync(
                        storage,
                        StorageKey,
                        NoteSetAside("onboarding_state"),
                        ct)
                    .ConfigureAwait(false);

            var replayed = InstallPortion(Decode(stored));
            // Pending pairs replay in the order they were requested, so a later mutation of the
            // same field wins.
            foreach (var (before, after) in pending)
            {
                replayed = Replay(before, after, replayed);
            }

            memory = replayed;

            // Nothing pending: the write-back would be a no-op — skip it.
            if (pending.Count == 0)
            {
                return;
            }

            // The replayed install fields go back over the stored record's account fields; a
            // competing write since the read makes this throw rather than overwrite it.
            var merged = Merge(replayed, Decode(stored));
            await WriteComparedAsync(
                    StorageKey,
                    stored,
                    JsonSerializer.SerializeToUtf8Bytes(merged, Options),
                    ct)
                .ConfigureAwait(false);

            // Cleared only after the compared write succeeds; a throw above leaves every pair
            // queued for the next reconcile.
            pending.Clear();
        }

        /// <summary>Same as <see cref="ReconcileInstallAsync"/> but for one account's own storage
        /// record.</summary>
        async Task ReconcileAccountAsync(string accountId, CancellationToken ct)
        {
            var key = AccountKey(accountId);
            var stored = accountPending.Count == 0
                ? await storage.GetSecretAsync(key, ct).ConfigureAwait(false)
                : await StorageTransaction.GetForWriteAsync(
                        storage,
                        key,
                        NoteSetAside("onboarding_state_account"),
                        ct)
                    .ConfigureAwait(false);

            var replayed = AccountPortion(Decode(stored));
            foreach (var (before, after) in accountPending)
            {
                replayed = Replay(before, after, replayed);
            }

            accountMemory = replayed;

            if (accountPending.Count == 0)
            {
                return;
            }

            await WriteComparedAsync(
                    key,
                    stored,
                    JsonSerializer.SerializeToUtf8Bytes(Merge(OnboardingState.Empty, replayed), Options),
                    ct)
                .ConfigureAwait(false);

            accountPending.Clear();
        }

        /// <summary>The stored record with its landing time set to <paramref name="landedAt"/>, or
        /// <c>null</c> when a landing is already recorded.</summary>
        internal static byte[]? ClaimLandingBytes(byte[] stored, DateTimeOffset landedAt)
        {
            var current = Decode(stored);
            // A record that already holds a landing time yields null, so the first claim's time is
            // never replaced.
            return current.AppLandedAt is null
                ? JsonSerializer.SerializeToUtf8Bytes(current with { AppLandedAt = landedAt }, Options)
                : null; // already claimed — leave it alone entirely
        }

        /// <summary>The one read a landing claim makes: a comparing read whose bytes the
        /// following <see cref="SaveForClaimAsync"/> reverifies.</summary>
        internal async Task<OnboardingState> LoadForClaimAsync(CancellationToken ct)
        {
            var stored = await StorageTransaction.GetForWriteAsync(
                    storage,
                    StorageKey,
                    NoteSetAside("onboarding_state"),
                    ct)
                .ConfigureAwait(false);
            // Kept so that SaveForClaimAsync compares against exactly these bytes.
            claimExpected = stored;
            return Decode(stored);
        }

        /// <summary>Saves the claim's own value through the comparing write, against the bytes
        /// believed current at the last read — refusing rather than clobbering.</summary>
        internal async Task SaveForClaimAsync(OnboardingState state, CancellationToken ct)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Options);
            await WriteComparedAsync(StorageKey, claimExpected, bytes, ct).ConfigureAwait(false);
            // The next claim write compares against the bytes this instance just wrote, even if
            // LoadForClaimAsync is not called again in between.
            claimExpected = bytes; // refreshed on every claim rewrite, so the next one compares against ours
        }

        /// <summary>Applies the before/after delta one earlier state had applied onto
        /// <paramref name="latest"/> — only changed fields are taken from <paramref name="after"/>,
        /// so a racing change to another field is not reverted.</summary>
        static OnboardingState Replay(
            OnboardingState before,
            OnboardingState after,
            OnboardingState latest)
        {
            // Each field is taken from after only when this one mutation changed it; otherwise the
            // latest stored value is kept. Example: a save moved CurrentStep from "a" to "b" while
            // another writer set LastNudgeAt, so the replay keeps the new nudge time and still
            // applies "b". Lists compare by sequence, so reordering alone counts as a change.
            return latest with
            {
                CurrentStep = before.CurrentStep != after.CurrentStep
                    ? after.CurrentStep
                    : latest.CurrentStep,
                StartedAt = before.StartedAt != after.StartedAt
                    ? after.StartedAt
                    : latest.StartedAt,
                CompletedStepIds = !before.CompletedStepIds.SequenceEqual(
                    after.CompletedStepIds)
                    ? after.CompletedStepIds
                    : latest.CompletedStepIds,
                SkippedStepIds = !before.SkippedStepIds.SequenceEqual(
                    after.SkippedStepIds)
                    ? after.SkippedStepIds
                    : latest.SkippedStepIds,
                FirstRunCompleted = before.FirstRunCompleted != after.FirstRunCompleted
                    ? after.FirstRunCompleted
                    : latest.FirstRunCompleted,
                OnboardingCompleted = before.OnboardingCompleted
                    != after.OnboardingCompleted
                    ? after.OnboardingCompleted
                    : latest.OnboardingCompleted,
                LastNudgeAt = before.LastNudgeAt != after.LastNudgeAt
                    ? after.LastNudgeAt
                    : latest.LastNudgeAt,
                AppLandedAt = before.AppLandedAt != after.AppLandedAt
                    ? after.AppLandedAt
                    : latest.AppLandedAt,
            };
        }

        async Task WriteComparedAsync(
            string key,
            byte[]? expected,
            byte[] bytes,
            CancellationToken ct)
        {
            // The expected bytes are the ones read before replay, so any write landing since that
            // read makes the compare fail and this throws IOException instead of overwriting it. A
            // null expected is passed through as is, for a record that was absent when read.
            if (await StorageTransaction.TryCompareAndUpdateAsync(
                    storage,
                    new Dictionary<string, byte[]> { [key] = expected! },
                    [new KeyValuePair<string, byte[]>(key, bytes)],
                    ct)
                .ConfigureAwait(false) is false)
            {
                // A competing write wins; the caller sees the failure.
                throw new IOException("Onboarding state changed during persistence.");
            }
        }
    }

    /// <summary>
    /// Shared guard for read-modify-write updates of <see cref="OnboardingState"/>. Every caller
    /// loads then writes the full state record — without this, concurrent updaters could
    /// overwrite each other's changes.
    /// </summary>
    static class OnboardingStateUpdates
    {
        /// <summary>The gate every <see cref="UpdateAsync"/> holds across its load and save.</summary>
        internal static readonly SemaphoreSlim Gate = new(1, 1);

        /// <summary>Loads the record, applies <paramref name="update"/>, and saves the result,
        /// all under <see cref="Gate"/>.</summary>
        internal static async Task<OnboardingState> UpdateAsync(
            this IOnboardingStateStore store,
            Func<OnboardingState, OnboardingState> update,
            CancellationToken ct)
        {
            // This static gate is shared by every store, so two updates never interleave their
            // load and save, even on different store instances.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var current = await store.LoadAsync(ct).ConfigureAwait(false);
                var next = update(current);
                await store.SaveAsync(next, ct).ConfigureAwait(false);
                return next;
            }
            finally
            {
                Gate.Release();
            }
        }
    }

}
