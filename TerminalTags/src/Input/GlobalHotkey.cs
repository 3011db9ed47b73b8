using System;
using System.Threading.Tasks;
using SharpHook;
using SharpHook.Native;

namespace TerminalTags.Input;

/// <summary>
/// Configurable app-wide hotkey backed by SharpHook's global keyboard hook.
/// The binding can be changed at runtime via SetBinding / ClearBinding and the
/// capture mode (BeginCapture / CancelCapture) can be used to let the user
/// press a new key combination from an options window.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    private readonly object _gate = new();

    private IGlobalHook? _hook;
    private Task? _hookTask;

    // Current (configurable) binding.
    private KeyCode _triggerKey = KeyCode.VcBackQuote;
    private bool _requireCtrl = true;
    private bool _requireShift = true;
    private bool _bindingEnabled = true;

    // Modifier-key tracking (updated by the hook events).
    private bool _ctrlDown;
    private bool _shiftDown;

    private bool _disposed;

    // Capture mode state.
    private Action<KeyCode, bool, bool>? _captureCallback;
    private Action? _captureCancelled;

    /// <summary>
    /// Fires when the configured hotkey combination is pressed.
    /// Invoked from a SharpHook thread-pool thread — marshal to the GTK
    /// main thread before touching any UI.
    /// </summary>
    public event EventHandler? Triggered;

    /// <summary>True while the underlying global keyboard hook is running.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate)
                return _hook is not null && _hook.IsRunning;
        }
    }

    /// <summary>Human-readable label of the current binding, e.g. "Ctrl+Shift+`" or "Not set".</summary>
    public string BindingDescription
    {
        get
        {
            lock (_gate)
            {
                if (!_bindingEnabled)
                    return "Not set";
                // Example: Ctrl required, Shift not, key VcT gives "Ctrl+T".
                var mods = string.Empty;
                if (_requireCtrl)
                    mods += "Ctrl+";
                if (_requireShift)
                    mods += "Shift+";
                return mods + KeyLabel(_triggerKey);
            }
        }
    }

    /// <summary>True when a binding is active and the hotkey can fire.</summary>
    public bool IsBindingEnabled
    {
        get { lock (_gate) return _bindingEnabled; }
    }

    /// <summary>Change the trigger combination. Safe to call at any time.</summary>
    public void SetBinding(KeyCode triggerKey, bool requireCtrl, bool requireShift)
    {
        lock (_gate)
        {
            _triggerKey = triggerKey;
            _requireCtrl = requireCtrl;
            _requireShift = requireShift;
            _bindingEnabled = true;
            // Modifier state and the latch are reset. A key held across the change would otherwise
            // leave the latch set, or report a modifier as down that the hook never saw pressed.
            _triggerLatched = false;
            _ctrlDown = false;
            _shiftDown = false;
        }
    }

    /// <summary>Disable the global hotkey. The hook keeps running but ignores all key events.</summary>
    public void ClearBinding()
    {
        lock (_gate)
        {
            _bindingEnabled = false;
            _triggerLatched = false;
            _ctrlDown = false;
            _shiftDown = false;
        }
    }

    /// <summary>
    /// Enter capture mode. The next non-modifier key press will be reported to
    /// <paramref name="onCaptured"/> with the ctrl/shift state and cleared from
    /// normal event processing. Press Escape to cancel without changing the binding.
    /// The callback is invoked from a SharpHook thread-pool thread — dispatch to
    /// the GTK main thread before touching UI.
    /// </summary>
    public void BeginCapture(Action<KeyCode, bool, bool> onCaptured, Action? onCancelled = null)
    {
        lock (_gate)
        {
            _captureCallback = onCaptured;
            _captureCancelled = onCancelled;
            // Modifiers held when capture starts are forgotten, so the captured combination only
            // includes modifiers pressed after this call.
            _ctrlDown = false;
            _shiftDown = false;
        }
    }

    /// <summary>Exit capture mode without consuming any key press.</summary>
    public void CancelCapture()
    {
        lock (_gate)
        {
            _captureCallback = null;
            _captureCancelled = null;
        }
    }

    /// <summary>True while waiting for the user to press a new binding.</summary>
    public bool IsCapturing
    {
        get { lock (_gate) return _captureCallback is not null; }
    }

    /// <summary>
    /// Parse a SharpHook key name (case-insensitive) into a KeyCode.
    /// Returns KeyCode.VcBackQuote if the name is unrecognised.
    /// </summary>
    public static KeyCode ParseKeyCode(string name)
    {
        // An unknown or empty name falls back to the default trigger key rather than throwing.
        return Enum.TryParse<KeyCode>(name, ignoreCase: true, out var k) ? k : KeyCode.VcBackQuote;
    }

    /// <summary>Return a short display label for a KeyCode (e.g. "`", "Space", "T").</summary>
    public static string DescribeKey(KeyCode key) => KeyLabel(key);

    /// <summary>Register the hook and begin listening for global key events.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(GlobalHotkey));
            // A second Start while running does nothing; only one hook is ever created.
            if (_hook is not null)
                return;

            // Modifier state is reset because key events that happened while no hook was running
            // were never seen.
            _ctrlDown = false;
            _shiftDown = false;
            _triggerLatched = false;
            var hook = new TaskPoolGlobalHook();
            hook.KeyPressed += OnKeyPressed;
            hook.KeyReleased += OnKeyReleased;
            _hook = hook;
            // The task is kept but never awaited here; RunAsync keeps running until the hook is
            // disposed.
            _hookTask = hook.RunAsync();
        }
    }

    /// <summary>Stop listening and release the global keyboard hook.</summary>
    public void Stop()
    {
        IGlobalHook? hook;
        // The hook is detached under the lock but unsubscribed and disposed outside it. A handler
        // running on the hook thread may be waiting on _gate, so disposing while holding the lock
        // could block against it.
        lock (_gate)
        {
            hook = _hook;
            _hook = null;
            _hookTask = null;
            _ctrlDown = false;
            _shiftDown = false;
            _triggerLatched = false;
        }

        if (hook is null)
            return;

        hook.KeyPressed -= OnKeyPressed;
        hook.KeyReleased -= OnKeyReleased;
        // An ObjectDisposedException from Dispose is swallowed, so Stop can be called after the
        // hook was already disposed.
        try { hook.Dispose(); } catch (ObjectDisposedException) { }
    }

    // ── event handlers ────────────────────────────────────────────────────────

    private bool _triggerLatched;

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        var fired = false;
        // Capture data collected under the lock, then invoke outside it to avoid
        // holding the lock while calling back into UI or awaiting user handlers.
        Action<KeyCode, bool, bool>? capturedCb = null;
        Action? capturedCanceledCb = null;
        // Placeholder only; capturedKey is read only when capturedCb is set, which also assigns
        // it.
        KeyCode capturedKey = KeyCode.VcEscape;
        bool capturedCtrl = false;
        bool capturedShift = false;

        lock (_gate)
        {
            // Track modifier state.
            switch (e.Data.KeyCode)
            {
                case KeyCode.VcLeftControl:
                case KeyCode.VcRightControl:
                    _ctrlDown = true;
                    // Returning here means a Ctrl or Shift press never reaches capture mode or
                    // hotkey matching. So a capture always reports a real key, and holding a
                    // modifier alone cannot fire the hotkey.
                    return;
                case KeyCode.VcLeftShift:
                case KeyCode.VcRightShift:
                    _shiftDown = true;
                    return;
                default:
                    break;
            }

            // Capture mode: deliver the key being pressed instead of running the hotkey logic.
            if (_captureCallback is not null)
            {
                if (e.Data.KeyCode == KeyCode.VcEscape)
                {
                    capturedCanceledCb = _captureCancelled;
                }
                else
                {
                    capturedCb = _captureCallback;
                    capturedKey = e.Data.KeyCode;
                    capturedCtrl = _ctrlDown;
                    capturedShift = _shiftDown;
                }
                // Capture is one-shot: both Escape and any other key clear the callbacks, so the
                // next press goes back to normal hotkey matching.
                _captureCallback = null;
                _captureCancelled = null;
                // Fall through to outside-lock invocation below.
            }
            else
            {
                // Normal hotkey matching — skip when no binding is configured.
                if (!_bindingEnabled || e.Data.KeyCode != _triggerKey)
                    return;
                // The latch keeps the hotkey firing once per press. Auto-repeat while the trigger
                // key is held sends more press events, and those are dropped until OnKeyReleased
                // sees the trigger key come up.
                if (_triggerLatched)
                    return; // Already fired; wait for the trigger key to be released.
                // A modifier that is not required is not checked either way, so Ctrl+Shift+` still
                // fires a binding that only needs Ctrl.
                bool ctrlOk = !_requireCtrl || _ctrlDown;
                bool shiftOk = !_requireShift || _shiftDown;
                if (ctrlOk && shiftOk)
                {
                    _triggerLatched = true;
                    fired = true;
                }
            }
        }

        // Invoke outside the lock — safe because nothing else mutates these fields
        // after the capture state transitions to null.
        if (capturedCb is not null)
        {
            // At most one of capturedCb, capturedCanceledCb or fired is set per event, so these
            // returns only end the method early.
            capturedCb(capturedKey, capturedCtrl, capturedShift);
            return;
        }

        if (capturedCanceledCb is not null)
        {
            capturedCanceledCb();
            return;
        }

        if (fired)
            Triggered?.Invoke(this, EventArgs.Empty);
    }

    private void OnKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        lock (_gate)
        {
            // Modifier releases do not return early like presses do, so the trigger check below
            // still runs for them. This matters when the trigger key is itself a modifier.
            switch (e.Data.KeyCode)
            {
                case KeyCode.VcLeftControl:
                case KeyCode.VcRightControl:
                    _ctrlDown = false;
                    break;
                case KeyCode.VcLeftShift:
                case KeyCode.VcRightShift:
                    _shiftDown = false;
                    break;
                default:
                    break;
            }

            // Only release the latch when the specific trigger key comes up,
            // so repeated taps of the binding work but a different key being
            // released doesn't accidentally re-arm it.
            if (e.Data.KeyCode == _triggerKey)
                _triggerLatched = false;
        }
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    private static string KeyLabel(KeyCode key) => key switch
    {
        KeyCode.VcBackQuote => "`",
        KeyCode.VcT => "T",
        KeyCode.VcSpace => "Space",
        _ => key.ToString().Replace("Vc", string.Empty),
    };

    // ── IDisposable ───────────────────────────────────────────────────────────

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose can be called more than once; only the first call stops the hook and drops
            // the handlers.
            if (_disposed)
                return;
            _disposed = true;
        }

        // _disposed is set before Stop, so a Start racing with Dispose throws instead of creating
        // a new hook.
        Stop();
        // Clearing the handlers drops references held by subscribers once the hook is gone.
        Triggered = null;
    }
}
