/*
 * Runs the built terminaltags program as a dotnet child process and checks its exit codes and
 * output for --version and for --selftest-tag, the latter against a real X window made through
 * libX11. The test assembly's own entry point is also a child process: it installs the program's
 * GLib crash handler and throws from an idle callback, and the crash test checks the exit code,
 * stderr and a crash.log written under a temporary XDG_CONFIG_HOME. The launch gate's hold rule is
 * checked as a truth table. The autostart entry is written and removed under redirected XDG
 * directories, in a collection that runs alone because environment variables are process-wide.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BravelyAccount.Onboarding;
using TerminalTags.Onboarding;
using TerminalTags.Platform.Linux;
using Xunit;

namespace TerminalTags.Tests;

/// <summary>Tests that set environment variables run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

public class ProgramTests
{
    /// <summary>
    /// Starts terminaltags.dll from the test output folder under dotnet. Each argument is added
    /// separately, so none needs quoting. A child still running after 60 s fails the test.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "terminaltags.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams start reading before WaitForExit, because a child that fills an unread pipe
        // would block and never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "terminaltags did not exit");
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// Bindings used only by the self-test test to make a real window. A null display name makes
    /// XOpenDisplay use the DISPLAY variable, so these tests need a running X server.
    /// </summary>
    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern nuint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")]
    private static extern nuint XCreateSimpleWindow(nint display, nuint parent, int x, int y, uint width, uint height,
        uint borderWidth, nuint border, nuint background);
    [DllImport("libX11.so.6")] private static extern int XMapWindow(nint display, nuint window);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);

    [Fact]
    public void VersionPrintsTheVersionAndExitsZero()
    {
        var (code, output, _) = Run("--version");
        Assert.Equal(0, code);
        var v = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "terminaltags.dll")).Version!;
        Assert.Equal($"{v.Major}.{v.Minor}.{v.Build}", output.Trim());
    }

    /// <summary>
    /// The cases cover no id, a non-numeric id and the id 0. Each must exit 2 with the same
    /// message, so zero is rejected just like text that does not parse.
    /// </summary>
    [Theory]
    [InlineData("--selftest-tag")]
    [InlineData("--selftest-tag", "not-a-window")]
    [InlineData("--selftest-tag", "0")]
    public void SelfTestWithoutAValidWindowIdExitsTwo(params string[] args)
    {
        var (code, _, error) = Run(args);
        Assert.Equal(2, code);
        Assert.Contains("missing/invalid window id", error);
    }

    [Fact]
    public void SelfTestTagsARealXWindowAndExitsZero()
    {
        // XOpenDisplay returns zero when no display opens, so a missing X server fails here rather
        // than inside the child.
        var display = XOpenDisplay(null);
        Assert.NotEqual(0, display);
        try
        {
            // A 320x200 window at 10,10 under the root window, with no border and a white
            // background. Mapping and flushing send it to the server before the child looks it up
            // by id.
            var window = XCreateSimpleWindow(display, XDefaultRootWindow(display), 10, 10, 320, 200, 0, 0, 0xffffff);
            XMapWindow(display, window);
            XFlush(display);
            // The id is passed as hex with a 0x prefix, and the child's log line must show it in
            // the same form.
            var (code, output, error) = Run("--selftest-tag", $"0x{window:x}", "--label", "CI", "--hold-seconds", "1");
            Assert.True(code == 0, $"exit {code}: {output}{error}");
            Assert.Contains($"[selftest] tagging window 0x{window:x} label='CI'", output);
            Assert.Contains("[selftest] tag enqueued", output);
        }
        finally { XCloseDisplay(display); }
    }
}

/// <summary>
/// The test assembly's entry point, in place of the test SDK's empty one. Run with
/// "glib-callback-throws &lt;message&gt;" it is the crash test's child process: the program's GLib
/// crash handler installed, then a GLib callback that throws.
/// </summary>
internal static class TestHostEntry
{
    /// <summary>
    /// Any other arguments return 0 at once, so a plain start of the test assembly does nothing.
    /// GLib is initialized before the handler is installed, and the idle callback throws on the
    /// loop's first iteration.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args is not ["glib-callback-throws", var message]) return 0;
        GLib.Module.Initialize();
        Program.InstallDispatcherCrashHandler();
        GLib.Functions.IdleAdd(0, () => throw new InvalidOperationException(message));
        // Run blocks, and nothing quits this loop, so the process can only end through the crash
        // handler. The crash test expects exit code 1 from that path, not the 0 below.
        GLib.MainLoop.New(null, false).Run();
        return 0;
    }
}

public class CrashCaptureTests
{
    [Fact]
    public void An_exception_in_a_GLib_callback_is_written_redacted_to_crash_log_and_ends_the_process()
    {
        // A fresh temporary directory serves as XDG_CONFIG_HOME, so the crash log lands at a known
        // path and no older log can satisfy the checks.
        var config = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, Environment = { ["XDG_CONFIG_HOME"] = config } };
        // dotnet exec runs the test assembly itself, so TestHostEntry.Main is the child's entry
        // point. The exception message contains an email address so that redaction can be checked.
        foreach (var arg in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "TerminalTags.Tests.dll"), "glib-callback-throws", "no reply from ada.lovelace@example.com" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stderr is read to its end before the wait. The message must appear there in full, while
        // crash.log must hold it masked.
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(30_000), "the child did not end");
        Assert.Equal(1, process.ExitCode);
        Assert.Contains("ada.lovelace@example.com", error);

        var log = File.ReadAllText(Path.Combine(config, "Terminal Tags", "crash.log"));
        Assert.Contains("uncaught glib", log);
        // Here the local part is replaced by its first letter and four asterisks, and the domain
        // is kept.
        Assert.Contains("a****@example.com", log);
        Assert.DoesNotContain("ada.lovelace", log);
        Directory.Delete(config, recursive: true);
    }
}

public class LaunchGateTests
{
    /// <summary>
    /// Each row is firstRunCompleted, signedIn, access state, cached unlock, answered, and whether
    /// Decide should hold. Two rows hold, both signed in past first run with no answer: Unknown
    /// with no cached unlock, and Unentitled even with a cached unlock. Unentitled with an answer
    /// proceeds, as do Entitled and a running trial.
    /// </summary>
    public static TheoryData<bool, bool, AccessState, bool, bool, bool> Cases => new()
    {
        { false, true, AccessState.Unentitled, false, false, false }, // first run
        { true, false, AccessState.Unknown, false, false, false }, // signed out
        { true, true, AccessState.Entitled(), false, false, false },
        { true, true, AccessState.Unknown, true, false, false }, // cached unlock while unanswered
        { true, true, AccessState.Unknown, false, false, true },
        { true, true, AccessState.TrialActive(default, null, false), false, false, false }, // a running trial enters
        { true, true, AccessState.Unentitled, false, true, false },
        { true, true, AccessState.Unentitled, true, false, true }, // Unentitled overrides the cache
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void DecideHoldsOnlyASignedInUnansweredUserWithoutEntry(bool firstRunCompleted, bool signedIn,
        AccessState access, bool cachedUnlock, bool answered, bool holds) =>
        Assert.Equal(holds ? LaunchGateDecision.Hold : LaunchGateDecision.Proceed,
            LaunchGate.Decide(firstRunCompleted, signedIn, access, cachedUnlock, answered));
}

/// <summary>
/// Joins the Environment collection, whose parallelization is disabled, because this test changes
/// process-wide XDG variables that other tests also set.
/// </summary>
[Collection("Environment")]
public class AutostartManagerTests
{
    [Fact]
    public void EnableWritesAndDisableRemovesTheAutostartEntry()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // The previous values, null when unset, are restored in finally, so later tests see the
        // original environment even after a failed assertion.
        string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        try
        {
            // The path is built from the redirected XDG_CONFIG_HOME, so Enable must write
            // terminaltags.desktop under its autostart folder.
            var entry = Path.Combine(home, "config", "autostart", "terminaltags.desktop");
            // IsEnabled starts false because the temporary home is empty.
            Assert.False(AutostartManager.IsEnabled);
            Assert.True(AutostartManager.Enable());
            Assert.True(AutostartManager.IsEnabled);
            var text = File.ReadAllText(entry);
            Assert.StartsWith("[Desktop Entry]", text);
            Assert.Contains("X-GNOME-Autostart-enabled=true", text);
            Assert.True(AutostartManager.Disable());
            Assert.False(File.Exists(entry));
            // A second Disable, with the file already gone, still returns true, so removing a
            // missing entry counts as success.
            Assert.True(AutostartManager.Disable());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }
}
