// Stand-in for the SharpHook package, written from its callers (004 Input/GlobalHotkey.cs).
namespace SharpHook.Native;

public readonly record struct KeyboardEventData(KeyCode KeyCode);
