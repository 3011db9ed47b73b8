using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SkiaSharp;
using BravelyAccount.Diagnostics;
using TerminalTags.Diagnostics;
using TerminalTags.Platform.X11;
using TerminalTags.Tagging;

namespace TerminalTags.Overlay;

/// <summary>
/// Owns the X11 link, the tag set, and the overlay badges — the non-visual
/// half of the X11 overlay path. The terminal window calls <see cref="Start"/>
/// once after it's shown (X11 backend only), then <see cref="TagWindow"/> /
/// <see cref="RemoveTag"/> / <see cref="ActivateTag"/> as the user acts.
///
/// Threading: every XCB call happens on ONE pump thread (XCB connections
/// aren't to be shared across threads). Public methods marshal by enqueueing
/// actions that the pump drains before each poll cycle; the pump also wakes
/// the moment an action is queued.
///
/// Degrades, never crashes: if the X11 link can't be opened (native Wayland,
/// missing libxcb), <see cref="Start"/> returns false and the backend stays
/// inert — the application carries on untagged.
/// </summary>
public sealed class TagBackend : IDisposable
{
    /// <summary>
    /// Fires when the backend surfaces a user-visible advisory (e.g. the
    /// Wayland/X11 hint). Because <see cref="Start"/> can raise an advisory
    /// before any subscriber is attached, the last advisory is REPLAYED to a
    /// late-attaching subscriber (see <see cref="_lastAdvisory"/>), so nothing
    /// fires into the void. That replay is why this event needs a custom
    /// accessor. Handlers may be invoked on the pump thread, so they must
    /// dispatch to the UI thread themselves.
    /// </summary>
    /// <remarks>
    /// Subscribing is thread-safe. Keep the accessor code tiny (take + set one
    /// lock) — it shares its lock with the raising side.
    /// </remarks>
    public event EventHandler<string>? Advisory
    {
        add
        {
            string? last;
            lock (_advisoryGate)
            {
                _advisory += value;
                last = _lastAdvisory;
            }

            // The replay goes only to the handler being added, and it runs outside the gate so a
            // slow handler can't hold up RaiseAdvisory. A null value is still added above but has
            // nothing to replay to.
            if (last is not null && value is not null)
            {
                try
                {
                    value(this, last);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Add("warn", "backend",
                        "Advisory replay handler threw; ignored.", ex);
                }
            }
        }
        remove
        {
            lock (_advisoryGate)
            {
                _advisory -= value;
            }
        }
    }

    private readonly X11Interop _x11 = new();
    private readonly TagManager _tags;
    /// <summary>
    /// Keyed by tag id; read and written only on the pump.
    /// </summary>
    private readonly Dictionary<string, TagOverlay> _overlays = new();
    private readonly Queue<Action> _pendingActions = new();
    private readonly object _queueGate = new();
    /// <summary>
    /// Set by Enqueue and Dispose to cut the pump's sleep short.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);
    private readonly object _advisoryGate = new();
    /// <summary>
    /// 33ms is roughly 30 laps per second (1000 / 33 ≈ 30).
    /// </summary>
    private const int PollIntervalMs = 33;

    private EventHandler<string>? _advisory;

    /// <summary>The last advisory raised, replayed to late subscribers.</summary>
    private string? _lastAdvisory;

    private Thread? _pumpThread;
    /// <summary>
    /// Volatile because callers, Dispose and the pump all read it across threads.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    /// <summary>The currently-open inline label editor, if any (pump-thread only).</summary>
    private TagOverlay? _editingOverlay;

    // ---- Window picker (click a window to tag it) -------------------------
    // Everything below is pump-thread only (XCB isn't shared across threads),
    // same contract as the rest of the X11 half of this class.

    /// <summary>True while a click-to-pick session is in progress.</summary>
    private bool _pickActive;

    /// <summary>True once the initiating PRESS was observed, so the release ending the pick isn't mistaken for a stale leftover click.</summary>
    private bool _pickSawPress;

    /// <summary>Override-redirect prompt window on which the pick's pointer and keyboard grabs are held.</summary>
    private IntPtr _pickPrompt;

    /// <summary>Crosshair cursor attached to the pick grab.</summary>
    private IntPtr _pickCursor;

    /// <summary>Invoked once, on the pump thread, when the pick ends — true if a window was tagged, false if cancelled or the attempt couldn't complete.</summary>
    private Action<bool>? _pickCompleted;

    /// <summary>Tick deadline (<see cref="Environment.TickCount64"/>) for the 30s auto-cancel safety net.</summary>
    private long _pickDeadline;
    private const int PickTimeoutMs = 30_000;

    /// <summary>How long <see cref="BeginWindowPickImpl"/> retries a refused <c>GrabPointer</c>. The bounded deadline is the fail-fast guarantee: if something else holds the pointer, the caller hears back within this window rather than hanging.</summary>
    private const int GrabRetryWindowMs = 1500;
    /// <summary>
    /// With the 1500ms window this allows about 75 grab retries.
    /// </summary>
    private const int GrabRetryIntervalMs = 20;

    /// <summary>How long an inline edit retries taking input focus or a keyboard grab.</summary>
    private const int EditGrabRetryWindowMs = 500;

    // X11 keysyms for the inline editor's key handling (see HandleKeyPress).
    private const long XK_BackSpace = 0xFF08, XK_Return = 0xFF0D, XK_Escape = 0xFF1B;
    private const long XK_Home = 0xFF50, XK_Left = 0xFF51, XK_Right = 0xFF53, XK_End = 0xFF57;
    /// <summary>
    /// Keypad variants are distinct keysyms, matched alongside their main-block twins.
    /// </summary>
    private const long XK_KP_Enter = 0xFF8D, XK_KP_Home = 0xFF95, XK_KP_Left = 0xFF96,
        XK_KP_Right = 0xFF98, XK_KP_End = 0xFF9C, XK_KP_Delete = 0xFF9F;
    private const long XK_Delete = 0xFFFF;

    public SessionCapability Capability { get; private set; }

    /// <summary>True once the backend imported the session display and is pumping events.</summary>
    public bool IsActive => _running && _x11.IsOpen;

    /// <summary>
    /// How long any single XCB round-trip called via <see cref="RunOnPump{T}"/> will
    /// wait for the pump thread before giving up and returning its fallback.
    /// XCB itself has no per-call timeout: a stalled X server (frozen session,
    /// suspended display) would otherwise pin the caller — typically the UI
    /// thread — without end. 5s is generous for any healthy X server
    /// (real calls return in microseconds) while bounding the worst case.
    /// </summary>
    private static readonly TimeSpan PumpCallTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Creates the backend. <paramref name="styleProvider"/> supplies the
    /// shared overlay-pill <see cref="OverlayStyle"/> for every badge. The
    /// parameter is OPTIONAL: with no provider the badges paint
    /// <see cref="OverlayStyle.Default"/>.
    /// </summary>
    public TagBackend(TagManager tags, Func<OverlayStyle>? styleProvider = null)
    {
        _tags = tags ?? throw new ArgumentNullException(nameof(tags));
        _styleProvider = styleProvider ?? (() => OverlayStyle.Default);
    }

    /// <summary>The current style provider (retained for the lifetime of the backend).</summary>
    private readonly Func<OverlayStyle> _styleProvider;

    /// <summary>
    /// Raises <see cref="Advisory"/>, recording the message so a late
    /// subscriber (attached after the notification would otherwise fire) gets
    /// it replayed. The handler is invoked OUTSIDE the gate — under lock only
    /// the snapshot and store happen — so a slow notification call never
    /// blocks subscription (and thus host startup).
    /// </summary>
    private void RaiseAdvisory(string message)
    {
        EventHandler<string>? handlers;
        lock (_advisoryGate)
        {
            _lastAdvisory = message;
            handlers = _advisory;
        }
        try
        {
            handlers?.Invoke(this, message);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "backend",
                "Advisory handler threw; ignored.", ex);
        }
    }

    /// <summary>
    /// Opens the X11 display and starts the pump thread. Returns false (and the
    /// backend stays inert) when there's no usable X display. <paramref name="displayName"/>
    /// lets a test point at an Xvfb instance without disturbing $DISPLAY.
    /// </summary>
    public bool Start(string? displayName = null)
    {
        if (_running) return true;

        // Probed before the display opens, so the Wayland flag is known on the failure path too.
        Capability = WaylandDetection.Probe();
        if (!_x11.OpenDisplay(displayName))
        {
            // No usable X display: keep the Wayland flag, drop overlay support,
            // and tell the user how to run the terminal so it can be tagged.
            Capability = new SessionCapability(Capability.IsWayland, false, false);
            const string nativeWaylandHint =
                "This terminal is running in native Wayland mode, so it can't be tagged yet. " +
                "Run it in X11/XWayland mode to tag it:\n" +
                "  • kitty:   set  linux_display_server x11  in kitty.conf\n" +
                "  • wezterm: set  enable_wayland = false     in wezterm.lua\n" +
                "  • alacritty / foot: launch with  WINIT_UNIX_BACKEND=x11  (or GDK_BACKEND=x11)\n" +
                "Native-Wayland tagging arrives via per-compositor plugins in a later release.";
            // The probe's own hint wins; the built-in text is used only when it has none.
            RaiseAdvisory(Capability.AdvisoryHint ?? nativeWaylandHint);
            return false;
        }

        // A usable display can still come with a hint; it is raised before the pump starts.
        if (Capability.AdvisoryHint is { } hint) RaiseAdvisory(hint);

        // Set before the thread starts, so the loop condition holds on entry and Enqueue starts
        // accepting work.
        _running = true;
        _pumpThread = new Thread(PumpLoop)
        {
            IsBackground = true,
            Name = "TerminalTags.X11Pump"
        };
        _pumpThread.Start();
        return true;
    }

    /// <summary>
    /// Tags <paramref name="window"/>. Takes the host-discovered
    /// <see cref="X11WindowInfo"/> (Xid + WmClass + Title) rather than a bare
    /// Xid, so the persisted <see cref="Tag"/> captures the window's class and
    /// title. The window is passed inside the closure (no field stashing) and
    /// handed straight to <c>_tags.Add</c> + <c>AttachOverlay</c>, both of which
    /// run on the pump. This removes the race where a fast caller could
    /// overwrite a cross-thread field before the action executed.
    /// </summary>
    public void TagWindow(X11WindowInfo window, string label)
    {
        Enqueue(() =>
        {
            var tag = _tags.Add(label, window.Xid, window.WmClass, window.Title);
            AttachOverlay(tag);
        });
    }

    /// <summary>
    /// Self-test entry point: tags a caller-supplied Xid with a label and an
    /// optional background color. Pipeline same as <see cref="TagWindow"/>.
    /// </summary>
    public void TagWindowForSelfTest(nint xid, string label, string? bgColorHex)
    {
        Enqueue(() =>
        {
            var tag = _tags.Add(label, xid, string.Empty, string.Empty, bgColorHex);
            AttachOverlay(tag);
        });
    }

    /// <summary>Removes one tag by id.</summary>
    public void RemoveTag(string tagId)
    {
        Enqueue(() =>
        {
            // The edit is ended before Dispose, so its grab or focus is released while the badge
            // still exists.
            if (_overlays.Remove(tagId, out var overlay))
            {
                EndEditIfEditing(overlay);
                overlay.Dispose();
            }

            // The tag is removed even when no badge existed, for example a tag whose Xid was zero.
            _tags.Remove(tagId);
        });
    }

    /// <summary>Brings the tagged window forward (overlay-badge click path).</summary>
    public void ActivateTag(string tagId)
    {
        Enqueue(() =>
        {
            var tag = _tags.Find(tagId);
            // Tags with no target window are skipped.
            if (tag is not null && tag.TargetXid != IntPtr.Zero)
                _x11.ActivateWindow(tag.TargetXid);
        });
    }

    /// <summary>
    /// Brings an arbitrary managed window forward by Xid. Fire-and-forget like
    /// the other public methods: the request is queued for the pump thread and
    /// the window can be gone by the time it runs.
    /// </summary>
    public void ActivateWindow(nint xid)
    {
        Enqueue(() => _x11.ActivateWindow(xid));
    }

    /// <summary>
    /// Enumerates the window tree for the picker. Synchronous on the pump
    /// thread (XCB isn't thread-safe); degrades to empty when inactive.
    /// Re-enumerated per dropdown open — never cached.
    /// </summary>
    public IReadOnlyList<X11WindowInfo> ListWindows()
    {
        if (!IsActive) return Array.Empty<X11WindowInfo>();
        // Bounded by PumpCallTimeout; a stalled server yields an empty list.
        return RunOnPump(() => _x11.EnumerateWindows(), Array.Empty<X11WindowInfo>());
    }

    /// <summary>Repaint + reposition every badge (style change).</summary>
    public void RefreshOverlays()
    {
        Enqueue(() =>
        {
            foreach (var overlay in _overlays.Values)
            {
                overlay.Render();
                overlay.Reposition(forceRestack: true);
            }
        });
    }

    /// <summary>
    /// Begins click-to-pick (Esc or timeout ends it without tagging). On a
    /// successful click, the clicked window is tagged via
    /// <see cref="TagPickedWindow"/> and inline edit starts on the new badge.
    /// <paramref name="completed"/> (nullable) is invoked once, on the pump
    /// thread, when the pick ends.
    /// </summary>
    public void BeginWindowPick(Action<bool>? completed = null)
    {
        Enqueue(() => BeginWindowPickImpl(completed));
    }

    private void BeginWindowPickImpl(Action<bool>? completed)
    {
        // A second pick while one is live reports false to its own callback and leaves the live
        // pick's callback in place.
        if (!IsActive || _pickActive)
        {
            completed?.Invoke(false);
            return;
        }

        // Starting another interaction finishes the pending edit first.
        if (_editingOverlay is not null) CommitInlineEdit();

        if (Capability.IsWayland)
        {
            RaiseAdvisory("Wayland session detected — tagging works for terminals " +
                          "running under XWayland (X11). Native-Wayland windows " +
                          "aren't taggable yet.");
        }

        HideHoverTip();

        // The cursor is made before the prompt, so every failure path below frees it.
        _pickCursor = _x11.CreateCrosshairCursor();
        _pickPrompt = CreatePickPrompt();
        if (_pickPrompt == IntPtr.Zero)
        {
            _x11.FreeCursor(_pickCursor);
            _pickCursor = IntPtr.Zero;
            completed?.Invoke(false);
            return;
        }

        // Pointer grab first, retried for up to 1.5s. The keyboard grab comes
        // only AFTER success, so a refused pointer grab never leaves a
        // keyboard grab held.
        if (!GrabPointerForPickWithRetry())
        {
            // Nothing is grabbed yet, so this unwinds only the prompt and cursor rather than
            // calling EndPick.
            _x11.DestroyWindow(_pickPrompt);
            _pickPrompt = IntPtr.Zero;
            _x11.FreeCursor(_pickCursor);
            _pickCursor = IntPtr.Zero;
            DiagnosticLogBuffer.Shared.Add("warn", "picker",
                "Pointer grab refused; window pick unavailable this session.");
            RaiseAdvisory("Couldn't start the window picker — something else is holding the pointer.");
            completed?.Invoke(false);
            return;
        }

        _x11.GrabKeyboard(_pickPrompt);
        _pickActive = true;
        _pickSawPress = false;
        // The callback is stored only once the pick is live; every earlier exit invoked it
        // directly with false.
        _pickCompleted = completed;
        // The auto-cancel fires 30,000ms from here and is checked once per pump lap.
        _pickDeadline = Environment.TickCount64 + PickTimeoutMs;
    }

    /// <summary>
    /// Retries <see cref="X11Interop.GrabPointerForPick"/> for up to
    /// <see cref="GrabRetryWindowMs"/> — the deadline is the fail-fast
    /// guarantee: callers hear back (success or the completed-false path)
    /// within this window rather than hanging on a held pointer.
    /// </summary>
    private bool GrabPointerForPickWithRetry()
    {
        // This runs on the pump thread, so each sleep stalls queued actions and X events too. With
        // a 1500ms window and a 20ms interval the pump is held for at most about 75 retries.
        long deadline = Environment.TickCount64 + GrabRetryWindowMs;
        while (true)
        {
            if (_x11.GrabPointerForPick(_pickPrompt, _pickCursor)) return true;
            // The deadline is checked after an attempt, so at least one grab is always tried.
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(GrabRetryIntervalMs);
        }
    }

    private void HandlePickRelease(X11Event evt)
    {
        if (!_pickActive) return;

        // A release without a press seen during this pick is a leftover from
        // the click that started it; ignore it.
        if (!_pickSawPress) return;

        int xRoot = evt.XRoot;
        int yRoot = evt.YRoot;
        // Teardown runs before the hit-test and tagging. That releases the grabs and clears
        // _pickActive first, because BeginInlineEdit returns early while a pick is active and
        // would otherwise never start the rename.
        EndPick();

        bool tagged = false;
        // Root coordinates are used because the grab reports events relative to the prompt window,
        // not the window under the pointer.
        if (_x11.TryResolveManagedWindowAt(xRoot, yRoot, out var window))
        {
            TagPickedWindow(window);
            tagged = true;
        }
        else if (Capability.IsWayland)
        {
            // Raised only when no managed X window resolved under the click on a Wayland session.
            RaiseAdvisory(
                "Wayland session detected — tagging works for terminals running " +
                "under XWayland (X11). Native-Wayland windows aren't taggable yet.\n\n" +
                "This terminal is running in native Wayland mode, so it can't be " +
                "tagged yet. Run it in X11/XWayland mode to tag it:\n" +
                "  • kitty:   set  linux_display_server x11  in kitty.conf\n" +
                "  • wezterm: set  enable_wayland = false     in wezterm.lua\n" +
                "  • alacritty / foot: launch with  WINIT_UNIX_BACKEND=x11  (or GDK_BACKEND=x11)\n" +
                "Native-Wayland tagging arrives via per-compositor plugins in a later release.");
        }

        // Cleared before invoking, so the callback runs once even if it throws into the pump's
        // catch. By then _pickActive is already false, so AbortInteractions won't invoke it a
        // second time.
        var completed = _pickCompleted;
        _pickCompleted = null;
        completed?.Invoke(tagged);
    }

    /// <summary>
    /// Adds a tag (empty label) for <paramref name="window"/>, attaches its
    /// badge, and starts inline edit on it. All mutations run on the pump thread.
    /// </summary>
    private void TagPickedWindow(X11WindowInfo window)
    {
        // The label starts empty and is filled by the rename that follows. If no keyboard route is
        // found, the tag keeps the empty label.
        var tag = _tags.Add(string.Empty, window.Xid, window.WmClass, window.Title);
        AttachOverlay(tag);
        // TryGetValue, because AttachOverlay creates no badge for a zero Xid.
        if (_overlays.TryGetValue(tag.Id, out var overlay))
            BeginInlineEdit(overlay);
    }

    /// <summary>
    /// Self-test hook: tags <paramref name="window"/> exactly as a successful
    /// pick would, minus the pointer/keyboard grabs, the hit-test, and the
    /// capability advisory. Runs on the pump thread like the real path.
    /// </summary>
    internal void TagPickedWindowForTest(X11WindowInfo window)
    {
        Enqueue(() => TagPickedWindow(window));
    }

    /// <summary>
    /// Self-test hook: true while a tag is being named in its inline editor —
    /// i.e. the picked-window flow reached naming. Read from the caller's
    /// thread; the field is set by the pump, and a short poll tolerates the
    /// handoff.
    /// </summary>
    internal bool IsNamingATag => Volatile.Read(ref _editingOverlay) is not null;

    /// <summary>
    /// Ends the pick with failure (Esc or timeout).
    /// </summary>
    private void CancelPick()
    {
        // Idempotent: the timeout and Esc can both reach here.
        if (!_pickActive) return;
        EndPick();
        var completed = _pickCompleted;
        _pickCompleted = null;
        completed?.Invoke(false);
    }

    /// <summary>
    /// Unconditional pick teardown — ungrabs the keyboard and pointer, destroys
    /// the prompt window, frees the cursor, and clears pick state. Shared by the
    /// success, cancel, and pump-abort paths.
    /// </summary>
    private void EndPick()
    {
        // Both are released unconditionally; in X11 an ungrab with no grab held has no effect.
        _x11.UngrabPointer();
        _x11.UngrabKeyboard();
        if (_pickPrompt != IntPtr.Zero)
        {
            _x11.DestroyWindow(_pickPrompt);
            _pickPrompt = IntPtr.Zero;
        }

        if (_pickCursor != IntPtr.Zero)
        {
            _x11.FreeCursor(_pickCursor);
            _pickCursor = IntPtr.Zero;
        }

        _pickActive = false;
        _pickSawPress = false;
    }

    /// <summary>
    /// The clear, glanceable cue shown while a pick is active — pill rendering
    /// lives in <see cref="RenderPill"/>; this composes the prompt's one row of
    /// text (Esc hint included), centered horizontally near the top of the display.
    /// </summary>
    private IntPtr CreatePickPrompt()
    {
        var rendered = RenderPickPrompt("Click a window to tag it     ·     Esc to cancel");
        // Null pixels mean the render failed; a zero return makes BeginWindowPickImpl abort the
        // pick.
        if (rendered.BgraPixels is null) return IntPtr.Zero;

        int width = rendered.Width;
        int height = rendered.Height;

        int displayWidth = _x11.DisplayWidth;
        // The prompt is centred when the display is wider than the pill, for example (1920 − 500)
        // / 2 = 710. Otherwise it sits at x = 60. It always sits 44px from the top.
        int x = displayWidth > width ? (displayWidth - width) / 2 : 60;

        var prompt = _x11.CreateOverrideRedirectWindow(x, 44, width, height);
        if (prompt == IntPtr.Zero) return IntPtr.Zero;

        _x11.ShowWindow(prompt);
        _x11.PutBgraImage(prompt, rendered.BgraPixels, width, height, rendered.Stride);
        // XCB buffers requests, so the prompt is pushed to the server now rather than after the
        // grab retries.
        _x11.Flush();
        return prompt;
    }

    private static (byte[]? BgraPixels, int Width, int Height, int Stride) RenderPickPrompt(string text)
        => RenderPill(text, 15f, 22, 40);

    /// <summary>
    /// Shared pill renderer for the prompt and the hover tooltip — dark rounded
    /// background with white text at a configurable size/height. Returns a null
    /// pixel array on failure (callers treat that as "no window"). Throwing
    /// native rasters are treated the same way, and the failure is logged via
    /// DiagnosticLogBuffer.
    /// </summary>
    private static (byte[]? BgraPixels, int Width, int Height, int Stride) RenderPill(
        string text, float fontSize, int padX, int height)
    {
        try
        {
            using var font = new SKFont(
                SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default,
                fontSize, scaleX: 1f, skewX: 0f);

            // The pill width is the measured text rounded up plus padding on both sides. For
            // example, 310.2 measured with padX 22 gives 311 + 44 = 355.
            int width = (int)Math.Ceiling(font.MeasureText(text)) + padX * 2;

            // Bgra8888 with premultiplied alpha is the layout handed to PutBgraImage.
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);

                using (var bg = new SKPaint
                {
                    Color = new SKColor(0x1C, 0x1C, 0x20, 235),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill
                })
                {
                    // A radius of half the height gives fully round ends, for example 20 for the
                    // 40px prompt.
                    canvas.DrawRoundRect(new SKRect(0f, 0f, width, height), height / 2f, height / 2f, bg);

                    font.GetFontMetrics(out var metrics);
                    // Skia reports Ascent as negative. For example, height 40, Ascent −14 and
                    // Descent 4 give (40 − (−10)) / 2 = 25, which leaves 11px above and below the
                    // glyph box.
                    float baseline = (height - (metrics.Ascent + metrics.Descent)) / 2f;

                    using (var textPaint = new SKPaint
                    {
                        Color = SKColors.White,
                        IsAntialias = true
                    })
                    {
                        canvas.DrawText(text, padX, baseline, SKTextAlign.Left, font, textPaint);
                        canvas.Flush();
                    }
                }
            }

            // RowBytes can exceed width × 4, so the copy length uses stride and the stride is
            // passed on with the pixels.
            int stride = bitmap.RowBytes;
            int length = stride * bitmap.Height;
            var pixels = new byte[length];
            // The pixels are copied into a managed array here because the bitmap's native memory
            // is freed when the using block ends.
            Marshal.Copy(bitmap.GetPixels(), pixels, 0, length);
            return (pixels, width, height, stride);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "picker",
                "Pill render failed; proceeding without it.", ex);
            return (null, 0, 0, 0);
        }
    }

    /// <summary>The color-dot tooltip, shown below-right of the pointer.</summary>
    private const string ColorDotHoverText = "Click to change color";

    // Hover tooltip window state (pump-thread only). Plain override-redirect pill.
    private IntPtr _hoverTip;
    private IntPtr _hoverTipOwner;
    private TagClickAction _hoverZone;

    private void HandleOverlayHover(X11Event evt)
    {
        // Also clears any tip left from before the pick or edit began.
        if (_pickActive || _editingOverlay is not null)
        {
            // A live pick or rename owns the pointer hint; never compete with it.
            HideHoverTip();
            return;
        }

        TagOverlay? target = null;
        foreach (var overlay in _overlays.Values)
        {
            if (overlay.OverlayWindow == evt.Window) { target = overlay; break; }
        }
        if (target is null)
        {
            HideHoverTip();
            return;
        }

        // Only the color dot has a tooltip.
        var zone = target.HitTest(evt.X, evt.Y);
        if (zone != TagClickAction.CycleColor)
        {
            HideHoverTip();
            return;
        }

        // One tooltip per dot visit: motion inside the same zone of the same badge keeps the
        // existing tip, so it doesn't follow the pointer.
        if (_hoverTip != IntPtr.Zero && _hoverTipOwner == evt.Window && _hoverZone == zone)
            return;  // still covering the same overlay AND the same zone
        HideHoverTip();
        ShowHoverTip(ColorDotHoverText, evt.XRoot, evt.YRoot);
        _hoverTipOwner = evt.Window;
        _hoverZone = zone;
    }

    /// <summary>Opens the plain override-redirect tooltip below-right of the pointer.</summary>
    private void ShowHoverTip(string text, int xRoot, int yRoot)
    {
        var (pixels, width, height, stride) = RenderPill(text, 12f, 12, 26);
        if (pixels is null) return;

        // X is clamped so the tip stays on screen horizontally. For example, display 1920, tip 150
        // and pointer at 1850 give min(1864, 1770) = 1770. Y is only floored at 0.
        int tipX = Math.Max(0, Math.Min(xRoot + 14, Math.Max(0, _x11.DisplayWidth - width)));
        int tipY = Math.Max(0, yRoot + 22);

        var tip = _x11.CreateOverrideRedirectWindow(tipX, tipY, width, height);
        if (tip == IntPtr.Zero) return;  // soft-fail; the dot just has no tooltip

        _x11.ShowWindow(tip);
        _x11.PutBgraImage(tip, pixels, width, height, stride);
        _x11.Flush();
        _hoverTip = tip;
    }

    private void HideHoverTip()
    {
        if (_hoverTip != IntPtr.Zero)
        {
            _x11.DestroyWindow(_hoverTip);
            // The destroy is flushed so the tip disappears at once and doesn't wait for the next
            // batch of requests.
            _x11.Flush();
            _hoverTip = IntPtr.Zero;
        }
        // The owner and zone are reset even when no tip existed, so the next hover over the dot
        // always shows one.
        _hoverTipOwner = IntPtr.Zero;
        _hoverZone = TagClickAction.None;
    }

    /// <summary>
    /// Opens the rename editor on one badge. It is refused during a pick and a no-op on the badge
    /// already being edited. Worst case it blocks the pump for about 1s: up to 500ms for focus,
    /// then up to 500ms for the grab.
    /// </summary>
    private void BeginInlineEdit(TagOverlay overlay)
    {
        HideHoverTip();
        if (_pickActive || ReferenceEquals(_editingOverlay, overlay)) return;

        // One editor at a time — commit whatever is in flight first.
        if (_editingOverlay is not null) CommitInlineEdit();

        _editingOverlay = overlay;
        overlay.BeginEdit();
        // The badge is painted in edit state and raised before input is routed to it.
        overlay.Render();
        overlay.Reposition(forceRestack: true);

        // Route typing to the badge: input focus first, a keyboard grab as
        // the fallback.
        if (FocusBadgeForEdit(overlay.OverlayWindow))
            return;

        if (GrabKeyboardForEdit(overlay.OverlayWindow))
        {
            // Input now flows from a server-level keyboard grab — focus is
            // never pulled from whatever holds it.
            _editGrabbed = true;
            DiagnosticLogBuffer.Shared.Add("info", "rename",
                "Input focus refused; renaming in the badge via a keyboard grab.");
            return;
        }

        // Neither route accepted within the deadline: surrender rather than
        // wedge into a rename that silently takes no input.
        _editFocusRestore = IntPtr.Zero;
        // The editor is abandoned and the badge repainted out of edit state, leaving the stored
        // label untouched.
        _editingOverlay = null;
        overlay.EndEdit();
        overlay.Render();
        overlay.Reposition(forceRestack: true);
        DiagnosticLogBuffer.Shared.Add("warn", "rename",
            "No keyboard route for inline rename; the tag keeps its name.");
    }

    // ---- Inline editor input delivery --------------------------------------

    /// <summary>True while a keyboard grab is owned for an edit — mutual-exclusion partner of <see cref="_editFocusRestore"/>.</summary>
    private bool _editGrabbed;

    /// <summary>Window that held the pre-rename input focus (pump-thread only; IntPtr.Zero when the grab path — or no prior holder — is in use). Restored by <see cref="ReleaseEditInput"/> so a commit hands focus back.</summary>
    private IntPtr _editFocusRestore;

    /// <summary>
    /// Bounded SetInputFocus(badge) retry until the badge reads back as the
    /// input focus; on success captures the replaced holder for hand-back.
    /// The override-redirect window may need to finish mapping before the
    /// focus change can take. False when the deadline passes with no
    /// confirmed focus.
    /// </summary>
    private bool FocusBadgeForEdit(IntPtr badge)
    {
        // The holder is read before the first SetInputFocus, so the restore target is whoever had
        // focus before the rename and not the badge itself.
        IntPtr previous = _x11.GetInputFocus();
        long deadline = Environment.TickCount64 + EditGrabRetryWindowMs;
        while (true)
        {
            // The focus is read back because a SetInputFocus the server accepts may not take while
            // the badge is still mapping. Only a confirmed read-back counts.
            if (_x11.SetInputFocus(badge) && _x11.GetInputFocus() == badge)
            {
                // If the badge already held focus there is nothing to hand back; zero makes
                // ReleaseEditInput skip the restore.
                _editFocusRestore = previous == badge ? IntPtr.Zero : previous;
                return true;
            }
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(GrabRetryIntervalMs);
        }
    }

    /// <summary>
    /// Bounded GrabKeyboard(badge) retry — a refused (or not-yet-viewable)
    /// grab retries every 20ms until it succeeds or
    /// <see cref="EditGrabRetryWindowMs"/> passes.
    /// </summary>
    private bool GrabKeyboardForEdit(IntPtr badge)
    {
        long deadline = Environment.TickCount64 + EditGrabRetryWindowMs;
        while (true)
        {
            if (_x11.GrabKeyboard(badge)) return true;
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(GrabRetryIntervalMs);
        }
    }

    /// <summary>
    /// Releases whichever input owner the edit acquired — the keyboard grab or
    /// the hand-back of a taken focus — so commit and cancel both leave input
    /// where the user last had it.
    /// </summary>
    private void ReleaseEditInput()
    {
        // Flags are cleared before the X call, so a throwing call isn't repeated by a later
        // release.
        if (_editGrabbed)
        {
            _editGrabbed = false;
            _x11.UngrabKeyboard();
        }
        if (_editFocusRestore != IntPtr.Zero)
        {
            var restore = _editFocusRestore;
            _editFocusRestore = IntPtr.Zero;
            // A destroyed holder must NEVER be named by SetInputFocus
            // (BadWindow) — a previous holder may have closed mid-edit.
            if (_x11.IsWindowAlive(restore)) _x11.SetInputFocus(restore);
        }
    }

    private void CommitInlineEdit()
    {
        var overlay = _editingOverlay;
        if (overlay is null) return;

        // Surrounding spaces are trimmed, so input of only spaces commits as an empty label.
        string label = overlay.EditText.Trim();
        overlay.EndEdit();
        _editingOverlay = null;
        ReleaseEditInput();

        // Preserve anything the user changed while typing (e.g. a color cycle).
        _tags.Update(overlay.Tag.Id, label);
        overlay.Render();
        overlay.Reposition(forceRestack: true);
    }

    private void CancelInlineEdit()
    {
        var overlay = _editingOverlay;
        if (overlay is null) return;
        overlay.EndEdit();
        _editingOverlay = null;
        ReleaseEditInput();
        overlay.Render();
        overlay.Reposition(forceRestack: true);
    }

    /// <summary>
    /// Ends an open edit on <paramref name="overlay"/> without touching the
    /// tag's stored label (used before the overlay is disposed).
    /// </summary>
    private void EndEditIfEditing(TagOverlay overlay)
    {
        // Only the badge being edited is affected; any other overlay passes through untouched.
        if (!ReferenceEquals(_editingOverlay, overlay)) return;
        overlay.EndEdit();
        _editingOverlay = null;
        ReleaseEditInput();
    }

    /// <summary>Repaint + reposition after an edit-text change (caret move / typing).</summary>
    private static void RenderEditing(TagOverlay overlay)
    {
        overlay.Render();
        // Typing repaints without a restack; the forced restack happens at the start and end of
        // the edit.
        overlay.Reposition(forceRestack: false);
    }

    private void HandleKeyPress(X11Event evt)
    {
        if (_pickActive)
        {
            // The pick's keyboard grab routes every key here; only Esc on the
            // prompt is acted on.
            if (evt.Window == _pickPrompt && evt.KeySym == XK_Escape)
                CancelPick();
            // During a pick every key is swallowed here, and no editor can be open then.
            return;
        }

        var overlay = _editingOverlay;
        // Keys aimed at any window other than the badge being edited are ignored.
        if (overlay is null || evt.Window != overlay.OverlayWindow) return;

        // Navigation and editing keys act; plain printable keys insert.
        switch (evt.KeySym)
        {
            case XK_Escape:
                CancelInlineEdit();
                return;
            case XK_Return or XK_KP_Enter:
                CommitInlineEdit();
                return;
            case XK_BackSpace:
                if (overlay.EditBackspace()) RenderEditing(overlay);
                return;
            case XK_Delete or XK_KP_Delete:
                if (overlay.EditDelete()) RenderEditing(overlay);
                return;
            case XK_Left or XK_KP_Left:
                if (overlay.EditMoveCaret(direction: -1, toStart: false, toEnd: false))
                    RenderEditing(overlay);
                return;
            case XK_Right or XK_KP_Right:
                if (overlay.EditMoveCaret(direction: 1, toStart: false, toEnd: false))
                    RenderEditing(overlay);
                return;
            case XK_Home or XK_KP_Home:
                if (overlay.EditMoveCaret(direction: 0, toStart: true, toEnd: false))
                    RenderEditing(overlay);
                return;
            case XK_End or XK_KP_End:
                if (overlay.EditMoveCaret(direction: 0, toStart: false, toEnd: true))
                    RenderEditing(overlay);
                return;
        }

        // Any keysym not handled above inserts its text; keys with no text are ignored.
        if (!string.IsNullOrEmpty(evt.KeyText) && overlay.EditInsert(evt.KeyText))
            RenderEditing(overlay);
    }


    /// <summary>
    /// Unconditional cleanup of hover/pick/edit input state — ungrabs the
    /// keyboard and pointer, destroys the hover tooltip, and tears down an
    /// in-flight pick or edit — WITHOUT touching tag state (no overlay
    /// disposal, no tag updates). Used on pump exception and finally paths so
    /// a single X11-server error cannot leave the server's pointer/keyboard
    /// grab held and freeze input. Every step is wrapped independently so one
    /// throwing step cannot skip the others.
    /// </summary>
    private void AbortInteractions()
    {
        // Each step has its own catch, so one failure doesn't skip the ungrabs that follow.
        try { HideHoverTip(); } catch { /* ungrab below still runs */ }

        try
        {
            if (_pickActive)
            {
                EndPick();
                var completedCallback = _pickCompleted;
                _pickCompleted = null;
                completedCallback?.Invoke(false);
            }
        }
        catch
        {
        }

        try
        {
            // Drop the in-flight rename without saving — the overlay itself
            // stays and repaints from its unchanged label.
            if (_editingOverlay is not null)
            {
                _editingOverlay.EndEdit();
                _editingOverlay = null;
            }

            // Release the edit's grab or hand focus back so input isn't wedged.
            ReleaseEditInput();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The only thread that touches XCB. Each lap drains queued actions, handles pending events,
    /// polls positions, checks the pick deadline, then sleeps.
    /// </summary>
    private void PumpLoop()
    {
        // The first reposition poll comes one interval after the pump starts.
        long lastPolledAt = Environment.TickCount64 + PollIntervalMs;

        try
        {
            while (_running)
            {
                // A single malformed X event, property fetch, or repaint must not
                // terminate the pump and turn overlays into stale pixels until restart.
                // Queued actions and X events are best-effort; the loop must remain
                // alive and re-evaluate positions on every subsequent tick.
                try
                {
                    // Actions drain before events, so callers' requests are applied ahead of the
                    // events already waiting.
                    DrainActions();

                    // _running is rechecked per event so Dispose can stop a long burst part-way.
                    while (_running && _x11.PendingEvents() > 0)
                    {
                        if (_x11.NextEvent(out var evt))
                            HandleX11Event(evt);
                    }

                    // Reposition poll every ~33ms (30Hz).
                    long now = Environment.TickCount64;
                    if (now >= lastPolledAt)
                    {
                        PollReposition();
                        // The next poll is scheduled from now, not from the missed slot, so a slow
                        // lap doesn't cause back-to-back catch-up polls.
                        lastPolledAt = now + PollIntervalMs;
                    }

                    // Pick safety net: abandon a stuck grab after 30 seconds.
                    if (_pickActive && Environment.TickCount64 >= _pickDeadline)
                    {
                        CancelPick();
                    }

                    // Sleep until a new action arrives or the poll interval
                    // elapses — whichever first. Wake resets so the event is
                    // seen exactly once.
                    _wake.Wait(PollIntervalMs);
                    // A Set that lands between Wait returning and this Reset is cleared. Nothing
                    // is lost: the action is still queued, and the next lap drains it before
                    // waiting again.
                    _wake.Reset();
                }
                catch (Exception ex)
                {
                    // Grabs are released before logging, so an exception mid-pick or mid-edit
                    // never leaves input frozen while the loop continues.
                    AbortInteractions();
                    DiagnosticLogBuffer.Shared.Add("warn", "backend",
                        "Transient X11 pump loop error; continuing.", ex);
                }
            }
        }
        finally
        {
            // The loop ended (shutdown) or something escaped the catch above.
            // Release the inputs and any surviving hover/pick/edit state from
            // THIS thread so the session keeps its keyboard.
            AbortInteractions();
        }
    }

    private void HandleX11Event(X11Event evt)
    {
        switch (evt.Kind)
        {
            case X11EventKind.Configure:
                // A config change on the TARGET window refreshes positions (it
                // may have moved/resized); the overlay window itself being moved
                // is pulled back.
                RepositionOverlaysFor(evt.Window);
                break;

            case X11EventKind.Mapped:
                RepositionOverlaysFor(evt.Window);
                break;

            case X11EventKind.Unmapped:
                // Badges hide with their target; a later Mapped event repositions them.
                foreach (var overlay in OverlaysForTarget(evt.Window))
                    overlay.Hide();
                break;

            case X11EventKind.Destroyed:
                HandleTargetDestroyed(evt.Window);
                break;

            case X11EventKind.PropertyChanged:
                // A property changed on a watched window; refresh its badges.
                RepositionOverlaysFor(evt.Window);
                break;

            case X11EventKind.Expose:
                foreach (var overlay in _overlays.Values)
                {
                    if (overlay.OverlayWindow == evt.Window)
                        overlay.Render();
                }
                break;

            case X11EventKind.ButtonPress:
                // During a pick the grab delivers the press here: note it so
                // the matching release completes the pick.
                if (_pickActive) { _pickSawPress = true; break; }
                // Outside a pick, presses go to badge handling.
                HandleOverlayClick(evt);
                break;

            case X11EventKind.ButtonRelease:
                // The pick's pointer grab delivers the release here.
                HandlePickRelease(evt);
                break;

            case X11EventKind.KeyPress:
                HandleKeyPress(evt);
                break;

            case X11EventKind.PointerMoved:
                HandleOverlayHover(evt);
                break;

            case X11EventKind.PointerLeft:
                HideHoverTip();
                break;

            case X11EventKind.FocusLost:
                // Focus landed elsewhere (another window, the desktop), which
                // commits an inline edit. While _editGrabbed the keyboard GRAB
                // holds all input, so focus loss is ignored.
                if (_editGrabbed) break;
                // Only focus loss on the badge being edited commits; other windows' focus changes
                // pass.
                var editing = _editingOverlay;
                if (editing is not null && evt.Window == editing.OverlayWindow)
                {
                    // The commit ends the rename; focus stays with the NEW
                    // holder rather than being handed back.
                    _editFocusRestore = IntPtr.Zero;
                    // This clears _editingOverlay, so a later FocusLost for the same badge matches
                    // nothing.
                    CommitInlineEdit();
                }

                break;
        }
    }

    private void HandleOverlayClick(X11Event evt)
    {
        HideHoverTip();
        TagOverlay? target = null;
        foreach (var overlay in _overlays.Values)
        {
            if (overlay.OverlayWindow == evt.Window)
            {
                target = overlay;
                break;
            }
        }

        // Presses on windows that aren't badges are ignored.
        if (target is null) return;

        // Right-click on a tag badge opens the inline label rename editor.
        // The action cluster (cycle/remove/activate) is LEFT-CLICK only.
        // Commit on Enter / click-away, Esc cancels (HandleKeyPress).
        if (evt.Button == 3)
        {
            BeginInlineEdit(target);
            return;
        }

        // Only buttons 1 and 3 act; middle and scroll buttons fall through.
        if (evt.Button != 1) return;

        var action = target.HitTest(evt.X, evt.Y);

        // Any other interaction finishes the pending rename first — EXCEPT a
        // second hit on the SAME badge's label, which keeps editing in place.
        if (_editingOverlay is not null)
        {
            // A repeat click on the label of the badge already being edited is ignored, so the
            // caret and text survive. Any other zone or badge commits first.
            if (ReferenceEquals(target, _editingOverlay) && action == TagClickAction.EditLabel)
                return;
            CommitInlineEdit();
        }

        switch (action)
        {
            case TagClickAction.CycleColor:
                var entry = TagPalette.EntryAfter(target.Tag.BgColor);
                // The background and text colour come from one palette entry, so the pair always
                // stays matched.
                _tags.Update(target.Tag.Id, bgColor: entry.Bg, textColor: entry.Text);
                target.Render();
                break;

            case TagClickAction.Remove:
                EndEditIfEditing(target);
                if (_overlays.Remove(target.Tag.Id, out var removed))
                    removed.Dispose();
                _tags.Remove(target.Tag.Id);
                break;

            case TagClickAction.EditLabel:
                // Same rename editor that right-click and tag creation reach.
                BeginInlineEdit(target);
                break;

            case TagClickAction.ActivateTarget:
                // A tag with no target has nothing to raise; after activating, the badge is
                // restacked above it.
                if (target.Tag.TargetXid != IntPtr.Zero)
                {
                    _x11.ActivateWindow(target.Tag.TargetXid);
                    target.Reposition(forceRestack: true);
                }

                break;
        }
    }

    private void HandleTargetDestroyed(IntPtr target)
    {
        HideHoverTip();
        // Ids are collected first and removed after the loop, because removing from a Dictionary
        // while enumerating it throws. Every badge whose target is the destroyed window goes,
        // since one window can carry several tags.
        var removedIds = new List<string>();
        foreach (var (id, overlay) in _overlays)
        {
            if (overlay.Tag.TargetXid != target) continue;
            EndEditIfEditing(overlay);
            overlay.Dispose();
            removedIds.Add(id);
        }

        foreach (var id in removedIds)
        {
            _overlays.Remove(id);
            _tags.Remove(id);
        }
    }

    private void RepositionOverlaysFor(IntPtr window)
    {
        foreach (var overlay in _overlays.Values)
        {
            if (overlay.Tag.TargetXid == window)
                overlay.Reposition(forceRestack: true);
            // The overlay window itself tripping Configure (e.g. a WM nudged
            // it) is corrected without forcing a restack.
            else if (overlay.OverlayWindow == window)
                overlay.Reposition(forceRestack: false);
        }
    }

    private IEnumerable<TagOverlay> OverlaysForTarget(IntPtr target)
    {
        // Lazily evaluated; callers iterate it at once, and Hide leaves the dictionary unchanged.
        return _overlays.Values.Where(o => o.Tag.TargetXid == target);
    }

    /// <summary>
    /// ~30Hz tick: every badge gets a geometry refresh without a forced
    /// restack; restacks are event-driven (Configure/Mapped).
    /// </summary>
    private void PollReposition()
    {
        foreach (var overlay in _overlays.Values)
            overlay.Reposition(forceRestack: false);
    }

    /// <summary>
    /// Creates the override-redirect overlay for <paramref name="tag"/>,
    /// watches its target, and registers it. Pump-thread only.
    /// </summary>
    private void AttachOverlay(Tag tag)
    {
        // A tag with a zero Xid stays in the manager but never gets a badge.
        if (tag.TargetXid == IntPtr.Zero) return;
        // The target is watched first, so its Configure, Unmapped and Destroyed events reach the
        // pump.
        _x11.WatchWindow(tag.TargetXid);

        // Re-attaching the same tag id disposes the old badge before the new one replaces it.
        if (_overlays.TryGetValue(tag.Id, out var existing))
            existing.Dispose();

        var overlay = new TagOverlay(_x11, tag, _styleProvider);
        _overlays[tag.Id] = overlay;
        overlay.Attach();
    }

    // ---- Cross-thread marshalling -------------------------------------------

    private void Enqueue(Action action)
    {
        // Before Start or after Dispose the action is dropped silently, so a fire-and-forget call
        // does nothing.
        if (!_running) return;
        lock (_queueGate)
        {
            _pendingActions.Enqueue(action);
        }

        // Set outside the lock; the pump re-reads the queue under the lock itself.
        _wake.Set();
    }

    private void DrainActions()
    {
        while (true)
        {
            Action? action;
            // The lock covers only the dequeue. The action runs unlocked so it can enqueue further
            // actions without blocking.
            lock (_queueGate)
            {
                if (_pendingActions.Count == 0) break;
                action = _pendingActions.Dequeue();
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Drop the throwing action and keep draining: one bad queued
                // XCB call (e.g. a window destroyed while another thread was
                // queuing a repaint) must not stall every queued action behind
                // it, nor kill the pump thread (which would leave the X11 link
                // open but inert).
                DiagnosticLogBuffer.Shared.Add("warn", "backend",
                    "Queued pump action threw; continuing.", ex);
            }
        }
    }

    /// <summary>
    /// Synchronous bridge onto the pump thread for XCB calls that need to
    /// return a value (<see cref="ListWindows"/>). Normally called off the
    /// pump (UI thread). The reply is bounded by <see cref="PumpCallTimeout"/>
    /// — a stalled X server must not pin the UI thread — and a timeout
    /// resolves to <paramref name="fallback"/>, matching the !_running fast path.
    /// </summary>
    private T RunOnPump<T>(Func<T> func, T fallback)
    {
        // The same fallback as a timeout. Nothing is queued because no pump will drain it.
        if (!_running) return fallback;
        // Re-entrant guard: a value-returning call issued FROM the pump thread
        // would wait on an action only the blocked pump can dequeue — run it
        // inline instead.
        if (Thread.CurrentThread == _pumpThread)
            return func();

        // These locals are captured by the queued closure. The caller reads them only after the
        // event is signalled, so a throwing func leaves result at fallback and sets error instead.
        T result = fallback;
        Exception? error = null;
        var done = new ManualResetEventSlim(false);
        int finished = 0;  // 0 → pending, 1 → pump finished or caller timed out
        Enqueue(() =>
        {
            try { result = func(); }
            // Capture for rethrow on the caller's thread.
            catch (Exception ex) { error = ex; }
            finally
            {
                // Whoever swaps the flag first decides who frees the event:
                // if the pump wins, it signals the waiting caller; if the
                // caller already timed out and abandoned the wait, the pump
                // is the only one left and disposes the event here.
                if (Interlocked.CompareExchange(ref finished, 1, 0) == 0)
                {
                    try { done.Set(); }
                    catch (ObjectDisposedException) { }  // caller disposed it concurrently
                }
                else
                {
                    done.Dispose();
                }
            }
        });

        // A timeout here means the pump has not finished the action. The event must not be
        // disposed under it unless the pump has already run. The CompareExchange below decides
        // which side frees it.
        if (!done.Wait(PumpCallTimeout))
        {
            DiagnosticLogBuffer.Shared.Add("warn", "backend",
                $"RunOnPump timed out after {PumpCallTimeout.TotalSeconds:0}s; " +
                "returning fallback.");
            // If the caller wins the flag, the pump action disposes the event
            // when it finally runs; otherwise the pump already finished and
            // the event is freed here.
            if (Interlocked.CompareExchange(ref finished, 1, 0) == 0)
                return fallback;
            // The pump finished in the gap between the timed-out Wait and the flag swap. It has
            // already signalled and left disposal to this side, and its late result is discarded.
            done.Dispose();
            return fallback;
        }
        // On the normal path the pump won the flag and only signalled, so the caller owns the
        // event and frees it here.
        done.Dispose();
        if (error is not null) throw error;
        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cleared first: Enqueue and RunOnPump then refuse new work, and the pump loop exits at
        // its next check.
        _running = false;
        // Wakes the pump so it doesn't sleep out its poll interval before seeing _running go
        // false.
        _wake.Set();

        // Join BEFORE closing the Display: tag mutations are pump-only, so a
        // queued action can still be mid-flight here.
        bool pumpStopped = true;
        try
        {
            // Bounded, so a stalled X server cannot make session exit hang.
            pumpStopped = _pumpThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
        }
        catch
        {
            // Never let a surprise Thread.Join throw out of Dispose and mask
            // the shutdown path. Treat an error as "didn't stop in time" — the
            // safe branch.
            pumpStopped = false;
        }

        // The pump may still be running, so overlays and the display are left alone; closing them
        // under it could fault mid-call.
        if (!pumpStopped)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "backend",
                "Pump thread did not stop within 2s on Dispose; skipping XCloseDisplay (leaking Display).");
            _wake.Dispose();
            return;
        }

        // Safe only after the join, because overlays are otherwise touched only by the pump.
        foreach (var overlay in _overlays.Values)
            overlay.Dispose();
        _overlays.Clear();

        // Disposed only after the pump joined, so its final lap can't wake a
        // disposed event.
        _x11.Dispose();
        _wake.Dispose();
    }
}
