namespace Bravely.RevenueCat;

/// <summary>Severity of a <see cref="RevenueCatLog"/> breadcrumb.</summary>
public enum RevenueCatLogLevel
{
    Info,
    Warning,
    Error
}

/// <summary>Breadcrumb sink handed to <see cref="RevenueCatClient"/>; fields are already redacted.</summary>
public delegate void RevenueCatLog(RevenueCatLogLevel level, string message, IReadOnlyDictionary<string, string> fields);
