/*
 * Reports a sign-out as two flags: storage cleared, and durably signed out.
 */
namespace BravelyAccount;

public sealed record SignOutResult
{
    public bool StorageCleared { get; init; }
    public bool DurablySignedOut { get; init; }
}
