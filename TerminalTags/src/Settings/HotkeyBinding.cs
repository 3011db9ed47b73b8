namespace TerminalTags.Settings;

/// <summary>The global-hotkey chord: a SharpHook key name plus its required modifiers.</summary>
public readonly record struct HotkeyBinding(string Key, bool Ctrl, bool Shift, bool Enabled);
