using System.Text.Json;

namespace BravelyAccount;

/// <summary>
/// Which key a record now lives under. A record that can never be read and cannot be set aside is
/// superseded: later reads and writes go to a successor key, and the manifest, stored in the same
/// store, remembers the move. A key with no entry is its own name.
/// </summary>
internal sealed class SuccessorManifest
{
    internal const string ManifestKey = "storage_successors.v1";

    /// <summary>A key superseded this many times is exhausted and is not moved again.</summary>
    internal const int MaxGenerations = 3;

    private readonly IReadOnlyDictionary<string, string> moved;

    private SuccessorManifest(IReadOnlyDictionary<string, string> moved) => this.moved = moved;

    internal static SuccessorManifest Empty { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Reads the manifest; a missing or unreadable one is empty, so every key keeps its name.</summary>
    internal static async Task<SuccessorManifest> LoadAsync(IBravelyStorage storage, CancellationToken ct = default)
    {
        byte[]? bytes;
        try { bytes = await storage.GetSecretAsync(ManifestKey, ct).ConfigureAwait(false); }
        catch (BravelyStorageUnreadableException) { return Empty; }
        if (bytes is null) return Empty;
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(bytes);
            return map is null ? Empty : new(new Dictionary<string, string>(map, StringComparer.Ordinal));
        }
        catch (JsonException) { return Empty; }
    }

    /// <summary>The key the named record lives under now.</summary>
    internal string Resolve(string name) => moved.TryGetValue(name, out var successor) ? successor : name;

    /// <summary>How many times the named record has been superseded.</summary>
    internal int Generation(string name) =>
        moved.TryGetValue(name, out var successor) && int.TryParse(successor[(successor.LastIndexOf(Suffix, StringComparison.Ordinal) + Suffix.Length)..], out var n) ? n : 0;

    private const string Suffix = ".successor";

    /// <summary>A manifest that moves the named record one generation on, or null once it is exhausted.</summary>
    internal SuccessorManifest? Supersede(string name)
    {
        var next = Generation(name) + 1;
        if (next > MaxGenerations) return null;
        var map = new Dictionary<string, string>(moved, StringComparer.Ordinal) { [name] = name + Suffix + next };
        return new(map);
    }

    internal byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(moved);
}
