namespace BravelyAccount;

/// <summary>
/// The server's word on this library version, read from the X-Bravely-Lib-Status and
/// X-Bravely-Lib-Min-Version response headers (for example "deprecated" and "1.4.0").
/// </summary>
public sealed record LibVersionPolicy(string Status, string? MinimumVersion);
