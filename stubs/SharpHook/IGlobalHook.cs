// Stand-in for the SharpHook package, written from its callers (TerminalTags/src/Input/GlobalHotkey.cs).
namespace SharpHook;

/// <summary>A global keyboard hook: raises key events for keys pressed in any application.</summary>
public interface IGlobalHook : IDisposable
{
    bool IsRunning { get; }

    event EventHandler<KeyboardHookEventArgs>? KeyPressed;

    event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    /// <summary>Starts the hook; the task completes when the hook is disposed.</summary>
    Task RunAsync();
}
