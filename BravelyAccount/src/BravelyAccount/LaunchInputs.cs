/*
 * Launch-state flags held in a value record; AccessResolved defaults to true, and
 * SessionStorageUnavailable defaults to false.
 */
namespace BravelyAccount;

public readonly record struct LaunchInputs(
    bool FirstRunCompleted,
    bool IsSignedIn,
    bool IsEntitled,
    bool ConsentConfirmationRequired = false,
    bool OnboardingCompleted = false,
    bool HasExperienceSteps = false)
{ public bool AccessResolved { get; init; } = true; public bool SessionStorageUnavailable { get; init; } }
