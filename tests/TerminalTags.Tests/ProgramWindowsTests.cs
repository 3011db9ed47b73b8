/*
 * Drives the program's GTK windows on the shared GTK thread: the flow window's move from welcome
 * to sign-in, adding and removing rows in the tag list, and a locked picker that reports a blocked
 * action. Work posted through UiDispatcher runs as GLib idle callbacks, so each test pumps the
 * default main context until the expected state appears. The trial tests reuse these helpers to
 * build the flow window with host callbacks that do nothing.
 */
using System.Diagnostics;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Gtk;
using BravelyAccountGtk;
using TerminalTags.Gtk;
using TerminalTags.Onboarding;
using TerminalTags.Overlay;
using TerminalTags.Services;
using TerminalTags.Settings;
using TerminalTags.Tagging;
using TerminalTags.ViewModels;
using Xunit;
using static TerminalTags.Tests.GtkScreensTests;

namespace TerminalTags.Tests;

[Collection("Gtk")]
public class ProgramWindowsTests(GtkThread gtk)
{
    /// <summary>Wires the dispatcher to GLib idle on the GTK thread, as Program does.</summary>
    internal static void InitDispatcher() => UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(200, () => { action(); return false; }));

    /// <summary>
    /// Runs non-blocking iterations of the main context until done is true or 15 s pass, sleeping 5
    /// ms when nothing was dispatched. A timeout does not fail the test, so callers assert the
    /// state afterwards.
    /// </summary>
    internal static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(15))
            if (!GLib.MainContext.Default().Iteration(false)) Thread.Sleep(5);
    }

    /// <summary>The flow window as AppController's ShowFlow builds it, with inert host callbacks, and its step stack.</summary>
    internal static (TerminalTagsFlowWindow Window, Stack Stack) FlowWindow(BravelyAccountService? account, LaunchRoute route,
        OnboardingFlowViewModel.FlowEntry entry)
    {
        // The dispatcher is wired first, so the window's posted updates run on this thread's main
        // context.
        InitDispatcher();
        var deps = new TerminalTagsFlowWindow.Deps
        {
            EnsureTagger = () => false,
            BeginWindowPick = () => false,
            Preflight = SessionPreflight.Inspect,
            SignOut = () => Task.CompletedTask,
            Quit = () => { },
        };
        // Each window gets its own settings file, named by a new GUID in the temp folder, so no
        // test reads another's saved choices.
        var settings = new AppSettings(Path.Combine(Path.GetTempPath(), $"tt-{Guid.NewGuid():n}.json"));
        var window = new TerminalTagsFlowWindow(null!, account, new AnalyticsService("", ""), settings, new OnboardingSignals(),
            route, entry, CancellationToken.None, deps);
        // The step stack is the first Stack among the window's descendants, and tests read step
        // names such as welcome and signin from it.
        return (window, Descendants(window).OfType<Stack>().First());
    }

    [Fact]
    public void FlowWindowOpensOnWelcomeAndGetStartedMovesToSignIn() => gtk.Run(() =>
    {
        var (window, stack) = FlowWindow(null, LaunchRoute.Welcome, OnboardingFlowViewModel.FlowEntry.Route);
        // Pumps until no events are pending, so the first step has settled before it is read.
        PumpUntil(() => !GLib.MainContext.Default().Pending());
        Assert.Equal("welcome", stack.GetVisibleChildName());

        // The move to signin may be posted rather than immediate, so the test pumps until it
        // shows.
        Click(Descendants(stack.GetChildByName("welcome")!).OfType<Button>().Single(b => b.GetLabel() == "Get started"));
        PumpUntil(() => stack.GetVisibleChildName() == "signin");

        Assert.Equal("signin", stack.GetVisibleChildName());
        window.Destroy();
    });

    private static void WithTagList(Action<TagManager, TagBackend, TagListWindow> body)
    {
        InitDispatcher();
        var tags = new TagManager();
        // The window is destroyed in finally first, and the backend is disposed afterwards when
        // the helper's scope ends.
        using var backend = new TagBackend(tags);
        backend.Start(null);
        var window = new TagListWindow(null!);
        window.Bind(backend, tags, "Ctrl+Shift+`");
        try { body(tags, backend, window); }
        finally { window.Destroy(); }
    }

    [Fact]
    public void TagListShowsAnAddedTagAndRemoveDropsIt() => gtk.Run(() => WithTagList((tags, _, window) =>
    {
        tags.Add("build", 0, "", "");
        var list = Descendants(window).OfType<ListBox>().Single();
        var row = Descendants(list).OfType<ListBoxRow>().Single();
        Assert.Contains(Descendants(row).OfType<Label>(), l => l.GetText() == "build");

        Click(Descendants(row).OfType<Button>().Single(b => b.GetLabel() == "Remove"));
        // Removal reaches the list through the dispatcher, so the test pumps until the list is
        // empty before checking both the manager and the list.
        PumpUntil(() => list.GetFirstChild() is null);

        Assert.Empty(tags.Tags);
        Assert.Null(list.GetFirstChild());
    }));

    [Fact]
    public void LockedPickGoesToTheMoneySurface() => gtk.Run(() => WithTagList((_, _, window) =>
    {
        var locked = 0;
        // The gate reports an Unentitled user. The count is checked without pumping, so OpenPicker
        // must raise LockedActionAttempted exactly once, and synchronously.
        window.UnlockGate = () => TerminalTagsExperience.TagActionAllowed(AccessState.Unentitled);
        window.LockedActionAttempted += () => locked++;

        window.OpenPicker();

        Assert.Equal(1, locked);
    }));
}
