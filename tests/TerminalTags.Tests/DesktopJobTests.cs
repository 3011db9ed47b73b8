/*
 * Drives two desktop pieces against a live session bus and X display. One is the tray controller's
 * menu, exported over D-Bus and reached through gdbus calls. The other is the global hotkey, set
 * off by synthetic key events through XTEST. The tray test starts a separate watcher process,
 * waits for its ready line and then for the registration line it prints, and takes the tray's bus
 * name from that line. The hotkey test counts Triggered events after a partial chord and then
 * after the full chord.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TerminalTags.Input;
using TerminalTags.Platform.Linux;
using Xunit;

namespace TerminalTags.Tests;

// The hotkey test types on the shared X display, so the class runs apart from the GTK tests.
[Collection("Gtk")]
public class DesktopJobTests
{
    /// <summary>
    /// Passes each argument separately and reads stdout and then stderr. The test fails, with that
    /// combined output as its message, unless gdbus exits with status zero within ten seconds.
    /// </summary>
    private static string RunGdbus(params string[] args)
    {
        var start = new ProcessStartInfo("gdbus") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(10_000) && process.ExitCode == 0, output);
        return output;
    }

    [Fact]
    public void TrayRegistersWithTheWatcherServesItsMenuAndRunsAClickedRow()
    {
        // The watcher runs from the test output directory and is killed in the finally block,
        // whatever the outcome.
        using var watcher = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "SnWatcher.dll")}\"")
            { RedirectStandardOutput = true })!;
        try
        {
            Assert.Contains("ready", watcher.StandardOutput.ReadLine());
            var quit = false;
            var tagged = false;
            // The tagged and quit flags are checked only after the tray is disposed and both gdbus
            // click calls have returned.
            using (var tray = new TrayController())
            {
                tray.MenuProvider = () =>
                [
                    TrayMenuItem.ActionItem(100, "Tag a Window", () => tagged = true),
                    TrayMenuItem.ActionItem(101, "Quit", () => quit = true),
                ];
                tray.Start();
                // The watcher prints "StatusNotifierItemRegistered <bus name>/StatusNotifierItem".
                var read = watcher.StandardOutput.ReadLineAsync();
                Assert.True(read.Wait(10_000), "the tray did not register");
                // Example: the line "StatusNotifierItemRegistered :1.42/StatusNotifierItem" gives
                // ":1.42", which is the second space-separated word cut at its first slash.
                var item = read.Result!.Split(' ')[1].Split('/')[0];

                // GetLayout with parent 0, depth -1 and an empty property list asks for the whole
                // menu tree with all properties. Its printed form is then searched for each label.
                var layout = RunGdbus("call", "--session", "--dest", item, "--object-path", "/MenuBar",
                    "--method", "com.canonical.dbusmenu.GetLayout", "--", "0", "-1", "[]");
                Assert.Contains("'label': <'Tag a Window'>", layout);
                Assert.Contains("'label': <'Quit'>", layout);
                // A host may batch its clicks through EventGroup.
                RunGdbus("call", "--session", "--dest", item, "--object-path", "/MenuBar",
                    "--method", "com.canonical.dbusmenu.EventGroup", "[(100, 'clicked', <int32 0>, uint32 0)]");
                // The second row is clicked through the single Event method, so both dispatch
                // paths are exercised.
                RunGdbus("call", "--session", "--dest", item, "--object-path", "/MenuBar",
                    "--method", "com.canonical.dbusmenu.Event", "101", "clicked", "<int32 0>", "0");
            }
            Assert.True(tagged);
            Assert.True(quit);
        }
        finally { watcher.Kill(); }
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(nint display, uint keycode, bool isPress, nuint delay);

    /// <summary>Presses the keysyms in order through XTEST, each held across the hook's 30 ms polls, then releases them.</summary>
    private static void Press(nint display, params nint[] keysyms)
    {
        // Each key goes down with no XTEST delay and is flushed before a 200 ms sleep, so several
        // of the hook's polls see it held. Keys are released in reverse order.
        foreach (var sym in keysyms) { XTestFakeKeyEvent(display, XKeysymToKeycode(display, sym), true, 0); XFlush(display); Thread.Sleep(200); }
        foreach (var sym in keysyms.Reverse()) XTestFakeKeyEvent(display, XKeysymToKeycode(display, sym), false, 0);
        XFlush(display);
        Thread.Sleep(200);
    }

    [Fact]
    public void DefaultHotkeyFiresOnCtrlShiftBackquoteOnly()
    {
        const nint controlL = 0xFFE3, shiftL = 0xFFE1, grave = 0x60;
        var display = XOpenDisplay(null);
        Assert.NotEqual(0, display);
        using var hotkey = new GlobalHotkey();
        var fired = 0;
        hotkey.Triggered += (_, _) => Interlocked.Increment(ref fired);
        hotkey.Start();
        try
        {
            // Gives the hook time to begin polling before the first key goes down.
            Thread.Sleep(200);
            Press(display, controlL, grave);
            // Control with backquote but without Shift must not fire.
            Assert.Equal(0, Volatile.Read(ref fired));
            Press(display, controlL, shiftL, grave);
            // The full chord fires exactly once, even though the keys stay held across several
            // polls.
            Assert.Equal(1, Volatile.Read(ref fired));
        }
        finally { XCloseDisplay(display); }
    }
}
