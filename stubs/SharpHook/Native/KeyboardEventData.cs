// Stand-in for the SharpHook package, written from its callers (TerminalTags/src/Input/GlobalHotkey.cs).
namespace SharpHook.Native;

public readonly record struct KeyboardEventData(KeyCode KeyCode);
