/*
 * Sets trial states on a local test server and checks what the flow window and tag list show for
 * each. Every step posts an expiry and an extension flag to the server's test endpoint and reads
 * the access state back, then builds windows on the GTK thread. With no trial, the chooser's sync
 * finds nothing. An active trial enters the app and shows the time left, an expired trial with an
 * extension shows the expiry step whose button makes the trial active again, and one without an
 * extension shows the final paywall. A second test checks that a purchase flagged on the server
 * unlocks on the next read.
 */
using System.Net.Http.Json;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Gtk;
using TerminalTags.Gtk;
using TerminalTags.Onboarding;
using TerminalTags.Services;
using TerminalTags.ViewModels;
using Xunit;
using static TerminalTags.Tests.GtkScreensTests;
using static TerminalTags.Tests.ProgramWindowsTests;

namespace TerminalTags.Tests;

/// <summary>Trial states set by the stand-in's test call, read through the program's account facade and shown in its windows.</summary>
[Collection("Environment")]
public class TrialJobTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GTK thread.
    /// </summary>
    private readonly GtkThread _gtk = new();

    /// <summary>
    /// The expiry is now plus fromNow, so a negative span gives an already expired trial. The state
    /// is then read back with the default read kind, so the caller sees what the server reports.
    /// </summary>
    private static async Task<AccessState> SetTrialAsync(StandIn standIn, BravelyAccountService account, TimeSpan fromNow, bool extension)
    {
        using var http = new HttpClient();
        (await http.PostAsync(new Uri(standIn.Url, $"/test/accounts/{account.BravelyAccountId}/trial"),
            JsonContent.Create(new { expires_at = DateTimeOffset.UtcNow.Add(fromNow), extension_available = extension }))).EnsureSuccessStatusCode();
        return await account.GetAccessStateAsync(BravelyEntitlementReadKind.Default, default);
    }

    /// <summary>The flow window as AppController opens it for a locked action (the money surface).</summary>
    private static (TerminalTagsFlowWindow Window, Stack Stack) MoneySurface(BravelyAccountService account, Action completed)
    {
        var (window, stack) = FlowWindow(account, LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.MoneySurface);
        window.Completed += completed;
        return (window, stack);
    }

    /// <summary>
    /// Matches a button whose own label is the text, or one that holds a child label with that
    /// text.
    /// </summary>
    private static Button ButtonWithText(Widget root, string text) =>
        Descendants(root).OfType<Button>().First(b => b.GetLabel() == text || Descendants(b).OfType<Label>().Any(l => l.GetText() == text));

    [Fact]
    public async Task Trial_states_show_the_chip_the_expiry_chooser_with_one_extension_and_the_final_paywall()
    {
        await JobTests.SignedInAsync(async (standIn, account) =>
        {
            // The stand-in's offer setup is in before the first screen, as on a launch that restored the session.
            await account.OfferScreensAsync();
            // No trial: the chooser's Sync purchases finds nothing and says so.
            _gtk.Run(() =>
            {
                var (window, stack) = MoneySurface(account, () => { });
                // The money surface chooses its step once the access state is known, so the test
                // pumps until the chooser shows.
                PumpUntil(() => stack.GetVisibleChildName() == "chooser");
                var chooser = stack.GetChildByName("chooser")!;
                Click(ButtonWithText(chooser, "Sync purchases"));
                // The sync result arrives after a request, so the test waits for the no-purchase
                // label to become visible.
                PumpUntil(() => Descendants(chooser).OfType<Label>().Any(l => l.GetVisible() && l.GetText() == "No purchase found on this account yet."));
                Assert.Contains(Descendants(chooser).OfType<Label>(), l => l.GetVisible() && l.GetText() == "No purchase found on this account yet.");
                window.Destroy();
            });

            // Active: the app is entered, and the tag list's chip shows the time left.
            var active = await SetTrialAsync(standIn, account, TimeSpan.FromHours(10), extension: false);
            Assert.Equal(AccessStateKind.TrialActive, active.Kind);
            Assert.Equal(FlowDestination.App, TerminalTagsExperience.DestinationFor(active));
            _gtk.Run(() =>
            {
                var list = new TagListWindow(null!);
                // The time left is measured just after a 10 h expiry was set, so it is slightly
                // under 10 h, e.g. 9 h 59 m 59 s, which must format as 9h 59m.
                list.UpdateTrialChip(true, active.Remaining(DateTimeOffset.UtcNow), account.OfferScreensNow());
                Assert.Contains(Descendants(list).OfType<Label>(), l => l.GetText().Contains("9h 59m left"));
                list.Destroy();
            });

            // Expired with an extension: the expiry chooser; its one extension makes the trial active again.
            await SetTrialAsync(standIn, account, TimeSpan.FromMinutes(-1), extension: true);
            _gtk.Run(() =>
            {
                var completed = false;
                var (window, stack) = MoneySurface(account, () => completed = true);
                PumpUntil(() => stack.GetVisibleChildName() == "expiry");
                Assert.Equal("expiry", stack.GetVisibleChildName());
                // The +24 Hours button may become visible only after the state loads, so the test
                // waits for it before clicking.
                var extend = ButtonWithText(stack.GetChildByName("expiry")!, "+24 Hours");
                PumpUntil(extend.GetVisible);
                Click(extend);
                PumpUntil(() => completed);
                Assert.True(completed);
                window.Destroy();
            });
            // The trial expired a minute earlier, so more than 23 h left holds whether the added
            // day counts from now or from the old expiry.
            Assert.Equal(AccessStateKind.TrialActive, account.AccessState.Kind);
            Assert.True(account.AccessState.Remaining(DateTimeOffset.UtcNow) > TimeSpan.FromHours(23));

            // Expired without: the final paywall.
            await SetTrialAsync(standIn, account, TimeSpan.FromMinutes(-1), extension: false);
            _gtk.Run(() =>
            {
                var (window, stack) = MoneySurface(account, () => { });
                PumpUntil(() => stack.GetVisibleChildName() == "finalwall");
                Assert.Equal("finalwall", stack.GetVisibleChildName());
                window.Destroy();
            });
        });
    }

    [Fact]
    public async Task The_resident_watch_read_asks_the_server_and_unlocks_after_a_purchase()
    {
        await JobTests.SignedInAsync(async (standIn, account) =>
        {
            // Counts entitlement GETs in the server's request log, which shows whether a read
            // reached the server or was answered from a cache.
            int Reads() => standIn.Log.Count(l => l.StartsWith("GET /api/entitlements"));
            // The read the 61 s watch makes while the app is locked.
            var locked = await account.GetAccessStateAsync(default, default);
            Assert.True(ResidentPurchaseWatch.Watches(locked));
            using var http = new HttpClient();
            (await http.PostAsync(new Uri(standIn.Url, $"/test/accounts/{account.BravelyAccountId}/paid"), null)).EnsureSuccessStatusCode();
            // The test waits until the paid call shows in the log before it takes the baseline
            // count.
            await JobTests.UntilAsync(() => standIn.Log.Any(l => l.StartsWith("POST /test/accounts/")), "the paid call is not in the log");
            var before = Reads();

            var after = await account.GetAccessStateAsync(default, default);

            // Exactly one more entitlement read must arrive, so a read with default arguments asks
            // the server every time.
            await JobTests.UntilAsync(() => Reads() == before + 1, "the watch's read did not reach the server");
            Assert.True(ResidentPurchaseWatch.Unlocked(locked, after));
        });
    }
}
