// Stand-in for the SharpHook package, written from its callers (TerminalTags/src/Input/GlobalHotkey.cs).
namespace SharpHook.Native;

/// <summary>
/// The keys the hook reports: those GlobalHotkey names, plus letters, digits and F-keys so a new
/// binding can be captured.
/// </summary>
public enum KeyCode
{
    VcUndefined,
    VcEscape, VcSpace, VcBackQuote,
    VcLeftShift, VcRightShift, VcLeftControl, VcRightControl,
    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
}
