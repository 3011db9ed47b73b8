using System;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// The reusable plan/offer journey telemetry vocabulary and assembler.
    /// Projects declare a <see cref="JourneySteps"/> whitelist and pass typed
    /// step/discriminator/logical-step-id constants.
    ///
    /// Emission contract: every attempted capture first records the values
    /// available at that call site into the private diagnostics source.
    /// Product follows only events for which <see cref="Enabled"/> is true and
    /// <see cref="JourneySteps.IsKnown"/> is true.
    /// The plan/offer steps in <see cref="OfferSteps"/> additionally receive the
    /// immutable presentation-mechanics dictionary
    /// (<see cref="SetOfferSetupContext(string, string, string)"/>);
    /// a caller-supplied property of the same key wins. Unknown steps are
    /// otherwise dropped silently.
    /// Reserved keys (<c>install_id</c>, <c>platform</c>, <c>app_version</c>,
    /// <c>lib_version</c>, <c>client_ts</c>) override any call-site property
    /// of the same key.
    /// </summary>
    public sealed class BravelyJourney
    {
        /// <summary>Legacy marker. Retained for storage compatibility; not authoritative.</summary>
        public const string FirstValueSentinelKey = "first_value_reached.v1";

        /// <summary>Legacy marker. Retained for storage compatibility; not authoritative.</summary>
        public const string AppLandedSentinelKey = "app_landed.v1";

        // update may assign an exact packed claim with SaveForClaimAsync;
        // ordinary SaveAsync remains serially read-modify-write.
        private IOnboardingStateStore? onboardingStateStore;
        private int landedWithoutStore;
        private long captureEpoch;
        internal void BindOnboardingStateStore(IOnboardingStateStore store) => onboardingStateStore = store;
        internal long CaptureEpoch => Interlocked.Read(ref captureEpoch);
        internal bool CanSend(long epoch) => Enabled && CaptureEpoch == epoch;
        internal Func<string>? IntroEligibilityProvider { get; set; }
        internal Action? CaptureDisabled { get; set; }

        public static readonly System.Collections.Generic.IReadOnlySet<string> ReservedProps =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "install_id", "platform", "app_version", "lib_version", "client_ts" };

        public static readonly System.Collections.Generic.IReadOnlySet<string> Discriminators =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "step_id", "index", "from", "to", "choice", "action", "access_state",
          "target_platform", "context", "kind" };

        private static readonly SemaphoreSlim FirstValueGate = new SemaphoreSlim(1, 1);

        public static readonly System.Collections.Generic.IReadOnlySet<string> OfferSteps =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "trial_chooser_shown", "trial_chooser_choice", "offers_shown", "paywall_shown",
          "offers_back", "slot_viewed", "slot_selected", "trial_nudge_shown", "trial_nudge_choice",
          "trial_expiry_chooser_shown", "trial_expiry_choice", "trial_final_wall_shown",
          "checkout_started", "checkout_completed", "checkout_failed", "purchase_completed" };

        // Process-monotonic session generation, never persisted. EndSession makes
        // a delivery racing after read/emit fail its final confirmation.
        internal long SessionEpoch => Interlocked.Read(ref sessionEpoch);
        /// <summary>
        /// A null session skips the session check, so only the capture epoch applies.
        /// </summary>
        internal bool CanDeliver(long epoch, long? session) => CanSend(epoch) && (session is null || SessionEpoch == session.Value);

        internal Action<int>? RowsDropped { get; set; }
        internal Action<SetAsideOutcome, string>? RecordsSetAside { get; set; }

        /// <summary>
        /// Returns null when no observer is set, so set-aside reporting costs nothing in that case.
        /// </summary>
        private Action<SetAsideOutcome>? NoteSetAside(string record)
        {
            var note = RecordsSetAside;
            return note is null ? null : outcome => note(outcome, record);
        }

        /// <summary>
        /// Only the onboarding-state key maps to its own record name. Every other claim key is
        /// reported as claim_sentinel.
        /// </summary>
        private static string ClaimRecordName(string claimKey) =>
            claimKey == "onboarding_state.v1" ? "onboarding_state" : "claim_sentinel";
        private BravelyOnboardingStateStore StoreOver(IBravelyStorage storage) =>
            new(storage) { RecordsSetAside = RecordsSetAside };
        internal Func<ClaimedEvent, Task<bool>>? ClaimCommitter { get; set; }

        // One coordinated delivery turn for an event already decided enabled,
        // known, and assembled: park the message durably, retry the whole
        // backlog in FIFO order for this installation, and persist. A failed
        // send of the current message leaves it parked for the next trigger —
        // one failed send never drops the backlog already parked. The epoch
        // captured before any suspension is rechecked after every await.
        internal async Task DeliverAsync(
            PendingEvent? message, string? bearer, string installId, IBravelyStorage storage,
            long epoch,
            Func<string, PendingEvent, Task<bool>> post, string? bearerAccountId = null,
            long? session = null)
        {
            // The epoch check comes first, so a disabled SDK or an ended session touches neither
            // storage nor the queue.
            if (!CanDeliver(epoch, session)) return;
            // Read the backlog before accepting the new row: a failed/torn load
            // must never become an authoritative empty queue that replaces the file.
            if (!await EnsureQueueLoadedAsync(installId, storage, writing: message != null || pending.Count > 0).ConfigureAwait(false))
            {
                // A row that arrives while the file is unreadable is held only in memory. Nothing
                // is saved here, so the unreadable file is not replaced.
                if (message != null) Enqueue(message);
                // Keep the row in memory for the next successful attempt
                // without overwriting the stored file.
                return;
            }
            // Reloading can await; a disable/clear wins before the incoming row is
            // queued or sent.
            if (!CanDeliver(epoch, session)) return;
            if (message != null) Enqueue(message);
            if (!string.IsNullOrWhiteSpace(bearer))
            {
                var i = 0;
                // A queued row belongs to its emitter's account; delivering it
                // under another account's bearer would attribute A's evidence
                // to B after a bearer change.
                while (i < pending.Count && CanDeliver(epoch, session))
                {
                    var owner = pending[i].AccountId;
                    // Rows owned by another account are skipped, not removed, and stay in place
                    // for a later delivery under their own bearer. Rows with no owner go out under
                    // any bearer.
                    if (owner is not null && !string.Equals(owner, bearerAccountId, StringComparison.Ordinal)) { i++; continue; }
                    // The first failed post stops the turn, so later rows never overtake an
                    // earlier undelivered one.
                    if (!await post(bearer, pending[i]).ConfigureAwait(false)) break;
                    pending.RemoveAt(i);
                    // The queue is saved after every successful post. A crash mid-backlog then
                    // resends at most the row in flight, not the whole prefix.
                    await SavePendingAsync(storage, installId).ConfigureAwait(false);
                }
            }
            // This final save also persists the new row when there is no bearer or the first post
            // failed.
            await SavePendingAsync(storage, installId).ConfigureAwait(false);
        }

        // The cache must never outlive the installation it belongs to, and an
        // unreadable file must not look empty. Reload when the id differs or the
        // store diverged from the last snapshot; report failure if the read
        // throws. writing:true reads through the guarded transaction.
        private async Task<bool> EnsureQueueLoadedAsync(string installId, IBravelyStorage storage, bool writing = false)
        {
            try
            {
                // A file that is present but does not parse, or parses without Rows, is treated as
                // a failure rather than an empty queue.
                byte[]? stored = writing ? await StorageTransaction.GetForWriteAsync(storage, PendingQueueKey, NoteSetAside("journey_queue"), default).ConfigureAwait(false)
                                         : await storage.GetSecretAsync(PendingQueueKey).ConfigureAwait(false);
                if (stored is not null)
                {
                    var probe = JsonSerializer.Deserialize<PendingQueue>(stored);
                    if (probe is null || probe.Rows is null)
                        throw new JsonException("Unreadable journey queue.");
                }
                // A pending clear is retried before anything else. While it still cannot complete,
                // the load reports failure, so no delivery writes over a file that was meant to be
                // cleared.
                if (clearPendingWhenReadable)
                {
                    await RetryPendingClearAsync(storage).ConfigureAwait(false);
                    if (clearPendingWhenReadable) return false;
                    // After a successful clear, the snapshot already describes the disk, so the
                    // comparison below keeps the cache.
                    stored = pendingSnapshot;
                }
                // Any difference from the last read or written image means another writer touched
                // the file, so the cache is invalidated and rebuilt below.
                if (!SecretFileIo.Equal(stored, pendingSnapshot)) loadedInstallId = null;
            }
            catch (Exception) { return false; }
            // Reaching this line with the same install and an unchanged file keeps the in-memory
            // rows as they are.
            if (loadedInstallId == installId) return true;
            try
            {
                // Stored rows are adopted only when they belong to this
                // installation; in-memory rows are appended after them unless
                // an identical row is already held.
                var stored = await storage.GetSecretAsync(PendingQueueKey).ConfigureAwait(false);
                var data = stored is not null ? JsonSerializer.Deserialize<PendingQueue>(stored) : null;
                // In-memory rows are saved aside before the reload, so rows not yet persisted
                // survive it.
                var memory = pending.ToArray();
                pending.Clear();
                // A file written for another install, app or platform is ignored, and the rows
                // left in memory take its place on the next save.
                if (data?.Rows is not null && data.InstallId == installId && data.AppSlug == AppSlug && data.Platform == Platform)
                {
                    // A stored step outside this install's whitelist is dropped,
                    // so a schema change across an upgrade cannot wedge the queue
                    // behind a row that never validates.
                    var filtered = data.Rows.Where(r => JourneySteps.IsKnown(r.Step)).ToList();
                    // For example, 40 valid stored rows report 8 dropped, and the newest 32 are
                    // kept.
                    if (filtered.Count > PendingLimit)
                        RowsDropped?.Invoke(filtered.Count - PendingLimit);
                    pending.AddRange(filtered.TakeLast(PendingLimit));
                }
                // Dedup is byte-exact (step + account + claimed + body), so two
                // distinct rows that merely share a step never collapse into one.
                foreach (var row in memory)
                    if (!pending.Any(held => SameRow(held, row))) Enqueue(row);
                // The snapshot is the raw stored bytes, possibly null, and later saves compare
                // against it.
                pendingSnapshot = stored; loadedInstallId = installId;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Compares every field, including the body bytes.
        private static bool SameRow(PendingEvent left, PendingEvent right) =>
            left.Step == right.Step &&
            left.AccountId == right.AccountId &&
            left.Claimed == right.Claimed &&
            left.Body.AsSpan().SequenceEqual(right.Body);

        private void Enqueue(PendingEvent message)
        {
            pending.Add(message);
            // Up to PendingLimit rows are kept. Only an overflow triggers a drop.
            if (pending.Count <= PendingLimit) return;
            // Bounded: a forever-blocked delivery must not grow the file without
            // limit. The oldest unclaimed row is dropped first; only when every
            // row is claimed does the oldest row go.
            int i = pending.FindIndex(row => !row.Claimed);
            pending.RemoveAt(i < 0 ? 0 : i);
            RowsDropped?.Invoke(1);
        }

        // Every mutation of the durable image goes through a guarded
        // compare-and-update: an unguarded write could overwrite a newer disk
        // image.
        private async Task SavePendingAsync(IBravelyStorage storage, string installId)
        {
            // An empty queue serializes to null, which removes the file instead of writing an
            // empty list.
            var bytes = pending.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(new PendingQueue(AppSlug, Platform, installId, pending));
            try
            {
                var before = await storage.GetSecretAsync(PendingQueueKey).ConfigureAwait(false);
                // If disk no longer matches the snapshot, nothing is written. Invalidating the
                // cache makes the next load merge the newer disk image with memory.
                if (!SecretFileIo.Equal(before, pendingSnapshot)) loadedInstallId = null;
                else if ((before != null || bytes != null) && !await StorageTransaction.TryCompareAndUpdateAsync(
                    storage, new Dictionary<string, byte[]?> { [PendingQueueKey] = before }, [new KeyValuePair<string, byte[]?>(PendingQueueKey, bytes)]).ConfigureAwait(false)) { }
                else pendingSnapshot = bytes;
            }
            catch (Exception) { /* retain memory; next attempt re-persists */ }
        }

        internal async Task ClearPendingAsync(IBravelyStorage storage, bool keepClaimed = false)
        {
            // With keepClaimed, only claimed rows survive in memory. Without it, every row is
            // removed.
            pending.RemoveAll(row => !keepClaimed || !row.Claimed);
            // keepClaimed survives only if every clear still pending also asked for it. A pending
            // full clear followed by a keep-claimed clear stays a full clear.
            clearKeepsClaimed = keepClaimed && (!clearPendingWhenReadable || clearKeepsClaimed);
            // The flag is set before the attempt, so a failed or unavailable attempt is retried by
            // the next queue load.
            clearPendingWhenReadable = true; await RetryPendingClearAsync(storage).ConfigureAwait(false);
        }

        private async Task RetryPendingClearAsync(IBravelyStorage storage)
        {
            try
            {
                var current = await storage.ReadSecretAsync(PendingQueueKey).ConfigureAwait(false);
                // Unavailable storage leaves the clear pending. A missing file reads as Value
                // null, which counts as already cleared.
                if (current.Status == StorageReadStatus.Unavailable) return;
                byte[]? next = null;
                if (current.Value is not null)
                {
                    var data = JsonSerializer.Deserialize<PendingQueue>(current.Value);
                    // An unparsable file leaves the clear pending instead of deleting data it
                    // cannot interpret.
                    if (data?.Rows is null) return;
                    if (clearKeepsClaimed)
                    {
                        // Claimed rows are kept only while their step is still whitelisted, which
                        // matches the filter used on load.
                        var rows = data.Rows.Where(row => row.Claimed && JourneySteps.IsKnown(row.Step)).ToList();
                        next = rows.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(data with { Rows = rows });
                    }
                    // Nothing is written when the file already equals the target image. A lost
                    // compare-and-update leaves the clear pending.
                    if (!SecretFileIo.Equal(current.Value, next) && !await StorageTransaction.TryCompareAndUpdateAsync(storage, new Dictionary<string, byte[]?> { [PendingQueueKey] = current.Value }, [new KeyValuePair<string, byte[]?>(PendingQueueKey, next)]).ConfigureAwait(false)) return;
                }
                // The cache is invalidated so the next load merges the rewritten file with memory.
                pendingSnapshot = next; loadedInstallId = null; clearPendingWhenReadable = false; clearKeepsClaimed = false;
            }
            catch (Exception) { /* next attempt retries */ }
        }

        // Invalidates telemetry already spliced into bearer material.
        internal void EndSession() => Interlocked.Increment(ref sessionEpoch);

        // Move an exact claim and its retained row together in one guarded
        // transaction. Failure restores rather than reporting a success the
        // caller could retire its evidence against.
        internal async Task<bool> CommitClaimedRowAsync(ClaimedEvent claim, PendingEvent row, string installId, IBravelyStorage storage)
        {
            // A claim captured under an older consent epoch is refused before any storage access.
            if (!CanSend(claim.ConsentEpoch)) return false;
            // Serialize with retained-queue persistence so a claim atomically
            // owns the current file (including any parked backlog), never only
            // the in-memory rows beside a newer same-key write.
            if (!await EnsureQueueLoadedAsync(installId, storage, writing: true).ConfigureAwait(false)) return false;
            // before is the queue image this instance last read or wrote. The transaction below
            // expects the file to still equal it, so a write from elsewhere since the load fails
            // the commit instead of being overwritten.
            var before = pendingSnapshot; byte[]? queued = null; byte[]? stored = null;
            try
            {
                // The claim key is read through the guarded transaction so that the claim decision
                // and the compare-and-update below check the same bytes.
                stored = await StorageTransaction.GetForWriteAsync(storage, claim.ClaimKey, NoteSetAside(ClaimRecordName(claim.ClaimKey)), default).ConfigureAwait(false);
                // A null result means the claim function refuses, for example because a claim is
                // already stored. No write is made in that case and the caller gets false.
                var claimed = claim.Claim(stored);
                if (claimed is null) return false;
                var rows = pending.ToList();
                // At most one claimed row per step is kept. If a claimed row for this step is
                // already held, the queue is rewritten unchanged and only the claim key moves.
                if (!rows.Any(held => held.Claimed && held.Step == row.Step))
                {
                    rows.Add(row);
                    // Only an unclaimed row is dropped to make room, so claimed evidence survives.
                    // For example, 32 held rows plus this one give 33, and the oldest unclaimed
                    // row goes.
                    var drop = rows.Count > PendingLimit ? rows.FindIndex(held => !held.Claimed) : -1;
                    if (drop >= 0) { rows.RemoveAt(drop); RowsDropped?.Invoke(1); }
                }
                queued = JsonSerializer.SerializeToUtf8Bytes(new PendingQueue(AppSlug, Platform, installId, rows));
                // The queue and the claim are compared against their read images and written in
                // one transaction. A mismatch on either key writes neither, and clearing
                // loadedInstallId forces a reload next time.
                if (!await StorageTransaction.TryCompareAndUpdateAsync(storage,
                    new Dictionary<string, byte[]?> { [PendingQueueKey] = before, [claim.ClaimKey] = stored },
                    [new(PendingQueueKey, queued), new(claim.ClaimKey, claimed)]).ConfigureAwait(false))
                { loadedInstallId = null; return false; }
                // Memory is updated only after the durable write succeeds, so pending and
                // pendingSnapshot always describe the same file.
                pending.Clear(); pending.AddRange(rows); pendingSnapshot = queued;
                if (CanSend(claim.ConsentEpoch)) return true;
                // An SDK disable/force-off won after the transaction began but
                // before its commit completed. Do NOT return success: restore
                // and report failure.
                var withoutRow = pending.Where(held => !ReferenceEquals(held, row)).ToList();
                // An empty remainder maps to null, which removes the file, the same convention
                // SavePendingAsync uses.
                var restored = withoutRow.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(new PendingQueue(AppSlug, Platform, installId, withoutRow));
                // The restore expects the exact images just written. If another writer has changed
                // either key since, nothing is restored and the method still returns false.
                if (await StorageTransaction.TryCompareAndUpdateAsync(storage,
                        new Dictionary<string, byte[]?> { [PendingQueueKey] = queued, [claim.ClaimKey] = claimed },
                        [new(PendingQueueKey, restored), new(claim.ClaimKey, stored)]).ConfigureAwait(false))
                { pending.Clear(); pending.AddRange(withoutRow); pendingSnapshot = restored; }
                return false;
            }
            catch (Exception)
            {
                // Restore the queue only if the claim is still unwritten and the
                // queue still holds our post-write image.
                if (queued != null) try
                {
                    // Both keys are checked first. If the claim reached storage, the queue is left
                    // holding the row, so the claim is never stranded without its event.
                    if (SecretFileIo.Equal(await storage.GetSecretAsync(claim.ClaimKey).ConfigureAwait(false), stored) &&
                        SecretFileIo.Equal(await storage.GetSecretAsync(PendingQueueKey).ConfigureAwait(false), queued))
                        await StorageTransaction.TryCompareAndUpdateAsync(storage,
                            new Dictionary<string, byte[]?> { [PendingQueueKey] = queued, [claim.ClaimKey] = stored },
                            [new KeyValuePair<string, byte[]?>(PendingQueueKey, before)]).ConfigureAwait(false);
                }
                catch (Exception) { /* torn; the next load retries safely */ }
                loadedInstallId = null; return false;
            }
        }

        // Lock-free enable flag; toggling it advances the capture epoch.
        private int enabled = 1;

        private readonly List<PendingEvent> pending = [];
        internal TimeSpan CoordinationTimeout { get; set; } = TimeSpan.FromSeconds(30);

        // Off-product trail; attempted captures always record here first.
        internal global::BravelyAccount.Diagnostics.BravelyDiagnostics DiagnosticsTrail { get; set; } =
            global::BravelyAccount.Diagnostics.BravelyDiagnostics.Shared;

        // The immutable presentation-mechanics dictionary the journey decorates
        // the plan/offer steps with. Updated whole, read under the lock so a
        // worker thread never observes a half-written context or torn reference.
        private readonly object offerSetupContextLock = new();
        private IReadOnlyDictionary<string, object?> offerSetupContext =
            new Dictionary<string, object?>();

        /// <param name="sink">Product transport; a null sink falls back to a no-op sink.</param>
        /// <param name="appSlug">Project slug; not validated here.</param>
        /// <param name="platform">Platform literal; logical step ids remain shared.</param>
        /// <param name="appVersion">Host app version, e.g. <c>1.4.0</c>; empty when unknown.</param>
        /// <param name="libVersion">This package's version.</param>
        /// <param name="installId">Install id for attribution; null/empty omits the prop.</param>
        public BravelyJourney(
            IJourneySink sink,
            string appSlug,
            string platform,
            string appVersion,
            string libVersion,
            string? installId,
            TimeProvider? clock = null)
        {
            this.sink = sink ?? NullJourneySink.Instance;
            this.clock = clock ?? TimeProvider.System;
            AppSlug = appSlug ?? string.Empty;
            Platform = platform ?? string.Empty;
            AppVersion = appVersion ?? string.Empty;
            LibVersion = libVersion ?? string.Empty;
            InstallId = installId;
        }

        /// <summary>
        /// Replace the transport. Null reverts to the host sink.
        /// <b>Swap only before <see cref="Emit"/> is reachable.</b>
        /// </summary>
        public IJourneySink? SinkOverride { get; set; }

        public string AppSlug { get; }
        public string Platform { get; }
        public string AppVersion { get; }
        public string LibVersion { get; }

        /// <summary>
        /// Mutable so a host can set it after the SDK initializes; non-empty
        /// adds <c>install_id</c> to every event.
        /// </summary>
        public string? InstallId { get; set; }

        /// <summary>
        /// Capture the event if Telemetry is enabled and the step is
        /// whitelisted; otherwise do nothing. Sink failures are contained.
        /// </summary>
        public void Emit(string step, IReadOnlyDictionary<string, object?>? props = null)
        {
            DiagnosticsTrail.RecordLibraryEvent(step, props);
            // The diagnostics trail is written before the enabled and whitelist check, so it also
            // logs events that product telemetry drops.
            if (!Enabled || !JourneySteps.IsKnown(step)) return;
            var payload = BuildPayload(step, props);
            try
            {
                (SinkOverride ?? sink).Capture(step, payload);
            }
            catch { /* contained */ }
        }

        /// <summary>
        /// Set this install's immutable presentation-mechanics context,
        /// decorating every later plan/offer step.
        /// <paramref name="experiment"/> and <paramref name="arm"/> are added only
        /// when both are present. The caller guarantees the values are already
        /// bounded — no sanitizer runs here.
        /// </summary>
        /// <param name="setup">Offer presentation setup id, e.g. <c>bravely_compare_v3</c>; non-empty.</param>
        /// <param name="experiment">Experiment config id; pairs with <paramref name="arm"/>, or pass both null.</param>
        /// <param name="arm">Experiment design arm; pairs with <paramref name="experiment"/>, or pass both null.</param>
        public void SetOfferSetupContext(string setup, string? experiment, string? arm)
        {
            var next = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["offer_setup"] = setup,
            };
            // The experiment and arm are added only as a pair. If either is null, both are
            // omitted.
            if (experiment != null && arm != null)
            {
                next["offer_exp"] = experiment;
                next["offer_arm"] = arm;
            }
            // A new dictionary is swapped in whole and never mutated afterwards, so readers hold a
            // stable snapshot.
            lock (offerSetupContextLock) offerSetupContext = next;
        }

        /// <summary>Drop the offer setup context back to empty.</summary>
        public void ClearOfferSetupContext()
        {
            lock (offerSetupContextLock) offerSetupContext = new Dictionary<string, object?>();
        }

        /// <summary>
        /// The current immutable offer-step context snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, object?> OfferSetupContext
        {
            get { lock (offerSetupContextLock) return offerSetupContext; }
        }

        /// <summary>
        /// Emit <c>slot_selected</c> for a resolved card with its
        /// <see cref="Offer.ResolvedOfferCard.JourneyProperties"/>.
        /// </summary>
        public void EmitSlotSelected(Offer.ResolvedOfferCard card)
        {
            ArgumentNullException.ThrowIfNull(card);
            Emit("slot_selected", card.JourneyProperties);
        }

        /// <summary>
        /// Emit <c>slot_selected</c> for a raw copy row
        /// (the low-level <see cref="Offer.OfferSlotCopy"/> path): the logical
        /// <c>slot</c>, card/product/grant, and plan when those values exist.
        /// </summary>
        public void EmitSlotSelected(Offer.OfferSlotCopy copy)
        {
            ArgumentNullException.ThrowIfNull(copy);
            var props = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["slot"] = copy.Slot.TelemetryValue(),
            };
            if (copy.CardId is { } cardId) props["offer_card"] = cardId;
            if (copy.OfferProduct is { } offerProduct) props["offer_product"] = offerProduct;
            if (copy.OfferGrant is { } offerGrant) props["offer_grant"] = offerGrant;
            if (copy.OfferPlan is { } offerPlan) props["plan"] = offerPlan;
            Emit("slot_selected", props);
        }

        /// <summary>
        /// Emit <c>slot_viewed</c> for a resolved card with its
        /// <see cref="Offer.ResolvedOfferCard.JourneyProperties"/>.
        /// </summary>
        public void EmitSlotViewed(Offer.ResolvedOfferCard card)
        {
            ArgumentNullException.ThrowIfNull(card);
            Emit("slot_viewed", card.JourneyProperties);
        }

        private Dictionary<string, object?> BuildPayload(
            string step,
            IReadOnlyDictionary<string, object?>? props)
        {
            // OrdinalIgnoreCase would collapse case-distinct caller keys; only
            // exact keys are replaced below.
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal);

            if (props != null)
            {
                foreach (var (key, value) in props)
                {
                    // Reserved keys from the caller are discarded here and written from instance
                    // state below. Empty keys are dropped.
                    if (!string.IsNullOrEmpty(key) && !ReservedProps.Contains(key)) payload[key] = value;
                }
            }

            // Context never replaces a call-site key.
            if (OfferSteps.Contains(step))
            {
                foreach (var (key, value) in OfferSetupContext)
                {
                    // Context keys never override caller keys. For example, a call-site
                    // offer_setup of "a" beats a context value of "b".
                    if (!payload.ContainsKey(key)) payload[key] = value;
                }
            }
            // Reserved keys are set last so they win over everything. install_id is omitted
            // entirely when InstallId is null or empty.
            payload["platform"] = Platform;
            payload["app_version"] = AppVersion;
            payload["lib_version"] = LibVersion;
            // The round-trip "O" format keeps the UTC offset and fractional seconds.
            payload["client_ts"] = clock.GetUtcNow().ToString("O");
            // The caller's intro_eligibility wins. Otherwise the provider is used, and "unknown"
            // is used when there is no provider or it returns null.
            if (step is "offers_shown" or "paywall_shown" or "trial_final_wall_shown"
                && !payload.ContainsKey("intro_eligibility"))
                payload["intro_eligibility"] = IntroEligibilityProvider?.Invoke() ?? "unknown";
            if (!string.IsNullOrEmpty(InstallId)) payload["install_id"] = InstallId;

            return payload;
        }

        // Bounded await: a committer that never returns cannot hang a landing.
        private async Task<bool> CommitClaimAsync(Func<ClaimedEvent, Task<bool>> committer, ClaimedEvent claim, CancellationToken ct)
        {
            Task<bool> task;
            try { task = committer(claim); } catch (Exception) { return false; }
            // A timeout returns false but does not cancel the committer's task, which may still
            // complete later. Cancellation through ct propagates as OperationCanceledException.
            try { return await task.WaitAsync(CoordinationTimeout, ct).ConfigureAwait(false); }
            catch (TimeoutException) { return false; }
        }

        /// <summary>
        /// Props-array overload for hosts that prefer
        /// <c>Emit("x", ("plan", p), ("index", i))</c> over a dictionary.
        /// Identical semantics; null and empty props behave as absent.
        /// </summary>
        public void Emit(string step, params (string Key, object? Value)[]? props)
        {
            if (props is null || props.Length == 0)
            {
                Emit(step);
                return;
            }

            // A later duplicate key overwrites an earlier one, so ("a",1),("a",2) sends a=2. Empty
            // keys are skipped.
            var dict = new Dictionary<string, object?>(props.Length, StringComparer.Ordinal);
            foreach (var (key, value) in props)
            {
                if (!string.IsNullOrEmpty(key)) dict[key] = value;
            }

            Emit(step, dict);
        }

        // ---- Typed high-level emitter methods -------------------------------
        // A declared method per logical step id, each mapping onto Emit with
        // whitelisted, bounded props.

        /// <summary>
        /// <c>welcome_shown</c>. The welcome canvas actually appeared over the
        /// host.
        /// </summary>
        public void EmitWelcomeShown() => Emit("welcome_shown");

        /// <summary>
        /// <c>login_screen_shown</c>. Not guarded by a once-only marker: the
        /// login canvas may legitimately be shown more than once.
        /// </summary>
        public void EmitLoginScreenShown() => Emit("login_screen_shown");

        /// <summary>
        /// <c>sign_in_completed</c>. Caller attests provider and, optionally,
        /// new-vs-returning.
        /// </summary>
        public void EmitSignInCompleted(
            string? provider,
            bool? isNewUser = null) =>
            Emit("sign_in_completed",
                ("provider", provider),
                ("is_new_user", isNewUser));

        /// <summary>
        /// <c>trial_started</c>.
        /// </summary>
        public void EmitTrialStarted(string? kind) =>
            Emit("trial_started", ("kind", kind));

        /// <summary>
        /// <c>trial_chooser_shown</c>. Caller attests whether "Try it now"
        /// was visible on the screen.
        /// </summary>
        public void EmitTrialChooserShown(bool tryNowVisible) =>
            Emit("trial_chooser_shown",
                ("try_now_visible", tryNowVisible));

        /// <summary>
        /// <c>trial_chooser_choice</c>.
        /// </summary>
        public void EmitTrialChooserChoice(TrialChooserChoice choice) =>
            Emit("trial_chooser_choice", ("choice", ChoiceWireValue(choice)));

        // Internal (not private) so the determinism of the wire strings is
        // unit-testable without capturing an event.
        internal static string ChoiceWireValue(TrialChooserChoice choice) => choice switch
        {
            TrialChooserChoice.TryNow => "try_now",
            TrialChooserChoice.SeeOffers => "see_offers",
            TrialChooserChoice.ClaimGift => "claim_gift",
            _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, "Unknown trial-chooser choice.")
        };

        /// <summary>
        /// <c>offers_shown</c>. Sugar over the two-argument overload with no
        /// properties.
        /// </summary>
        public void EmitOffersShown(OffersOrigin origin) =>
            EmitOffersShown(origin, (IReadOnlyDictionary<string, object?>?)null);

        /// <summary>
        /// <c>offers_shown</c> with explicit additional properties (for example
        /// <c>plan_group="promo"</c> for promo-focused impressions). Additional
        /// properties can never replace the wire <c>from</c> value.
        /// </summary>
        public void EmitOffersShown(OffersOrigin origin, IReadOnlyDictionary<string, object?>? properties)
        {
            var fields = ImpressionProperties(origin, properties);
            Emit("offers_shown", fields);
            // Compatibility event for existing dashboards.
            Emit("paywall_shown", fields);
        }

        private static IReadOnlyDictionary<string, object?> ImpressionProperties(
            OffersOrigin origin,
            IReadOnlyDictionary<string, object?>? properties)
        {
            // Exact keys only; Ordinal treats case-distinct snake_case keys as
            // distinct instead of silently colliding two maintained values.
            var props = properties is null
                ? new Dictionary<string, object?>()
                : new Dictionary<string, object?>(properties, StringComparer.Ordinal);
            // from is assigned after the caller's properties are copied, so a caller-supplied from
            // is always replaced.
            props["from"] = origin.WireValue();
            return props;
        }

        /// <summary>
        /// <c>offers_back</c>. A no-op for an origin that has no back target.
        /// </summary>
        /// <param name="origin">
        /// Explicit origin rather than instance state, by contract: the
        /// journey object is shared across a host's screens, so state here
        /// would attribute one screen's paywall to another.
        /// </param>
        public void EmitOffersBack(OffersOrigin origin)
        {
            var to = origin.BackTarget();
            // A null back target suppresses the event entirely.
            if (to is null) return;
            Emit("offers_back", ("to", to));
        }

        /// <summary>
        /// <c>slot_viewed</c>.
        /// </summary>
        public void EmitSlotViewed(OfferSlot slot) =>
            Emit("slot_viewed", ("slot", slot.TelemetryValue()));

        /// <summary>
        /// <c>slot_selected</c>.
        /// </summary>
        public void EmitSlotSelected(OfferSlot slot) =>
            Emit("slot_selected", ("slot", slot.TelemetryValue()));

        internal Action<TimeSpan, TimeSpan>? TrialNudgeShownSideEffect { get; set; }

        public bool Enabled
        {
            get => Volatile.Read(ref enabled) != 0;
            set
            {
                // Only a real change advances the epoch. Setting the same value again leaves
                // in-flight work valid, and CaptureDisabled fires only on a change from on to off.
                if (Interlocked.Exchange(ref enabled, value ? 1 : 0) != (value ? 1 : 0))
                {
                    // Every delivery and claim compares against the epoch it captured, so toggling
                    // the flag in either direction invalidates them.
                    Interlocked.Increment(ref captureEpoch);
                    if (!value) CaptureDisabled?.Invoke();
                }
            }
        }

        /// <summary>
        /// <c>trial_nudge_shown</c>. The <see cref="TimeSpan"/> inputs are
        /// truncated to whole hours via <see cref="Math.Floor(double)"/>.
        /// </summary>
        public void EmitTrialNudgeShown(TimeSpan trialAge, TimeSpan remaining)
        {
            // This early return also skips TrialNudgeShownSideEffect when telemetry is off.
            if (!Enabled) return;
            Emit("trial_nudge_shown",
                ("hours_in", (int)Math.Floor(trialAge.TotalHours)),
                ("hours_left", (int)Math.Floor(remaining.TotalHours)));
            TrialNudgeShownSideEffect?.Invoke(trialAge, remaining);
        }

        /// <summary>
        /// <c>trial_nudge_choice</c>.
        /// </summary>
        public void EmitTrialNudgeChoice(TrialNudgeChoice choice) =>
            Emit("trial_nudge_choice",
                ("choice", choice == TrialNudgeChoice.KeepTrying ? "keep_trying" : "plans"));

        /// <summary>
        /// <c>trial_expiry_chooser_shown</c>.
        /// </summary>
        public void EmitTrialExpiryChooserShown() => Emit("trial_expiry_chooser_shown");

        /// <summary>
        /// <c>trial_expiry_choice</c>.
        /// </summary>
        public void EmitTrialExpiryChoice(TrialExpiryChoice choice) =>
            Emit("trial_expiry_choice",
                ("choice", choice == TrialExpiryChoice.Extend ? "extend" : "see_offers"));

        /// <summary>
        /// <c>trial_final_wall_shown</c>.
        /// </summary>
        public void EmitTrialFinalWallShown()
        {
            EmitTrialFinalWallShown(null);
        }

        public void EmitTrialFinalWallShown(IReadOnlyDictionary<string, object?>? properties)
        {
            var fields = ImpressionProperties(OffersOrigin.Final, properties);
            Emit("trial_final_wall_shown", fields);
            // Compatibility event for existing dashboards.
            Emit("paywall_shown", fields);
        }

        /// <summary>
        /// Emit <c>app_landed</c> once, claiming the landing on the stored
        /// onboarding state when a store is bound, otherwise once per process.
        /// </summary>
        /// <param name="access">The composed access state of the landing.</param>
        public void EmitAppLanded(AccessState access) => TryEmitAppLandedAsync(access, CancellationToken.None);

        internal Task<bool> TryEmitAppLandedAsync(AccessState access, CancellationToken ct)
        {
            var configuredStore = onboardingStateStore;
            if (configuredStore is not null) return TryEmitAppLandedCoreAsync(access, configuredStore, ct);
            // Without a store, the landing is claimed once per process by the first enabled
            // caller. Exchange lets exactly one concurrent caller win.
            if (!Enabled || Interlocked.Exchange(ref landedWithoutStore, 1) != 0) return Task.FromResult(false);
            Emit("app_landed", ("access_state", access.WireValue));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Explicit store-aware landing. Reads the stored onboarding state
        /// (through a BravelyOnboardingStateStore over the given storage when no
        /// store is bound) so a landing already recorded there is not emitted
        /// again.
        /// </summary>
        public Task<bool> TryEmitAppLandedAsync(AccessState access, IBravelyStorage storage, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(storage);
            return TryEmitAppLandedCoreAsync(access, onboardingStateStore ?? StoreOver(storage), ct);
        }

        private async Task<bool> TryEmitAppLandedCoreAsync(AccessState access, IOnboardingStateStore store, CancellationToken ct)
        {
            if (!Enabled) return false;
            var epoch = CaptureEpoch;
            // The committed-claim path is taken only for the built-in store with no SinkOverride
            // and a bound committer. Otherwise the landing is emitted directly after a save.
            if (store is BravelyOnboardingStateStore && SinkOverride is null && ClaimCommitter is { } claim)
            {
                // The landing time is captured once, so the payload's client_ts and the stored
                // claim come from close but separate clock reads.
                var landedAt = clock.GetUtcNow();
                var landed = new Dictionary<string, object?>(StringComparer.Ordinal) { ["access_state"] = access.WireValue };
                var committed = await CommitClaimAsync(claim, new ClaimedEvent(
                    "app_landed", BuildPayload("app_landed", landed), "onboarding_state.v1",
                    stored => BravelyOnboardingStateStore.ClaimLandingBytes(stored, landedAt), epoch), ct).ConfigureAwait(false);
                // The diagnostics trail records only a committed landing on this path. A refused
                // claim leaves no trace here.
                if (committed) DiagnosticsTrail.RecordLibraryEvent("app_landed", landed);
                return committed;
            }
            // A gate timeout is a refusal with nothing claimed. Cancellation while waiting throws
            // before the gate is held, so the finally never releases a gate that was not taken.
            if (!await OnboardingStateUpdates.Gate.WaitAsync(CoordinationTimeout, ct).ConfigureAwait(false)) return false;
            try
            {
                if (!CanSend(epoch)) return false;
                // The built-in store reads through its claim path so the decision sees the same
                // image that SaveForClaimAsync will replace.
                var state = store is BravelyOnboardingStateStore owner ? await owner.LoadForClaimAsync(ct).ConfigureAwait(false)
                    : await store.LoadAsync(ct).ConfigureAwait(false);
                // An existing landing time means the landing was already claimed. Returning false
                // keeps app_landed to at most once per stored state.
                if (state.AppLandedAt is not null || !CanSend(epoch)) return false;
                var claimed = state with { AppLandedAt = clock.GetUtcNow() };
                // The save ignores ct, so a cancellation after the decision cannot leave the claim
                // half-written.
                if (store is BravelyOnboardingStateStore claimStore)
                    await claimStore.SaveForClaimAsync(claimed, CancellationToken.None).ConfigureAwait(false);
                else
                    await store.SaveAsync(claimed, CancellationToken.None).ConfigureAwait(false);
                // A save that won the commit race with SDK disable/force-off
                // must not be reported as success while no event is emitted:
                // hand the claim back.
                if (!CanSend(epoch))
                {
                    // The state read before the claim is written back, which clears AppLandedAt
                    // again so a later enabled landing can claim it.
                    if (store is BravelyOnboardingStateStore returnStore)
                        await returnStore.SaveForClaimAsync(state, CancellationToken.None).ConfigureAwait(false);
                    else
                        await store.SaveAsync(state, CancellationToken.None).ConfigureAwait(false);
                    return false;
                }
                Emit("app_landed", ("access_state", access.WireValue));
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
            finally { OnboardingStateUpdates.Gate.Release(); }
        }

        /// <summary>
        /// Clear the landing claim, the first-value marker and the legacy
        /// landing marker, so the next landing and first value are emitted
        /// again.
        /// </summary>
        public async Task ResetClaimOnceAsync(IBravelyStorage storage, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(storage);
            // The same gate as the first-value claim is used, so a reset cannot interleave with a
            // first-value claim in progress.
            if (!await FirstValueGate.WaitAsync(CoordinationTimeout, ct).ConfigureAwait(false)) return;
            try
            {
                await OnboardingStateUpdates.UpdateAsync(onboardingStateStore ?? StoreOver(storage),
                    state => state with { AppLandedAt = null }, ct).ConfigureAwait(false);
                await storage.GetSecretAsync(FirstValueSentinelKey, ct).ConfigureAwait(false);
                await storage.RemoveSecretAsync(FirstValueSentinelKey, ct).ConfigureAwait(false);
                // Legacy mirror cleared in the same gate scope.
                await storage.GetSecretAsync(AppLandedSentinelKey, ct).ConfigureAwait(false);
                await storage.RemoveSecretAsync(AppLandedSentinelKey, ct).ConfigureAwait(false);
                // Resetting the counter re-arms the once-per-process landing used when no store is
                // bound.
                Interlocked.Exchange(ref landedWithoutStore, 0);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* benign: next launch re-emits or skips */ }
            finally { FirstValueGate.Release(); }
        }

        /// <summary>
        /// <c>download_email_requested</c>. <paramref name="context"/> is
        /// caller-owned bounded identifier-safe context.
        /// The two-argument overload uses an unspecified desktop platform.
        /// </summary>
        public void EmitDownloadEmailRequested(CrossDeviceTarget target, string context) =>
            EmitDownloadEmailRequested(target, context, DesktopPlatform.Unspecified);

        public void EmitDownloadEmailRequested(CrossDeviceTarget target, string context, DesktopPlatform desktop) =>
            Emit("download_email_requested",
                ("target_platform", target == CrossDeviceTarget.Mobile
                    ? "mobile"
                    : desktop.TargetPlatformValue()),
                ("context", context));

        /// <summary>
        /// <c>first_value_reached</c> — once per install, guarded on
        /// <see cref="FirstValueSentinelKey"/>. <paramref name="action"/>
        /// (<c>record</c> | <c>reservation</c>) distinguishes a real save from
        /// a reservation so the funnel can decide which counts.
        /// Returns whether this call won the claim.
        /// </summary>
        public async Task<bool> TryEmitFirstValueAsync(string action, IBravelyStorage storage, CancellationToken ct = default)
        {
            // A null, empty or whitespace action throws before the enabled check, even when
            // telemetry is off.
            ArgumentException.ThrowIfNullOrWhiteSpace(action);
            ArgumentNullException.ThrowIfNull(storage);
            if (!Enabled) return false;
            var epoch = CaptureEpoch;
            if (SinkOverride is null && ClaimCommitter is { } claim)
            {
                var stamp = Encoding.UTF8.GetBytes(clock.GetUtcNow().ToString("O"));
                var reached = new Dictionary<string, object?>(StringComparer.Ordinal) { ["action"] = action };
                var committed = await CommitClaimAsync(claim, new ClaimedEvent(
                    "first_value_reached", BuildPayload("first_value_reached", reached), FirstValueSentinelKey,
                    stored => stored is not null ? null : stamp, epoch), ct).ConfigureAwait(false);
                if (committed) DiagnosticsTrail.RecordLibraryEvent("first_value_reached", reached);
                return committed;
            }
            // Gate before the marker check + claim write. Timeout is a denial;
            // cancellation unwinds. Failed/timed-out callers claim nothing.
            if (!await FirstValueGate.WaitAsync(CoordinationTimeout, ct).ConfigureAwait(false)) return false;
            try
            {
                if (!CanSend(epoch)) return false;
                // The claim decision must see a concurrent writer's sentinel, so
                // it goes through the guarded transaction read.
                if (await StorageTransaction.GetForWriteAsync(storage, FirstValueSentinelKey, NoteSetAside("claim_sentinel"), ct).ConfigureAwait(false) != null) return false;
                // The epoch is rechecked after every await, since a disable may land during the
                // read.
                if (!CanSend(epoch)) return false;
                var stamp = Encoding.UTF8.GetBytes(clock.GetUtcNow().ToString("O"));
                // The sentinel write ignores ct, so cancellation cannot tear the claim after the
                // decision.
                await storage.SetSecretAsync(FirstValueSentinelKey, stamp, CancellationToken.None).ConfigureAwait(false);
                // A disable that arrived during the write removes the sentinel again, so the next
                // enabled call can claim first value.
                if (!CanSend(epoch)) { await storage.RemoveSecretAsync(FirstValueSentinelKey, CancellationToken.None).ConfigureAwait(false); return false; }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
            finally { FirstValueGate.Release(); }
            // Emit runs outside the gate. The claim is already durable, and Emit checks Enabled
            // again on its own.
            Emit("first_value_reached", ("action", action));
            return true;
        }

        internal sealed record PendingEvent(
            string Step,
            byte[] Body,
            // The emitter's account, absent for anonymous-phase rows. Rows of
            // different accounts are delivered only under their own account's
            // bearer, in queue order.
            string? AccountId = null,
            bool Claimed = false);

        /// <summary>
        /// This bound applies both to loading from storage and to adding new rows.
        /// </summary>
        private const int PendingLimit = 32;

        private sealed record PendingQueue(
            string AppSlug,
            string Platform,
            string InstallId,
            List<PendingEvent> Rows);

        // The install-scoped queue file.
        internal const string PendingQueueKey = "journey_pending.v1";
        private string? loadedInstallId;
        private byte[]? pendingSnapshot;
        private bool clearPendingWhenReadable;
        private bool clearKeepsClaimed;
        private long sessionEpoch;
        private readonly IJourneySink sink;
        private readonly TimeProvider clock;

        internal sealed record ClaimedEvent(
            string Step,
            IReadOnlyDictionary<string, object?> Payload,
            string ClaimKey,
            Func<byte[]?, byte[]?> Claim,
            long ConsentEpoch);
    }
}
