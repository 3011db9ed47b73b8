using TerminalTags.Services;

namespace TerminalTags.Diagnostics;

/// <summary>
/// Hands the diagnostics upload the signed-in session's bearer token (the BAS); null while there
/// is no account or no session.
/// </summary>
internal sealed class BasAccessor
{
    /// <summary>Set once the account facade exists.</summary>
    public BravelyAccountService? Account { get; set; }

    public Task<string?> GetBasAsync() => Task.FromResult(Account?.Manager.SessionToken);
}
