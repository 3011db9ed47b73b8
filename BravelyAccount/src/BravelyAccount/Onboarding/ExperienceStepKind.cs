using System.Text.Json.Serialization;

namespace BravelyAccount.Onboarding;

/// <summary>
/// The four kinds an <see cref="ExperienceStep"/> can take.
/// </summary>
public enum ExperienceStepKind
{
    /// <summary>Self-contained step: media + title, nothing required of the user.</summary>
    [JsonStringEnumMemberName("card")]
    Card = 0,

    /// <summary>Teachable moment with an instruction bubble anchored to a screen
    /// element and a hotkey/click wait.</summary>
    [JsonStringEnumMemberName("guided")]
    Guided = 1,

    /// <summary>Asks the user to grant a capability (accessibility, screen capture,
    /// foreground process).</summary>
    [JsonStringEnumMemberName("permission")]
    Permission = 2,

    /// <summary>Hands the user across to the paired phone or laptop half.</summary>
    [JsonStringEnumMemberName("cross_device")]
    CrossDevice = 3,
}
