namespace BravelyAccount.Diagnostics;

/// <summary>What <see cref="BreadcrumbFilter.Filter"/> did with one breadcrumb.</summary>
public enum BreadcrumbVerdict
{
    /// <summary>Passed, with whatever properties survived.</summary>
    Kept,
    /// <summary>Bad name: nothing stored, nothing sent.</summary>
    Rejected,
    /// <summary>A reserved <c>$</c> name, left out quietly.</summary>
    Skipped,
}
