// Stand-in for the SharpHook package, written from its callers (TerminalTags/src/Input/GlobalHotkey.cs).
using SharpHook.Native;

namespace SharpHook;

public sealed class KeyboardHookEventArgs(KeyboardEventData data) : EventArgs
{
    public KeyboardEventData Data { get; } = data;
}
