using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalTags.Services.PayFirst;

/// <summary>
/// Persists the X-Account-Claim token between a pay-first checkout handoff
/// and the server-side claim that finally entitles this install instance.
///
/// Deliberately a SEPARATE file from ClaimStateStore: that one holds the
/// X-Account-Device bearer credential, and a claim token must not replace it.
/// This file is restricted to owner read/write on Linux and macOS.
/// </summary>
public sealed class PendingClaimStore
{
    // ── Persistent fields ────────────────────────────────────────────────────

    public string? PendingClaimToken { get; set; }
    public string? PendingProvisionalId { get; set; }

    /// <summary>
    /// Derived from the token, so it is never written to the file.
    /// </summary>
    [JsonIgnore]
    public bool HasPendingPurchase => !string.IsNullOrEmpty(PendingClaimToken);

    // ── Persistence ──────────────────────────────────────────────────────────

    private static string FilePath => Path.Combine(Constants.ConfigDir, "payfirst-onboarding.json");

    /// <summary>
    /// Null members are omitted when written, so a cleared store serializes to an empty object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented           = true,
        DefaultIgnoreCondition  = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public static PendingClaimStore Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A JSON "null" file deserializes to null and falls through to a new default
                // store.
                var loaded = JsonSerializer.Deserialize<PendingClaimStore>(File.ReadAllText(FilePath), JsonOptions);
                if (loaded != null) { return loaded; }
            }
        }
        catch { /* corrupt/unreadable — fall through to a clean default */ }

        return new PendingClaimStore();
    }

    public void Save()
    {
        try
        {
            // The directory may not exist on a fresh install whose first
            // settings load still found defaults (nothing else written yet,
            // so ClaimStateBundle.Save never ran to create it) — ensure it
            // before writing.
            Directory.CreateDirectory(Constants.ConfigDir);

            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The file is written first and then restricted, so for a moment a newly created file
            // has the process's default mode.
            File.WriteAllText(FilePath, json);
            TryRestrict0600(FilePath);
        }
        catch { /* best-effort persistence */ }
    }

    public void ClearPendingPurchase()
    {
        PendingClaimToken    = null;
        PendingProvisionalId = null;
        PendingOfferSlot     = null;
        // Saving right away keeps a cleared token from coming back on the next Load.
        Save();
    }
    
    public string? PendingOfferSlot { get; set; }

    /// <summary>
    /// Restricts the file to owner read/write (0600) on Linux and macOS.
    /// Failures are ignored.
    /// </summary>
    private static void TryRestrict0600(string path)
    {
        // Windows has no Unix file mode, so the call is skipped there.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) { return; }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { /* best-effort */ }
    }
}
