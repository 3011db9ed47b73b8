using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// One consent record per install. Every read-modify-write runs under a single-slot gate so
/// concurrent toggles cannot overwrite each other's changes.
/// </summary>
public sealed class ErrorTelemetryConsent
{
    /// <summary>
    /// Renaming this key makes existing installs find no record and start from defaults.
    /// </summary>
    private const string StorageKey = "error_telemetry_consent.v1";

    public const string ToggleLabel = "Send anonymous error reports automatically";

    public static string HelperText(string appNoun) =>
        $"When something goes wrong, a brief technical summary — including only error types, " +
        $"app version, and OS version — is sent to help us improve the app. " +
        $"No personal information, {appNoun} contents, or user data is ever included.";

    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly IBravelyStorage storage;
    private ConsentRecord? cached;

    internal ErrorTelemetryConsent(IBravelyStorage storage) => this.storage = storage;

    public async Task<bool> IsEnabledAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct).ConfigureAwait(false)).Enabled;

    public async Task<bool> IsOptOutShownAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct).ConfigureAwait(false)).OptOutShown;

    public async Task<bool> IsRegionResolvedAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct).ConfigureAwait(false)).RegionResolved;

    public async Task<bool> IsEuRegionAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct).ConfigureAwait(false)).EuRegion;

    public async Task<bool> IsEuOptInShownAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct).ConfigureAwait(false)).OptInEuShown;

    // Called by whatever determines the user's region.
    // No-op if the region has already been resolved for this install — the first
    // determination wins, since the EU-off-by-default state is meant to persist.
    public async Task ResolveRegionAsync(GeoResult geoResult, CancellationToken ct = default)
    {
        // Check and write share one acquisition of the gate, so two concurrent lookups cannot both
        // resolve the region.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            if (record.RegionResolved) return;

            record.EuRegion = geoResult.Eu;
            record.RegionResolved = true;
            // EU installs start off and clear the note flag, so their first tap on shows the
            // opt-in note.
            if (geoResult.Eu)
            {
                record.Enabled = false;
                record.OptInEuShown = false;
            }
            else
            {
                record.Enabled = true;
            }

            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // Called when the user is about to turn this off. Asks for the
    // "before you turn this off" note until it has been shown; afterwards the request proceeds.
    public async Task<ConsentToggleResult> TryRequestOptOutAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            if (!record.Enabled) return ConsentToggleResult.Updated; // already off.

            if (record.OptOutShown)
            {
                record.Enabled = false;
                await SaveLockedAsync(record, ct).ConfigureAwait(false);
                return ConsentToggleResult.Updated;
            }

            // Nothing is saved here; the state changes only when the user answers through
            // ConfirmOptOutAsync or KeepEnabledAsync.
            return ConsentToggleResult.NeedsOptOutNote;
        }
        finally
        {
            gate.Release();
        }
    }

    // Called when an EU user taps this ON. Once per install, reveals the explicit
    // opt-in note with an "Enable" and a "Not now"; afterwards behaves as a plain, silent toggle.
    public async Task<ConsentToggleResult> TryRequestEuOptInAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            // Non-EU installs get no opt-in note, and this call leaves Enabled unchanged.
            if (!record.EuRegion) return ConsentToggleResult.Updated; // not EU; nothing to gate.

            if (!record.OptInEuShown)
            {
                // The flag is saved before the note appears, so it counts as shown even if the
                // user never answers it.
                record.OptInEuShown = true;
                await SaveLockedAsync(record, ct).ConfigureAwait(false);
                return ConsentToggleResult.NeedsEuOptInNote;
            }

            record.Enabled = true;
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
            return ConsentToggleResult.Updated;
        }
        finally
        {
            gate.Release();
        }
    }

    // "Enable" on the EU opt-in note — the user has explicitly agreed to anonymous
    // error reporting; keep the toggle on.
    public async Task ConfirmEuOptInAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            record.Enabled = true;
            // This is set here too, so a confirm that skipped TryRequestEuOptInAsync still keeps
            // the note from reappearing.
            record.OptInEuShown = true;
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // "Not now" on the EU opt-in note — turn the toggle right back off.
    public async Task DismissEuOptInAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            record.Enabled = false;
            record.OptInEuShown = true; // don't re-nag; the note is a once-per-install opt-in, not a standing prompt.
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // Called when the user confirms turning this off after seeing the opt-out note.
    public async Task ConfirmOptOutAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            record.Enabled = false;
            record.OptOutShown = true;
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // Called when the user declines to turn this off after seeing the note;
    // the note counts as shown and the enabled state is left unchanged.
    public async Task KeepEnabledAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            record.OptOutShown = true;
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Turns reporting on directly, with no note and no region check.
    /// </summary>
    public async Task EnableAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            record.Enabled = true;
            await SaveLockedAsync(record, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<ConsentRecord> LoadAsync(CancellationToken ct)
    {
        // Once loaded, the record is served from memory without the gate; this instance never
        // reads storage again.
        if (cached is not null) return cached;
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cache is checked again inside the gate, since another caller may have loaded it
            // while this one waited.
            return await LoadLockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    // Caller must hold `gate`.
    private async Task<ConsentRecord> LoadLockedAsync(CancellationToken ct)
    {
        if (cached is not null) return cached;

        var data = await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
        // No stored record means consent has never been written for this install.
        if (data is null)
        {
            cached = new ConsentRecord();
            return cached; // not yet created — not a user opt-out.
        }

        try
        {
            var json = System.Text.Encoding.UTF8.GetString(data);
            // A stored JSON literal null deserializes to null and also falls back to a default
            // record.
            cached = JsonSerializer.Deserialize(json, ConsentJsonContext.Default.ConsentRecord)
                     ?? new ConsentRecord();
        }
        catch (JsonException)
        {
            // The default is cached but not written back, so storage keeps the unreadable bytes
            // until the next save.
            cached = new ConsentRecord(); // corrupted — fall back to a fresh default rather than crashing.
        }

        return cached;
    }

    // Caller must hold `gate`.
    private async Task SaveLockedAsync(ConsentRecord record, CancellationToken ct)
    {
        cached = record;
        // The source-generated context lets ConsentRecord be serialized without runtime
        // reflection.
        var json = JsonSerializer.Serialize(record, ConsentJsonContext.Default.ConsentRecord);
        await storage.SetSecretAsync(StorageKey, System.Text.Encoding.UTF8.GetBytes(json), ct)
            .ConfigureAwait(false);
    }
}
