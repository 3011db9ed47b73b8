namespace BravelyAccount.Diagnostics;

/// <summary>The stored error-report consent of one install. A fresh record is on and unresolved.</summary>
internal sealed class ConsentRecord
{
    public bool Enabled { get; set; } = true;
    public bool OptOutShown { get; set; }
    public bool RegionResolved { get; set; }
    public bool EuRegion { get; set; }
    public bool OptInEuShown { get; set; }
}

public enum ConsentToggleResult
{
    /// <summary>The request took effect (or had nothing to change).</summary>
    Updated,
    /// <summary>Show the "before you turn this off" note first.</summary>
    NeedsOptOutNote,
    /// <summary>Show the EU opt-in note first.</summary>
    NeedsEuOptInNote,
}
