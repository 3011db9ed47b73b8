namespace BravelyAccount.Onboarding;

/// <summary>One of the cross-device card's three ways — its number, its text, and the part the person selects.</summary>
/// <param name="Number">The way's number, 1 to 3.</param>
/// <param name="Text">The way's displayed text.</param>
/// <param name="Selectable">The part the person selects; null where there is none.</param>
public readonly record struct CrossDeviceWay(int Number, string Text, string? Selectable);
