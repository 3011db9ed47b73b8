/*
 * Shows onboarding steps as widgets layered on a GTK Overlay and turns the user's choice on each
 * step into an outcome. PresentAsync builds the step widget on the UI thread with BuildStep and
 * adds it through AddPresented. It then awaits a TaskCompletionSource that buttons, skip events,
 * custom bodies or cancellation resolve, and removes the widget once that task finishes. A guided
 * step becomes the active guided overlay, which UpdateLayout, ShowSuccessBeatAsync and a
 * frame-clock allocation watcher all act on. AnchorFrame turns anchors registered by id into
 * container coordinates, while Resize and Dismiss post their work to the UI thread.
 */
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// Presents onboarding experience steps as GTK overlays on top of the host container.
/// </summary>
public sealed class BravelyGtkOnboardingHost : IOnboardingHost
{
    /// <summary>
    /// Every step widget and guided callout is added to this overlay, and AnchorFrame reports
    /// rectangles in its coordinate space.
    /// </summary>
    private readonly Overlay _container;
    /// <summary>
    /// When null, Resize returns without doing anything.
    /// </summary>
    private readonly Window? _window;
    private readonly OfferTheme _theme;
    /// <summary>
    /// Anchors are keyed by id with ordinal, case-sensitive comparison, and registering an existing
    /// id replaces its entry.
    /// </summary>
    private readonly Dictionary<string, (Widget Widget, double CornerRadius)> _anchors =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Tracks only widgets this host added, callouts included, so RemovePresented and Dismiss never
    /// remove overlays that others added to the container.
    /// </summary>
    private readonly List<Widget> _presented = new();
    /// <summary>
    /// Set when a guided step is built, and cleared when that widget is removed or on Dismiss.
    /// </summary>
    private BravelyGuidedStepOverlay? _activeGuided;
    /// <summary>
    /// Replaced on every PresentAsync; it completes once that step's widget is on screen, or faults
    /// if building it failed, and ShowSuccessBeatAsync waits on it.
    /// </summary>
    private Task _presentationReady = Task.CompletedTask;
    private GtkAllocationWatcher? _allocationWatcher;
    /// <summary>
    /// Id of the registered GTK tick callback, where 0 means none is registered.
    /// </summary>
    private uint _allocationTick;

    public BravelyGtkOnboardingHost(Overlay container, Window? window = null, OfferTheme? theme = null)
    {
        ArgumentNullException.ThrowIfNull(container);
        _container = container;
        _window = window;
        // A null theme falls back to whatever OfferTheme.For returns for an empty name.
        _theme = theme ?? OfferTheme.For(string.Empty);
    }

    /// <summary>
    /// Null lets BuildCardShape ask GtkUi.IsLightSurface, while guided and cross-device widgets
    /// receive the value as is.
    /// </summary>
    public bool? HostIsLight { get; set; }

    public Func<CrossDeviceExperienceStep, CancellationToken, Task<bool>>? RequestDownloadEmailAsync { get; set; }

    /// <summary>
    /// When set, this takes precedence and RequestDownloadEmailAsync is never called.
    /// </summary>
    public Func<CrossDeviceExperienceStep, DesktopPlatform, CancellationToken, Task<bool>>? RequestDownloadEmailForPlatformAsync { get; set; }

    /// <summary>Matches macOS <c>registerAnchor(id:view:cornerRadius:)</c>; call from the GTK window hierarchy.</summary>
    public void RegisterAnchor(string id, Widget widget, double cornerRadius = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(widget);

        // Negative radii are clamped, so a radius of -4 is stored as 0.
        _anchors[id] = (widget, Math.Max(0, cornerRadius));
    }

    public bool UnregisterAnchor(string id)
    {
        // A blank id returns false instead of throwing, unlike RegisterAnchor.
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        return _anchors.Remove(id);
    }

    /// <summary>Forwards a container size to the active guided overlay.</summary>
    public void UpdateLayout(double width, double height)
    {
        // Does nothing when no guided step is active.
        _activeGuided?.UpdateLayout(width, height);
    }

    public void ClearAnchors()
    {
        _anchors.Clear();
    }

    /// <summary>Optional consuming-app step bodies (macOS <c>ExperienceCustomStepProviding</c>).</summary>
    public Func<ExperienceStepContext, Action<ExperienceStepOutcome>, Widget?>? CustomStepBody { get; set; }

    public void Resize(OnboardingStepSize size)
    {
        Window? window = _window;
        if (window is null)
        {
            return;
        }

        // The size is computed and applied later on the UI thread, so the window is not resized
        // yet when Resize returns. The preferred size is rounded to whole pixels, so a width of
        // 812.6 becomes 813.
        UiDispatcher.Post(() =>
        {
            (double screenWidth, double screenHeight) = WorkArea(window);
            OfferWindowSize preferred = BravelyOfferWindowSizer.Preferred(
                screenWidth,
                screenHeight,
                BravelyOfferWindowSizer.ToWindowStep(size));
            window.SetDefaultSize(
                (int)Math.Round(preferred.Width),
                (int)Math.Round(preferred.Height));
        });
    }

    public async Task<ExperienceStepOutcome> PresentAsync(
        ExperienceStepContext context,
        CancellationToken ct)
    {
        // TaskCompletionSource for the body control resolves on the first user decision only.
        var completion = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Lets ShowSuccessBeatAsync wait until this step's widget exists before looking for the
        // guided overlay.
        var presented = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _presentationReady = presented.Task;
        try
        {
            // GTK must create and overlay widgets on the UI thread.
            Widget widget = await UiDispatcher.InvokeAsync(() =>
            {
                Widget body = BuildStep(context, completion);
                AddPresented(body);
                return body;
            }).ConfigureAwait(false);
            // Signalled only after AddPresented has run, so _activeGuided already refers to this
            // step when the success beat runs.
            presented.TrySetResult();

            // Cancellation clears the overlay and reports a normal cancellation rather than
            // leaving callers to classify TaskCanceledException from an overlay completion.
            using CancellationTokenRegistration cancellation = ct.Register(() =>
                completion.TrySetResult(ExperienceStepOutcome.Aborted));
            try
            {
                // Only the first TrySetResult wins, so a later click, skip or cancellation after
                // the decision is ignored.
                return await completion.Task.ConfigureAwait(false);
            }
            finally
            {
                // Removal is posted because the continuation may resume off the UI thread after
                // ConfigureAwait(false). It runs for every outcome, including Aborted.
                UiDispatcher.Post(() => RemovePresented(widget));
            }
        }
        catch (Exception fault)
        {
            // Faults _presentationReady so a waiting ShowSuccessBeatAsync sees the build failure
            // instead of waiting forever.
            presented.TrySetException(fault);
            throw;
        }
    }

    /// <summary>Shows the shared success beat on the active guided overlay.</summary>
    public async Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        // Throws if ct is cancelled before the current step's widget is presented.
        await _presentationReady.WaitAsync(ct).ConfigureAwait(false);
        // The outer await gets the Task made on the UI thread, and the inner await waits for the
        // beat itself.
        await (await UiDispatcher
            .InvokeAsync<Task>(() =>
            {
                if (_activeGuided is not { } overlay)
                {
                    // Non-guided steps have no success beat, so this completes immediately.
                    return Task.CompletedTask;
                }

                overlay.SuccessMessage = context.SuccessMessage;
                return overlay.ShowSuccessBeatAsync(ct);
            })
            .ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        // Null is returned for an empty reference, an unknown id, an unmapped or zero-sized
        // widget, a failed translation, or any exception.
        if (anchor is not { HasValue: true } reference)
        {
            return null;
        }

        if (!_anchors.TryGetValue(reference.Id, out var entry))
        {
            return null;
        }

        Widget widget = entry.Widget;
        try
        {
            if (!widget.GetMapped())
            {
                return null;
            }

            // Translates the widget's top-left corner into container space. For example, a 120×32
            // widget at (30, 40) in the container yields AnchorRect(30, 40, 120, 32, radius).
            if (!widget.TranslateCoordinates(_container, 0, 0, out double originX, out double originY))
            {
                return null;
            }

            double width = widget.GetWidth();
            double height = widget.GetHeight();
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            return new AnchorRect(originX, originY, width, height, entry.CornerRadius);
        }
        catch
        {
            return null;
        }
    }

    public void Dismiss()
    {
        // Removes every tracked widget, callouts included, and stops the watcher. Pending
        // PresentAsync completions are not resolved here, so they still wait for a decision or
        // cancellation.
        UiDispatcher.Post(() =>
        {
            foreach (Widget widget in _presented.ToArray())
            {
                TryRemoveOverlay(widget);
            }

            _presented.Clear();
            _activeGuided = null;
            StopWatchingAllocation();
        });
    }

    private Widget BuildStep(
        ExperienceStepContext context,
        TaskCompletionSource<ExperienceStepOutcome> completion)
    {
        // Guided and cross-device steps always use the built-in widgets. Only permission, card and
        // other steps consult CustomStepBody first.
        switch (context.Step)
        {
            case GuidedExperienceStep guided:
            {
                var overlay = new BravelyGuidedStepOverlay(_theme)
                {
                    Title = guided.Title,
                    Ask = guided.Ask,
                    HotkeyText = guided.Hotkey.HasValue ? guided.Hotkey.Display : null,
                    ProgressText = context.ProgressText,
                    StepIndex = context.Index,
                    StepCount = context.Count,
                    ShowSkip = context.Optional,
                    SuccessMessage = context.SuccessMessage,
                    HostIsLight = HostIsLight,
                    AnchorFrame = context.Anchor,
                    KeepClearRects = context.KeepClear,
                };
                // Skip is the only outcome wired for guided steps here, so otherwise they end only
                // through cancellation.
                overlay.SkipRequested += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Skipped);
                // Assigned during building, before the widget is added, so AddPresented and the
                // watcher see this overlay.
                _activeGuided = overlay;
                return overlay;
            }

            case CrossDeviceExperienceStep crossDevice:
            {
                BravelyCrossDeviceStep step = new(_theme)
                {
                    AppName = context.AppName,
                    AppSlug = context.AppSlug,
                    Target = crossDevice.Target,
                    Detail = crossDevice.Detail,
                    ShowSkip = context.Optional,
                    HostIsLight = HostIsLight,
                    ProgressText = context.ProgressText,
                    StepIndex = context.Index,
                    StepCount = context.Count,
                    PresentAsCard = true,
                };
                step.ContinueRequested += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Completed);
                step.SkipRequested += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Skipped);
                // Email sending does not resolve the step, so the user can still continue or skip
                // afterwards.
                step.EmailMeRequested += (_, _) => SendDownloadEmail(crossDevice, step);
                return step;
            }

            case PermissionExperienceStep permission:
                // Falls back to the built-in card when no custom body is set, or when it returns
                // null or throws.
                return TryCustomBody(context, completion)
                    ?? BuildCardShape(context, permission.Title, permission.Body, context.Optional, completion);
            case CardExperienceStep card:
                return TryCustomBody(context, completion)
                    ?? BuildCardShape(context, card.Title, card.Body, context.Optional, completion);
            default:
                return TryCustomBody(context, completion)
                    ?? BuildCardShape(context, context.Step.Title, string.Empty, context.Optional, completion);
        }
    }

    /// <summary>GTK card shape for permission, card and fallback steps.</summary>
    private Widget BuildCardShape(
        ExperienceStepContext context,
        string title,
        string? body,
        bool optional,
        TaskCompletionSource<ExperienceStepOutcome> completion)
    {
        GuidedCardPalette palette = GuidedCardPalette.For(
            _theme,
            HostIsLight ?? GtkUi.IsLightSurface);

        Box root = GtkUi.Box(Orientation.Vertical, 0);
        root.Halign = Align.Fill;
        root.Valign = Align.Fill;
        root.Hexpand = true;
        root.Vexpand = true;
        // The root fills the whole overlay and accepts input, acting as a scrim over the content
        // beneath the card.
        root.CanTarget = true;
        GtkUi.AddInlineCss(root, BravelyGuidedCardCss.Scrim(palette));

        Box card = GtkUi.Box(Orientation.Vertical, 0);
        card.AddCssClass("bravely-guided-card");
        card.Halign = Align.Center;
        card.Valign = Align.Center;
        // The card is a fixed 420 pixels wide and centred whatever the container size.
        card.WidthRequest = 420;
        GtkUi.AddInlineCss(card, BravelyGuidedCardCss.Card(palette));

        Box content = GtkUi.Box(Orientation.Vertical, 10);
        content.MarginStart = 16;
        content.MarginEnd = 16;
        content.MarginTop = 16;
        content.MarginBottom = 16;

        content.Append(BravelyGuidedCardDots.Build(palette, context.Index, context.Count));

        var titleLabel = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0,
        };
        titleLabel.SetText(title ?? string.Empty);
        GtkUi.AddInlineCss(titleLabel, BravelyGuidedCardCss.Title(palette));
        content.Append(titleLabel);

        var bodyLabel = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0,
            Selectable = true,
            Focusable = false,
        };
        bodyLabel.SetText(body ?? string.Empty);
        // Hidden for a null, empty or whitespace body, so no blank gap remains.
        bodyLabel.Visible = !string.IsNullOrWhiteSpace(body);
        GtkUi.AddInlineCss(bodyLabel, BravelyGuidedCardCss.Body(palette));
        content.Append(bodyLabel);

        Button primaryButton = Button.NewWithLabel("Continue");
        primaryButton.Halign = Align.Fill;
        primaryButton.MarginTop = 8;
        GtkUi.AddInlineCss(primaryButton, BravelyGuidedCardCss.PrimaryButton(palette));
        primaryButton.OnClicked += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Completed);
        content.Append(primaryButton);

        Box footer = GtkUi.Box(Orientation.Horizontal, 10);
        footer.MarginTop = 4;

        var stepLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0,
            Hexpand = true,
        };
        stepLabel.SetText(context.ProgressText);
        GtkUi.AddInlineCss(stepLabel, BravelyGuidedCardCss.Step(palette));
        footer.Append(stepLabel);

        // The Skip button exists only for optional steps, so required cards can end only through
        // Continue or cancellation.
        if (optional)
        {
            Button skipButton = Button.NewWithLabel("Skip");
            skipButton.Halign = Align.End;
            GtkUi.AddInlineCss(skipButton, BravelyGuidedCardCss.Skip(palette));
            skipButton.OnClicked += (_, _) => completion.TrySetResult(ExperienceStepOutcome.Skipped);
            footer.Append(skipButton);
        }

        content.Append(footer);
        card.Append(content);
        root.Append(card);

        return root;
    }

    private Widget? TryCustomBody(
        ExperienceStepContext context,
        TaskCompletionSource<ExperienceStepOutcome> completion)
    {
        // The delegate is read once, so a change during the call does not affect this step.
        Func<ExperienceStepContext, Action<ExperienceStepOutcome>, Widget?>? custom = CustomStepBody;
        if (custom is null)
        {
            return null;
        }

        try
        {
            // The outcome callback uses TrySetResult, so repeated calls after the first do
            // nothing.
            return custom(context, outcome => completion.TrySetResult(outcome));
        }
        catch
        {
            // A throwing custom body counts as no body, and the caller then builds the card.
            return null;
        }
    }

    /// <summary>
    /// An async void event handler: the platform and the Sending state are read and set where the
    /// event fires, before the await.
    /// </summary>
    private async void SendDownloadEmail(CrossDeviceExperienceStep step, BravelyCrossDeviceStep view)
    {
        DesktopPlatform desktop = view.SelectedDesktopPlatform;
        view.EmailState = CrossDeviceEmailState.Sending;
        // SendDownloadEmailForSelectionAsync catches exceptions and returns false, so this handler
        // does not throw after the await. CancellationToken.None means the send cannot be
        // cancelled.
        bool sent = await SendDownloadEmailForSelectionAsync(step, desktop, CancellationToken.None)
            .ConfigureAwait(false);
        // Posted back because the continuation may run off the UI thread, and a failed or missing
        // request shows as Unavailable.
        UiDispatcher.Post(() => view.EmailState = sent ? CrossDeviceEmailState.Sent : CrossDeviceEmailState.Unavailable);
    }

    internal async Task<bool> SendDownloadEmailForSelectionAsync(
        CrossDeviceExperienceStep step,
        DesktopPlatform desktop,
        CancellationToken ct)
    {
        Func<CrossDeviceExperienceStep, DesktopPlatform, CancellationToken, Task<bool>>? platformRequest =
            RequestDownloadEmailForPlatformAsync;
        // The plain delegate is consulted only when no platform-specific delegate is set.
        Func<CrossDeviceExperienceStep, CancellationToken, Task<bool>>? fallbackRequest =
            platformRequest is null ? RequestDownloadEmailAsync : null;

        if (platformRequest is null && fallbackRequest is null)
        {
            return false;
        }

        try
        {
            return platformRequest is not null
                ? await platformRequest(step, desktop, ct).ConfigureAwait(false)
                : await fallbackRequest!(step, ct).ConfigureAwait(false);
        }
        catch
        {
            // An exception from a request delegate is reported as a failed send.
            return false;
        }
    }

    private void AddPresented(Widget widget)
    {
        // The widget is tracked right after being added, so RemovePresented can find it later.
        _container.AddOverlay(widget);
        _presented.Add(widget);

        if (widget is BravelyGuidedStepOverlay guided)
        {
            // The callout is a separate sibling — it must be added to the Overlay directly.
            _container.AddOverlay(guided.Callout);
            _presented.Add(guided.Callout);

            double width = _container.GetWidth();
            double height = _container.GetHeight();
            // Gives the overlay an initial layout from the current container size, which can be
            // 0×0 at this point.
            guided.UpdateLayout(width, height);

            // The host is created before its Overlay is realised (window-construction order), so a
            // one-shot read above reports 0×0 and the band layout stays frozen. Watch the allocation on
            // the frame clock until the container is both realised and sized, re-running layout when it
            // grows from the pre-realisation 0×0 — then stop, since it is stable from there on.
            StopWatchingAllocation();
            _allocationWatcher = new GtkAllocationWatcher(
                () => (_container.GetWidth(), _container.GetHeight()),
                (w, h) => _activeGuided?.UpdateLayout(w, h),
                width,
                height);
            _allocationTick = _container.AddTickCallback((_, _) =>
            {
                _allocationWatcher?.Tick();
                // Returning true keeps the callback registered until StopWatchingAllocation
                // removes it.
                return true;
            });
        }
    }

    /// <summary>Stops the realisation watcher and its frame tick, if running. Marshal to the UI thread.</summary>
    private void StopWatchingAllocation()
    {
        if (_allocationTick != 0)
        {
            try
            {
                _container.RemoveTickCallback(_allocationTick);
            }
            catch
            {
                // The tick is already gone, or the container is being torn down.
            }

            // Reset even if removal threw, so the id is never removed twice.
            _allocationTick = 0;
        }

        _allocationWatcher = null;
    }

    private void RemovePresented(Widget widget)
    {
        // Returns early for a widget that is already gone, such as one removed by Dismiss, so the
        // removal PresentAsync posts afterwards does nothing.
        if (!_presented.Remove(widget))
        {
            return;
        }

        TryRemoveOverlay(widget);

        if (widget is BravelyGuidedStepOverlay guided && _presented.Remove(guided.Callout))
        {
            TryRemoveOverlay(guided.Callout);
        }

        // Stops the watcher only if this widget is still the active overlay, so a newer guided
        // step keeps its own watcher.
        if (ReferenceEquals(_activeGuided, widget))
        {
            _activeGuided = null;
            StopWatchingAllocation();
        }
    }

    private void TryRemoveOverlay(Widget widget)
    {
        try
        {
            _container.RemoveOverlay(widget);
        }
        catch
        {
            // Widget may already be unparented during teardown.
        }
    }

    /// <summary>
    /// Tries the monitor showing the window, then the first monitor, then the window's own size.
    /// </summary>
    private static (double Width, double Height) WorkArea(Window window) =>
        ChooseWorkArea(
            () =>
            {
                Gdk.Surface? surface = window.GetSurface();
                // Before the window has a surface, there is no monitor to look up, so this probe
                // returns null.
                Gdk.Rectangle? geometry = surface is null ? null : window.GetDisplay().GetMonitorAtSurface(surface)?.Geometry;
                return geometry is null ? null : ((int)geometry.Width, (int)geometry.Height);
            },
            () =>
            {
                Gio.ListModel monitors = window.GetDisplay().GetMonitors();
                Gdk.Rectangle? geometry = monitors.GetNItems() > 0
                    ? (monitors.GetObject(0) as Gdk.Monitor)?.Geometry
                    : null;
                return geometry is null ? null : ((int)geometry.Width, (int)geometry.Height);
            },
            () => (window.GetWidth(), window.GetHeight()));

    /// <summary>Monitor size for the window, falling back to the first monitor and then the window's own size.</summary>
    internal static (double Width, double Height) ChooseWorkArea(
        Func<(int Width, int Height)?> windowMonitor,
        Func<(int Width, int Height)?> firstMonitor,
        Func<(int Width, int Height)> windowSize)
    {
        // A probe that returns null or a non-positive size, or that throws, passes control to the
        // next one. For example, if the window probe throws and the first monitor is 1920×1080,
        // the result is (1920, 1080).
        foreach (Func<(int Width, int Height)?> monitor in new[] { windowMonitor, firstMonitor })
        {
            try
            {
                if (monitor() is { Width: > 0, Height: > 0 } size)
                {
                    return (size.Width, size.Height);
                }
            }
            catch
            {
                // Marshalling edge cases (finalized surface, ListModel quirks).
            }
        }

        (int width, int height) = windowSize();
        // The window-size fallback is neither checked nor guarded, so it can return 0×0 for an
        // unsized window, and it can throw.
        return (width, height);
    }
}
