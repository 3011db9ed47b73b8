/*
 * Keeps the single shared list of window tags and the user settings that shape them. CreateTag
 * gives a window handle a TagLabel in the next palette color and makes that window the label's
 * owner. A dispatcher timer then calls UpdatePositions about 60 times a second; it drops tags
 * whose windows are gone, hides labels of invisible windows, and places the rest above their
 * window through PositionLabel. The palette and every other setting share one JSON file: the
 * constructor reads the palette, then the other settings, then reconciles verbose diagnostics with
 * Log, and SavePalette writes all of them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalTags.Services;

namespace TerminalTags;

public class TagManager
{
    public List<Tag> Tags { get; } = new();
    /// <summary>
    /// Indexed modulo its count by CreateTag, RebuildAllTags and CycleColor, so a tag's stored
    /// ColorIndex still resolves after the palette is replaced with a shorter one.
    /// </summary>
    public List<PaletteEntry> Palette { get; private set; }
    public int ShapeRadius { get; set; } = 6;
    public string FontName { get; set; } = "Cascadia Mono";
    public string HotkeyString { get; set; } = "Ctrl + Shift + `";
    public bool StartWithWindows { get; set; }
    public bool BigTags { get; set; }
    public bool AnalyticsDisabled { get; set; }

    /// <summary>
    /// Defaults to true, unlike the other flags, and stays true unless the settings file holds the
    /// key.
    /// </summary>
    public bool DiagnosticsEnabled { get; set; } = true;

    // Verbose diagnostics mode: off by default. The enabling timestamp (UTC)
    // is persisted so the mode auto-disables after 24 hours.
    public bool VerboseDiagnosticsEnabled { get; set; }
    /// <summary>
    /// Stored as a round-trip ("o") string. ApplyVerboseSettings clears it whenever verbose mode
    /// ends up off.
    /// </summary>
    public DateTimeOffset? VerboseEnabledAt { get; set; }

    private bool _installBetaUpdates;
    public bool InstallBetaUpdates
    {
        get => _installBetaUpdates;
        set => _installBetaUpdates = value;
    }

    public bool PayFirstAppFirstOpened { get; set; }

    public bool HasShownTrayNotice { get; set; }

    public bool HasCompletedTagDemo { get; set; }

    /// <summary>
    /// TagCreated fires after the new label is shown and focused. TagTextChanged fires on every
    /// committed edit and once after RebuildAllTags.
    /// </summary>
    public event Action TagCreated;
    public event Action TagTextChanged;

    /// <summary>
    /// Backgrounds use alpha 242. Alpha is not saved, and LoadPalette restores 242, so loaded
    /// colors keep the same translucency. Callers copy this list into Palette, so later edits to
    /// Palette leave it untouched.
    /// </summary>
    public static readonly List<PaletteEntry> DefaultPalette = new()
    {
        new PaletteEntry { Background = Color.FromArgb(242, 61, 153, 230), TextColor = Colors.White },    // blue
        new PaletteEntry { Background = Color.FromArgb(242, 77, 191, 115), TextColor = Colors.White },    // green
        new PaletteEntry { Background = Color.FromArgb(242, 235, 128, 38), TextColor = Colors.White },    // orange
        new PaletteEntry { Background = Color.FromArgb(242, 199, 61, 61), TextColor = Colors.White },     // red
        new PaletteEntry { Background = Color.FromArgb(242, 148, 77, 184), TextColor = Colors.White },    // purple
        new PaletteEntry { Background = Color.FromArgb(242, 224, 191, 13), TextColor = Colors.White },    // yellow
        new PaletteEntry { Background = Color.FromArgb(242, 230, 97, 140), TextColor = Colors.White },    // pink
        new PaletteEntry { Background = Color.FromArgb(242, 26, 173, 166), TextColor = Colors.White },    // teal
    };

    /// <summary>
    /// Grows without limit and is reduced modulo the palette size at each use. With 8 entries, the
    /// ninth tag gets 8 % 8 = 0, the first color again.
    /// </summary>
    private int _nextColorIndex;
    /// <summary>
    /// Held in a field so the timer driving UpdatePositions stays referenced for the manager's
    /// lifetime.
    /// </summary>
    private readonly DispatcherTimer _timer;

    private TagManager()
    {
        // Palette must be set before ApplyVerboseSettings, because that method may call
        // SavePalette, which serializes Palette.
        Palette = LoadPalette() ?? new List<PaletteEntry>(DefaultPalette);
        LoadSettings();
        ApplyVerboseSettings();

        // 16.67 ms is one frame at 60 Hz. Render priority runs the ticks alongside WPF rendering
        // work.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16.666666666666668)
        };
        _timer.Tick += (_, _) => UpdatePositions();
        _timer.Start();
    }

    public void CreateTag(IntPtr hwnd)
    {
        // One tag per window: a repeat call for the same handle returns before the color counter
        // advances.
        if (Tags.Any(t => t.Hwnd == hwnd)) return;

        var colorIndex = _nextColorIndex % Palette.Count;
        var entry = Palette[colorIndex];
        _nextColorIndex++;

        string processName = "Unknown";
        // Any failure, such as a window that closed or a process that denies access, leaves the
        // name as "Unknown".
        try { NativeMethods.GetWindowThreadProcessId(hwnd, out var procId);
            processName = Process.GetProcessById((int)procId).ProcessName; }
        catch { }

        var label = new TagLabel(entry.Background, entry.TextColor, ShapeRadius, FontName, BigTags);
        // The callbacks capture the handle, not the tag, and look the tag up again, so they do
        // nothing once the tag is removed.
        label.OnClose = () => RemoveTag(hwnd);
        label.OnColorCycle = () => CycleColor(hwnd);
        label.OnTextCommitted = text =>
        {
            var t = Tags.FirstOrDefault(tg => tg.Hwnd == hwnd);
            if (t != null) t.Text = text;
            TagTextChanged?.Invoke();
        };

        var tag = new Tag
        {
            Hwnd = hwnd,
            BackgroundColor = entry.Background,
            TextColor = entry.TextColor,
            ColorIndex = colorIndex,
            ProcessName = processName,
            Label = label,
        };
        Tags.Add(tag);

        // Runs before Show, so the label usually has no presentation source yet. GetDpiScale then
        // gives 1.0 and ActualWidth may be 0 (the 200 fallback applies) until the next timer tick
        // corrects the position.
        PositionLabel(tag);
        label.Show();
        // Make the tagged window the label's owner.
        var labelHwnd = label.Hwnd;
        // A zero handle means the label window has no native window yet. Setting GWLP_HWNDPARENT
        // on a top-level window sets its owner, which keeps the label above that window in
        // z-order.
        if (labelHwnd != IntPtr.Zero)
        {
            SetWindowLongPtr(labelHwnd, GWLP_HWNDPARENT, hwnd);
        }
        // Focus goes to the text field so the user can type the tag name at once.
        label.FocusTextField();

        TagCreated?.Invoke();
    }

    // Destroys and recreates every tag's label, keeping each tag's text.
    public void RebuildAllTags()
    {
        foreach (var tag in Tags)
        {
            // Read before Close so the text survives the swap to the new label.
            var currentText = tag.Label?.Text ?? "";
            tag.Label?.Close();

            var entry = Palette[tag.ColorIndex % Palette.Count];
            var label = new TagLabel(entry.Background, entry.TextColor, ShapeRadius, FontName, BigTags);
            // Unlike CreateTag, these callbacks capture the tag itself, so commits write tag.Text
            // without a lookup.
            label.OnClose = () => RemoveTag(tag.Hwnd);
            label.OnColorCycle = () => CycleColor(tag.Hwnd);
            label.OnTextCommitted = text =>
            {
                tag.Text = text;
                TagTextChanged?.Invoke();
            };
            label.Text = currentText;
            tag.Text = currentText;
            tag.Label = label;
            // The cached Last* values describe the old label. PositionLabel skips any write that
            // matches the cache, so the new label would otherwise miss its MaxWidth, Left and Top.
            tag.InvalidatePositionCache();

            PositionLabel(tag);
            label.Show();
            var labelHwnd = label.Hwnd;
            if (labelHwnd != IntPtr.Zero)
            {
                SetWindowLongPtr(labelHwnd, GWLP_HWNDPARENT, tag.Hwnd);
            }
        }
        // A single notification after all labels are rebuilt, not one per tag.
        TagTextChanged?.Invoke();
    }

    public void RemoveTag(IntPtr hwnd)
    {
        var tag = Tags.FirstOrDefault(t => t.Hwnd == hwnd);
        if (tag == null) return;

        tag.Label?.Close();
        Tags.Remove(tag);
    }

    public void RemoveAll()
    {
        // Closing works on a copy of the list; the list is cleared only after every label is
        // closed.
        foreach (var tag in Tags.ToList())
            tag.Label?.Close();
        Tags.Clear();
    }

    private void CycleColor(IntPtr hwnd)
    {
        var tag = Tags.FirstOrDefault(t => t.Hwnd == hwnd);
        if (tag == null) return;

        // Wraps around the palette: with 8 entries, index 7 moves to 0.
        tag.ColorIndex = (tag.ColorIndex + 1) % Palette.Count;
        var entry = Palette[tag.ColorIndex];
        tag.BackgroundColor = entry.Background;
        tag.TextColor = entry.TextColor;
        tag.Label?.UpdateColors(entry.Background, entry.TextColor);
    }

    // Poll at 60fps for window moves, resizes, visibility, and DPI changes
    private void UpdatePositions()
    {
        // Dead handles are collected and removed after the loop, because RemoveTag changes Tags,
        // and changing a List during foreach throws.
        var toRemove = new List<IntPtr>();

        foreach (var tag in Tags)
        {
            // IsWindow is false once the handle is destroyed, so the tag is dropped along with its
            // label.
            if (!IsWindow(tag.Hwnd))
            {
                toRemove.Add(tag.Hwnd);
                continue;
            }

            // A hidden window keeps its tag. The label is only hidden, and ShowIfHidden brings it
            // back when the window reappears.
            if (!IsWindowVisible(tag.Hwnd))
            {
                tag.Label?.Hide();
                continue;
            }

            PositionLabel(tag);
            tag.Label?.ShowIfHidden();
        }

        foreach (var hwnd in toRemove)
            RemoveTag(hwnd);
    }

    // Positions a tag's label just above the tagged window.
    private void PositionLabel(Tag tag)
    {
        // If the rectangle can't be read, the label stays where it was for this tick.
        if (!GetWindowRect(tag.Hwnd, out var windowRect)) return;
        if (tag.Label == null) return;

        // GetWindowRect returns physical pixels, and dividing by the label's device scale converts
        // them to WPF units. At 150% scale, a window top of 300 px becomes 200.
        var dpiScale = GetDpiScale(tag.Label);
        var aboveTop = windowRect.Top / dpiScale;
        var aboveLeft = windowRect.Left / dpiScale;
        var windowWidth = (windowRect.Right - windowRect.Left) / dpiScale;

        // The label may grow to the window's width plus 20, but never below its own MinWidth.
        var maxWidth = Math.Max(tag.Label.MinWidth, windowWidth + 20);
        // The label frame has a 10-unit margin on each side of the pill, so 20 is subtracted here
        // and 10 is subtracted from left and top below. For an 800-wide window and a 120-wide
        // label, the pill is 100 wide, finalLeft is windowLeft + 350 and the frame goes to
        // windowLeft + 340.
        var textWidth = tag.Label.ActualWidth > 0 ? tag.Label.ActualWidth : 200;
        var pillWidth = textWidth - 20;
        var pillHeight = TagLabel.PillHeight(BigTags);

        var finalLeft = aboveLeft + (windowWidth - pillWidth) / 2;
        // The pill sits 2 units above the window's top edge. If that falls above the monitor's
        // work area, as with a maximized window, it moves 4 units inside the window instead.
        var finalTop = aboveTop - pillHeight - 2;
        // Don't position above the work area
        if (finalTop < WorkAreaTopDips(windowRect, dpiScale))
            finalTop = aboveTop + 4;

        // Only write the MaxWidth/Left/Top properties when the value actually changed.
        var frameLeft = finalLeft - 10;
        var frameTop = finalTop - 10;

        // Writes under 0.01 units apart are skipped so that each 60 Hz tick doesn't reposition an
        // unmoved label.
        if (!DipEquals(tag.LastMaxWidth, maxWidth))
        {
            tag.Label.MaxWidth = maxWidth;
            tag.LastMaxWidth = maxWidth;
        }
        if (!DipEquals(tag.LastLeft, frameLeft))
        {
            tag.Label.Left = frameLeft;
            tag.LastLeft = frameLeft;
        }
        if (!DipEquals(tag.LastTop, frameTop))
        {
            tag.Label.Top = frameTop;
            tag.LastTop = frameTop;
        }
    }

    /// <summary>
    /// A NaN cache value never counts as equal, so a reset cache always forces the next write.
    /// </summary>
    private static bool DipEquals(double a, double b) =>
        !double.IsNaN(a) && Math.Abs(a - b) < 0.01;

    // Top of the work area (dips) of the monitor containing the window, so the
    // tag never goes above it.
    private static double WorkAreaTopDips(RECT windowRect, double dpiScale)
    {
        // Any failure gives 0, so only labels that would go above coordinate 0 are moved down.
        try
        {
            // Match the window to a monitor by its center so a window straddling
            // two displays resolves deterministically.
            var cx = (windowRect.Left + windowRect.Right) / 2;
            var cy = (windowRect.Top + windowRect.Bottom) / 2;
            // The work area top is divided by the same scale as the window rectangle, so both
            // values use the same units.
            var work = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cx, cy)).WorkingArea;
            return work.Top / dpiScale;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns 1.0 while the visual has no presentation source, for example before the label is
    /// first shown.
    /// </summary>
    private static double GetDpiScale(System.Windows.Media.Visual visual)
    {
        var source = PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget != null)
            return source.CompositionTarget.TransformToDevice.M11;
        return 1.0;
    }

    public void SavePalette()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Each entry becomes six 0–1 fractions: background RGB, then text RGB. Alpha is not
        // stored.
        var data = Palette.Select(p => new double[]
        {
            p.Background.R / 255.0, p.Background.G / 255.0, p.Background.B / 255.0,
            p.TextColor.R / 255.0, p.TextColor.G / 255.0, p.TextColor.B / 255.0,
        }).ToArray();
        // Rewrites the whole settings file, not just the palette, so any change made through this
        // method persists every setting. Write errors are not caught here.
        File.WriteAllText(SettingsPath,
            System.Text.Json.JsonSerializer.Serialize(new
            {
                palette = data,
                shapeRadius = ShapeRadius,
                fontName = FontName,
                hotkey = HotkeyString,
                startWithWindows = StartWithWindows,
                bigTags = BigTags,
                analyticsDisabled = AnalyticsDisabled,
                diagnosticsEnabled = DiagnosticsEnabled,
                verboseDiagnosticsEnabled = VerboseDiagnosticsEnabled,
                verboseEnabledAt = VerboseEnabledAt?.ToString("o"),
                installBetaUpdates = InstallBetaUpdates,
                payFirstAppFirstOpened = PayFirstAppFirstOpened,
                hasShownTrayNotice = HasShownTrayNotice,
                hasCompletedTagDemo = HasCompletedTagDemo,
            }));
    }

    private List<PaletteEntry> LoadPalette()
    {
        try
        {
            // Null sends the constructor to DefaultPalette. A missing file, a missing "palette"
            // property, or an entry with fewer than six numbers all end here or in the catch.
            if (!File.Exists(SettingsPath)) return null;
            var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var palette = doc.RootElement.GetProperty("palette");
            return palette.EnumerateArray().ToList().Select((JsonElement el) =>
            {
                var values = el.EnumerateArray().Select((JsonElement v) => v.GetDouble()).ToArray();
                return new PaletteEntry
                {
                    Background = Color.FromArgb(242, (byte)(values[0] * 255), (byte)(values[1] * 255), (byte)(values[2] * 255)),
                    TextColor = Color.FromArgb(255, (byte)(values[3] * 255), (byte)(values[4] * 255), (byte)(values[5] * 255)),
                };
            }).ToList();
        }
        catch
        {
            return null;
        }
    }

    // Read every property defensively so a file missing some settings still
    // loads the ones it has.
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var root = doc.RootElement;
            // Each key is optional, but a value of the wrong JSON kind throws out of the block, so
            // the keys read after it keep their defaults.
            if (root.TryGetProperty("shapeRadius", out var sr)) ShapeRadius = sr.GetInt32();
            if (root.TryGetProperty("fontName", out var fn)) FontName = fn.GetString() ?? "Cascadia Mono";
            if (root.TryGetProperty("hotkey", out var hk)) HotkeyString = hk.GetString() ?? "Ctrl + Shift + `";
            if (root.TryGetProperty("startWithWindows", out var sw)) StartWithWindows = sw.GetBoolean();
            if (root.TryGetProperty("bigTags", out var bt)) BigTags = bt.GetBoolean();
            if (root.TryGetProperty("analyticsDisabled", out var ad)) AnalyticsDisabled = ad.GetBoolean();
            if (root.TryGetProperty("diagnosticsEnabled", out var de)) DiagnosticsEnabled = de.GetBoolean();
            if (root.TryGetProperty("verboseDiagnosticsEnabled", out var vd)) VerboseDiagnosticsEnabled = vd.GetBoolean();
            // A null or unparsable timestamp leaves VerboseEnabledAt null, which
            // ApplyVerboseSettings treats as "start the window now".
            if (root.TryGetProperty("verboseEnabledAt", out var vea)
                && vea.ValueKind != JsonValueKind.Null
                && DateTimeOffset.TryParse(vea.GetString(), out var veaDate))
                VerboseEnabledAt = veaDate;
            if (root.TryGetProperty("installBetaUpdates", out var ibu)) InstallBetaUpdates = ibu.GetBoolean();
            if (root.TryGetProperty("payFirstAppFirstOpened", out var payOpened)) PayFirstAppFirstOpened = payOpened.GetBoolean();
            if (root.TryGetProperty("hasShownTrayNotice", out var shownTrayNotice)) HasShownTrayNotice = shownTrayNotice.GetBoolean();
            if (root.TryGetProperty("hasCompletedTagDemo", out var completedDemo)) HasCompletedTagDemo = completedDemo.GetBoolean();
        }
        catch { }
    }

    // Called after the persisted verbose settings are loaded. Restores the
    // active mode if the 24h window has not expired, otherwise turns it off.
    public void ApplyVerboseSettings()
    {
        // Collects every change so the file is written at most once.
        bool needsSave = false;
        if (VerboseDiagnosticsEnabled)
        {
            // Enabled at 09:00 UTC and loaded 25 hours later, the elapsed time exceeds 24 h, so
            // the mode is switched off.
            if (VerboseEnabledAt is { } enabledAt
                && DateTimeOffset.UtcNow - enabledAt > TimeSpan.FromHours(24))
            {
                VerboseDiagnosticsEnabled = false;
                VerboseEnabledAt = null;
                needsSave = true;
            }
            else if (VerboseEnabledAt == null)
            {
                // Missing timestamp: start the 24h window now rather than
                // disabling.
                VerboseEnabledAt = DateTimeOffset.UtcNow;
                needsSave = true;
            }
        }
        else if (VerboseEnabledAt != null)
        {
            VerboseEnabledAt = null;
            needsSave = true;
        }

        // Log applies its own expiry check. If it reports verbose mode off, the settings below
        // follow it.
        Log.RestoreVerboseMode(VerboseDiagnosticsEnabled, VerboseEnabledAt);
        Log.CheckVerboseExpiry();
        if (!Log.VerboseModeEnabled && VerboseDiagnosticsEnabled)
        {
            VerboseDiagnosticsEnabled = false;
            VerboseEnabledAt = null;
            needsSave = true;
        }
        if (needsSave)
            SavePalette();
    }

    public void ResetPalette()
    {
        // Tags already shown keep their current colors until they are cycled or rebuilt.
        Palette = new List<PaletteEntry>(DefaultPalette);
        SavePalette();
    }

    private static readonly string SettingsPath = AppPaths.SettingsFile;

    // Static fields start in the order written, and the constructor reads DefaultPalette and
    // SettingsPath, so the instance comes after them.
    public static readonly TagManager Instance = new();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>
    /// Index for SetWindowLongPtr that sets a top-level window's owner.
    /// </summary>
    private const int GWLP_HWNDPARENT = -8;
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Matches the Win32 RECT layout. Values are screen coordinates in physical pixels.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }
}
