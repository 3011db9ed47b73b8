/*
 * Runs GTK widget tests on one dedicated thread. GtkThread lazily starts a background thread that
 * initialises GTK and then executes queued actions in order, and Run blocks the calling test until
 * its action finishes, rethrowing any exception. The "Gtk" collection shares one GtkThread across
 * its test classes and keeps them from running in parallel. Tests find widgets by walking the
 * widget tree with Descendants and fire button clicks by emitting the GObject "clicked" signal
 * directly.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BravelyAccount.Offer;
using Gtk;
using SkiaSharp;
using BravelyAccountGtk;
using Xunit;
using static BravelyAccount.OAuthClient;

namespace TerminalTags.Tests;

/// <summary>GTK initialised once, on one thread of the test process that runs every GTK test body.</summary>
public sealed class GtkThread
{
    /// <summary>
    /// Lazy makes the thread start and GTK initialise only once, on the first Run. The loop then
    /// waits for work for the life of the process, and as a background thread it does not keep the
    /// process alive.
    /// </summary>
    private static readonly Lazy<BlockingCollection<System.Action>> Work = new(() =>
    {
        var work = new BlockingCollection<System.Action>();
        new Thread(() =>
        {
            Module.Initialize();
            Functions.Init();
            foreach (var next in work.GetConsumingEnumerable()) next();
        }) { IsBackground = true }.Start();
        return work;
    });

    public void Run(System.Action body)
    {
        var done = new TaskCompletionSource();
        Work.Value.Add(() =>
        {
            try { body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        // Blocking here makes each test body finish on the GTK thread before the test returns. A
        // failure comes back through the completion source.
        done.Task.GetAwaiter().GetResult();
    }
}

[CollectionDefinition("Gtk")]
public sealed class GtkCollection : ICollectionFixture<GtkThread>;

[Collection("Gtk")]
public class GtkScreensTests(GtkThread gtk)
{
    internal static IEnumerable<Widget> Descendants(Widget root)
    {
        // Walks depth-first in pre-order: each child is yielded, then its own descendants, then
        // its next sibling.
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            yield return child;
            foreach (var inner in Descendants(child)) yield return inner;
        }
    }

    /// <summary>
    /// Emitting the signal on the native instance runs the handlers connected to "clicked" without
    /// any pointer input.
    /// </summary>
    internal static void Click(Button button) => g_signal_emit_by_name(button.Handle.DangerousGetHandle(), "clicked");

    [Fact]
    public void SignInRaisesTheProviderClicked() => gtk.Run(() =>
    {
        var screen = new BravelySignInScreen();
        var tapped = new List<ProviderHint>();
        screen.ProviderTapped += (_, provider) => tapped.Add(provider);

        // The Google button is found by its tooltip, and Single requires exactly one button to
        // carry that text.
        Click(Descendants(screen).OfType<Button>().Single(b => b.GetTooltipText() == "Sign in with Google"));

        Assert.Equal([ProviderHint.Google], tapped);
    });

    [Fact]
    public void OfferViewShowsACardPerSlotAndBuysTheClickedOne() => gtk.Run(() =>
    {
        var cards = OfferCards.Build(OfferScreens.Resolve(OfferScreensBuiltin.Desktop("Terminal Tags", "terminaltags", AppValueType.Resident), null));
        var slots = BravelyOfferView.RenderableSlots(OfferCardSet.Copies(cards.Offers));
        var view = new BravelyOfferView { Slots = slots };
        var bought = new List<OfferSlot>();
        view.SlotPurchaseRequested += (_, e) => bought.Add(e.Slot);

        // Call-to-action buttons are recognised by any of three CSS classes, and one is expected
        // per renderable slot.
        var ctas = Descendants(view).OfType<Button>()
            .Where(b => b.HasCssClass("cta-loud") || b.HasCssClass("cta-ghost") || b.HasCssClass("cta-default")).ToList();
        Assert.NotEmpty(slots);
        Assert.Equal(slots.Count, ctas.Count);
        // Clicking the last card must report exactly the last slot.
        Click(ctas[^1]);

        Assert.Equal([slots[^1].Slot], bought);
    });

    [Fact]
    public void InputProbeLeavesTheDisplayConnectionNonBlocking() => gtk.Run(() =>
    {
        var probe = GtkDisplayInputProbe.ForDefaultDisplay();
        Assert.NotNull(probe);
        // The X connection's file descriptor is taken from the default GDK display so that its
        // flags can be read after the probe runs.
        int fd = XConnectionNumber(gdk_x11_display_get_xdisplay(Gdk.Display.GetDefault()!.Handle.DangerousGetHandle()));

        Assert.NotNull(probe());

        const int F_GETFL = 3, O_NONBLOCK = 0x800;
        // The O_NONBLOCK bit must still be set after probing.
        Assert.NotEqual(0, fcntl(fd, F_GETFL, 0) & O_NONBLOCK);
    });

    /// <summary>
    /// In "80FF6B5A" alpha comes first, so 0x80 gives 128. An rgba alpha of 0.55 times 255 is
    /// 140.25, which gives 140. A five-digit hex, rgba with three parts and null all give opaque
    /// black.
    /// </summary>
    [Theory]
    [InlineData("#FF6B5A", 255, 107, 90, 255)]
    [InlineData("80FF6B5A", 255, 107, 90, 128)]
    [InlineData("rgba(255, 107, 90, 0.55)", 255, 107, 90, 140)]
    [InlineData("#FF6B5", 0, 0, 0, 255)]
    [InlineData("rgba(255,107,90)", 0, 0, 0, 255)]
    [InlineData(null, 0, 0, 0, 255)]
    public void ColoursParseHexArgbAndRgbaElseBlack(string? input, byte r, byte g, byte b, byte a)
        => Assert.Equal(new SKColor(r, g, b, a), GtkUi.Sk(input));

    [DllImport("libgobject-2.0.so.0")]
    private static extern void g_signal_emit_by_name(nint instance, string signal);

    [DllImport("libgtk-4.so.1")]
    private static extern nint gdk_x11_display_get_xdisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XConnectionNumber(nint display);

    [DllImport("libc")]
    private static extern int fcntl(int fd, int cmd, int arg);
}
