using BravelyAccountGtk;
using TerminalTags.Diagnostics;
using TerminalTags.Input;
using TerminalTags.Platform.Linux;
using TerminalTags.Services.Updates;
using TerminalTags.Settings;
using TerminalTags.Tagging;
using GLib;
using GObject;
using Gtk;
using SkiaSharp;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using ErrorTelemetryConsent = BravelyAccount.Diagnostics.ErrorTelemetryConsent;
using TerminalTags.Services;
using Task = System.Threading.Tasks.Task;
using Array = System.Array;

namespace TerminalTags.Gtk;

internal sealed class SettingsWindow : Window
{
    private const string AccountWebUrl = "https://kestrel.example/account";

    internal sealed class Deps
    {
        public required DiagnosticUploader Diagnostics { get; init; }
        public required AppSettings Settings { get; init; }
        public required AnalyticsService Analytics { get; init; }
        public BravelyAccountService? Account { get; init; }
        public GlobalHotkey? Hotkey { get; init; }
        public required Func<VelopackUpdateProvider?> Updates { get; init; }
        public required Action<bool> SetBetaChannel { get; init; }
        public required Action RequestSignIn { get; init; }
        public required Action RequestUnlock { get; init; }
        public required Action RequestReset { get; init; }
        public required Action RefreshOverlays { get; init; }
        public required Action HotkeyChanged { get; init; }
    }

    private readonly Deps _deps;
    private bool _isVisible;
    private bool _uploadInFlight;
    private bool _syncInFlight;
    private bool _updateCheckInFlight;

    private readonly Box _accountBody;
    private readonly Box _hubSection;
    private readonly Box _hubBody;
    /// <summary>The working copy of the tag color palette; persisted on every edit.</summary>
    private readonly List<PaletteEntry> _palette;
    private readonly Box _paletteRows;
    private Button? _recordButton;
    private Label? _hotkeyValueLabel;
    private Label? _updateStatusLabel;
    private Button? _sendReportButton;
    private Label? _signedOutHint;
    private const byte OverlayStyleAlpha = 242;
    private readonly List<SkiaCanvas> _previews = [];

    private static readonly (string BundleId, string DisplayName)[] HubApps =
    {
        ("terminaltags", "Terminal Tags"),
        ("scry", "Scry"),
        ("printscreenly", "PrintScreen.ly"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("stickily", "Sticki.ly"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoing.ly"),
    };

    public SettingsWindow(Application app, Deps deps) : base(Array.Empty<ConstructArgument>())
    {
        _deps = deps;
        Application = app;
        Title = "Terminal Tags Settings";
        SetDefaultSize(540, 680);
        AddCssClass("terminaltags-root");
        _isVisible = true;

        _palette = [.. _deps.Settings.Palette];

        var content = GtkUi.Box(Orientation.Vertical, 14);
        content.MarginStart = 24;
        content.MarginEnd = 24;
        content.MarginTop = 20;
        content.MarginBottom = 24;

        // 1 Account
        content.Append(SectionHeader("ACCOUNT"));
        _accountBody = CardBody(out var accountCard);
        content.Append(accountCard);

        _hubSection = GtkUi.Box(Orientation.Vertical, 14);
        _hubSection.Append(SectionHeader("YOUR KESTREL APPS"));
        _hubBody = CardBody(out var hubCard);
        _hubSection.Append(hubCard);
        content.Append(_hubSection);
        RebuildAccountSection();
        RebuildHubSection();
        _ = RefreshAccountInventoryAsync();

        // 2 General
        content.Append(SectionHeader("GENERAL"));
        var general = CardBody(out var generalCard);
        BuildGeneralSection(general);
        content.Append(generalCard);

        // 3 Tags
        content.Append(SectionHeader("TAGS"));
        var tags = CardBody(out var tagsCard);
        _paletteRows = GtkUi.Box(Orientation.Vertical, 8);
        BuildTagsSection(tags);
        content.Append(tagsCard);

        // 4 Updates
        content.Append(SectionHeader("UPDATES"));
        var updates = CardBody(out var updatesCard);
        BuildUpdatesSection(updates);
        content.Append(updatesCard);

        // 5 Help & Diagnostics
        content.Append(SectionHeader("HELP & DIAGNOSTICS"));
        var diagnostics = CardBody(out var diagnosticsCard);
        BuildDiagnosticsSection(diagnostics);
        content.Append(diagnosticsCard);

        // 6 About
        content.Append(SectionHeader("ABOUT"));
        var about = CardBody(out var aboutCard);
        BuildAboutSection(about);
        content.Append(aboutCard);

        // 7 Advanced
        content.Append(SectionHeader("ADVANCED"));
        var advanced = CardBody(out var advancedCard);
        BuildAdvancedSection(advanced);
        content.Append(advancedCard);

        var scroll = new ScrolledWindow(Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true,
        };
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(content);
        SetChild(scroll);

        OnCloseRequest += (_, _) =>
        {
            _isVisible = false;
            _deps.Hotkey?.CancelCapture();
            return false;
        };
    }

    // ----------------------------------------------------------------- Chrome

    private static Label SectionHeader(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("section-title");
        label.Halign = Align.Start;
        label.MarginTop = 6;
        return label;
    }

    private static Box CardBody(out Box card)
    {
        card = GtkUi.Box(Orientation.Vertical, 0);
        card.AddCssClass("card");
        var body = GtkUi.Box(Orientation.Vertical, 12);
        body.MarginStart = 16;
        body.MarginEnd = 16;
        body.MarginTop = 14;
        body.MarginBottom = 14;
        card.Append(body);
        return body;
    }

    private static Box Row(string title, string? caption, Widget? control)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 12);
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        text.Valign = Align.Center;
        var titleLabel = Label.New(title);
        titleLabel.Halign = Align.Start;
        titleLabel.Xalign = 0;
        titleLabel.Wrap = true;
        text.Append(titleLabel);
        if (!string.IsNullOrEmpty(caption))
        {
            var captionLabel = Label.New(caption);
            captionLabel.AddCssClass("muted");
            captionLabel.AddCssClass("status");
            captionLabel.Halign = Align.Start;
            captionLabel.Xalign = 0;
            captionLabel.Wrap = true;
            text.Append(captionLabel);
        }

        row.Append(text);
        if (control is not null)
        {
            control.Valign = Align.Center;
            row.Append(control);
        }

        return row;
    }

    private Switch Toggle(bool active, Func<bool, bool> onChanged)
    {
        var toggle = Switch.New();
        toggle.Active = active;
        toggle.OnStateSet += (_, args) => !onChanged(args.State);
        return toggle;
    }

    private Button LinkButton(string label, string url)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.OnClicked += (_, _) => PlatformLauncher.OpenUrl(url);
        return button;
    }

    private static Label MutedNote(string text)
    {
        var label = Label.New(text);
        label.AddCssClass("muted");
        label.AddCssClass("status");
        label.Halign = Align.Start;
        label.Wrap = true;
        label.Xalign = 0f;
        return label;
    }

    // ---------------------------------------------------------- 1. Account

    private static void ClearChildren(Box box)
    {
        var child = box.GetFirstChild();
        while (child is not null)
        {
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    private void RebuildAccountSection()
    {
        ClearChildren(_accountBody);
        var account = _deps.Account;
        var signedIn = account?.IsSignedIn ?? false;
        var isPro = account?.IsProCached ?? false;

        if (signedIn)
        {
            var otherOwned = CrossAppOwnedCount();
            if (isPro)
            {
                _accountBody.Append(BuildPortfolioCard(account!, otherOwned));
            }
            else if (otherOwned > 0)
            {
                _accountBody.Append(BuildCrossAppCard(otherOwned));
            }
        }

        var access = account?.AccessState ?? AccessState.Unknown;
        var onTrial = access.Kind == AccessStateKind.TrialActive;

        var planStatus = !signedIn
            ? "No account"
            : onTrial ? OnboardingCopy.ChipText(access.Remaining(DateTimeOffset.UtcNow))
            : isPro ? "Unlocked"
            : "Not unlocked";
        Widget? accessButton = null;
        if (signedIn && (onTrial || !isPro))
        {
            var unlockButton = Button.NewWithLabel(onTrial ? "See offers" : "Unlock Terminal Tags");
            unlockButton.AddCssClass("cta-loud");
            unlockButton.OnClicked += (_, _) => _deps.RequestUnlock();
            accessButton = unlockButton;
        }
        _accountBody.Append(Row("Plan", planStatus, accessButton));

        if (signedIn)
        {
            var signOutButton = Button.NewWithLabel("Sign out");
            signOutButton.AddCssClass("flat");
            signOutButton.AddCssClass("error-text");
            signOutButton.OnClicked += async (_, _) => await OnSignOutAsync();
            _accountBody.Append(Row("Account", account!.SignedInEmail ?? "Signed in", signOutButton));

            if (isPro)
            {
                _accountBody.Append(Row("Manage Subscription", null,
                    LinkButton("Open ↗", AccountWebUrl)));
            }

            var syncButton = Button.NewWithLabel("Sync purchases");
            syncButton.AddCssClass("cta-ghost");
            syncButton.OnClicked += async (_, _) => await OnSyncPurchasesAsync(syncButton);
            _accountBody.Append(Row("Purchases", "Refresh this device's unlock state from your account.", syncButton));
        }
        else
        {
            var signInButton = Button.NewWithLabel("Sign in");
            signInButton.AddCssClass("cta-loud");
            signInButton.OnClicked += (_, _) => _deps.RequestSignIn();
            _accountBody.Append(Row("Account", "Not signed in", signInButton));
            _accountBody.Append(MutedNote("Sign in to Terminal Tags to sync your purchase across your devices."));
            _accountBody.Append(MutedNote("Already paid? Sign in to sync your purchase."));
        }

        var webLinks = GtkUi.Box(Orientation.Horizontal, 4);
        webLinks.Append(LinkButton("Manage devices", AccountWebUrl));
        webLinks.Append(LinkButton("Export my data", AccountWebUrl));
        webLinks.Append(LinkButton("Delete account", AccountWebUrl));
        _accountBody.Append(webLinks);
    }

    /// <summary>
    /// Other catalog apps (excluding Terminal Tags itself) the signed-in account owns, read from the cached
    /// account inventory.
    /// </summary>
    private int CrossAppOwnedCount()
    {
        var account = _deps.Account;
        if (account == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var (bundleId, _) in HubApps)
        {
            if (bundleId == "terminaltags")
            {
                continue;
            }
            if (account.OwnsAppCached(bundleId))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Terminal Tags' own brand tint from <see cref="OfferTheme"/>, so the portfolio context reads as part of the
    /// app family rather than a generic box.
    /// </summary>
    private static Box AccentCard(string cssName, out Box card)
    {
        var theme = OfferTheme.For("terminaltags");
        card = GtkUi.Box(Orientation.Vertical, 0);
        card.SetName(cssName);
        GtkUi.AddInlineCss(card,
            $"#{cssName} {{ background-color:{theme.Accent}; border-radius:10px; }} " +
            $"#{cssName} label {{ color:#0B0716; }} " +
            $"#{cssName} image {{ color:#0B0716; }} " +
            $"#{cssName} button {{ background:transparent; background-image:none; border:none; " +
            $"box-shadow:none; min-height:0; padding:2px 0; color:#0B0716; }}");
        var body = GtkUi.Box(Orientation.Vertical, 6);
        body.MarginStart = 14;
        body.MarginEnd = 14;
        body.MarginTop = 12;
        body.MarginBottom = 12;
        card.Append(body);
        return body;
    }

    /// <summary>
    /// Locked Terminal Tags but the account owns other Pro apps: a portfolio note, plus the Terminal Tags-specific
    /// upsell line, with no Unlock button (a separate one-time purchase).
    /// </summary>
    private Widget BuildCrossAppCard(int otherOwned)
    {
        var body = AccentCard("tt-crossapp-card", out var card);

        var row = GtkUi.Box(Orientation.Horizontal, 10);
        var icon = Image.NewFromIconName("view-app-grid-symbolic");
        icon.SetPixelSize(18);
        icon.Valign = Align.Center;
        row.Append(icon);
        var text = GtkUi.Box(Orientation.Vertical, 2);
        text.Hexpand = true;
        var appWord = otherOwned == 1 ? "app" : "apps";
        var owned = Label.New($"You own {otherOwned} Kestrel Pro {appWord} on this account.");
        owned.AddCssClass("value");
        owned.Halign = Align.Start;
        owned.Xalign = 0f;
        owned.Wrap = true;
        text.Append(owned);
        var upsell = Label.New("Terminal Tags is a separate one-time purchase on this account.");
        upsell.AddCssClass("status");
        upsell.Halign = Align.Start;
        upsell.Xalign = 0f;
        upsell.Wrap = true;
        text.Append(upsell);
        row.Append(text);
        body.Append(row);

        return card;
    }

    /// <summary>
    /// The buy-button-free portfolio card for an unlocked account.
    /// </summary>
    private Widget BuildPortfolioCard(BravelyAccountService account, int otherOwned)
    {
        var body = AccentCard("tt-portfolio-card", out var card);

        var header = GtkUi.Box(Orientation.Horizontal, 8);
        var check = Image.NewFromIconName("emblem-ok-symbolic");
        check.SetPixelSize(16);
        check.Valign = Align.Center;
        header.Append(check);
        var title = Label.New("Terminal Tags Pro");
        title.AddCssClass("value");
        title.Halign = Align.Start;
        header.Append(title);
        body.Append(header);

        var email = account.SignedInEmail;
        if (!string.IsNullOrEmpty(email))
        {
            var signedInAs = Label.New($"Signed in as {email}");
            signedInAs.AddCssClass("status");
            signedInAs.Halign = Align.Start;
            signedInAs.Xalign = 0f;
            signedInAs.Wrap = true;
            body.Append(signedInAs);
        }

        if (otherOwned > 0)
        {
            var appWord = otherOwned == 1 ? "app" : "apps";
            var portfolio = Label.New($"You also own {otherOwned} other Kestrel Pro {appWord} on this account.");
            portfolio.AddCssClass("status");
            portfolio.Halign = Align.Start;
            portfolio.Xalign = 0f;
            portfolio.Wrap = true;
            body.Append(portfolio);
        }

        var manage = Button.NewWithLabel("Manage at kestrel.example/account ↗");
        manage.Halign = Align.Start;
        manage.OnClicked += (_, _) => PlatformLauncher.OpenUrl(AccountWebUrl);
        body.Append(manage);

        return card;
    }

    /// <summary>
    /// Pulls the full cross-app inventory and rebuilds the account and hub sections, so the portfolio context
    /// reflects ownership beyond Terminal Tags. No-ops without an account service.
    /// </summary>
    private async Task RefreshAccountInventoryAsync()
    {
        var account = _deps.Account;
        if (account == null)
        {
            return;
        }

        await account.RefreshAccountInventoryAsync();
        if (!_isVisible)
        {
            return;
        }
        UiDispatcher.Post(() =>
        {
            RebuildAccountSection();
            RebuildHubSection();
        });
    }

    private async Task OnSignOutAsync()
    {
        var account = _deps.Account;
        if (account == null)
        {
            return;
        }
        try
        {
            await account.SignOutAsync();
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "settings", "Sign-out from settings failed.", error);
        }

        account.ClearAccountInventory();
        if (!_isVisible)
        {
            return;
        }
        UiDispatcher.Post(() =>
        {
            RebuildAccountSection();
            RebuildHubSection();
            _deps.RequestSignIn();
        });
    }

    /// <summary>
    /// The settings-window's own manual refresh: confirms entitlements
    /// and pulls the full cross-app inventory without requiring a fresh sign-in.
    /// No-ops without an account service.
    /// </summary>
    private async Task OnSyncPurchasesAsync(Button button)
    {
        var account = _deps.Account;
        if (account == null || _syncInFlight)
        {
            return;
        }
        _syncInFlight = true;
        var originalLabel = button.GetLabel();
        button.SetLabel("Syncing…");
        button.Sensitive = false;
        try
        {
            await account.ConfirmIsProAsync();
            await account.RefreshAccountInventoryAsync();
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "settings", "Sync purchases failed.", error);
        }
        finally
        {
            _syncInFlight = false;
            if (_isVisible)
            {
                UiDispatcher.Post(() =>
                {
                    button.SetLabel(originalLabel ?? "Sync purchases");
                    button.Sensitive = true;
                    RebuildAccountSection();
                    RebuildHubSection();
                });
            }
        }
    }

    private void RebuildHubSection()
    {
        ClearChildren(_hubBody);
        var account = _deps.Account;
        var signedIn = account?.IsSignedIn ?? false;
        _hubSection.Visible = signedIn;
        if (!signedIn)
        {
            return;
        }

        foreach (var (bundleId, displayName) in HubApps)
        {
            var owned = account!.OwnsAppCached(bundleId);
            var isCurrentApp = bundleId == "terminaltags";
            var row = GtkUi.Box(Orientation.Horizontal, 10);

            var mark = Label.New(owned ? "✓" : " ");
            mark.AddCssClass("ok-text");
            mark.WidthRequest = 16;
            mark.Valign = Align.Center;
            row.Append(mark);

            var name = Label.New(displayName);
            name.Halign = Align.Start;
            name.Xalign = 0f;
            name.Hexpand = true;
            row.Append(name);

            if (isCurrentApp)
            {
                row.Append(LinkButton("Manage", AccountWebUrl));
            }
            else if (owned)
            {
                var activeLabel = Label.New("active");
                activeLabel.AddCssClass("muted");
                activeLabel.Valign = Align.Center;
                row.Append(activeLabel);
            }
            else
            {
                row.Append(LinkButton("available ↗", $"https://kestrel.example/{bundleId}"));
            }

            _hubBody.Append(row);
        }

        if (account!.IsProCached && !account.OwnsBundle)
        {
            var unlockButton = Button.NewWithLabel("Unlock everything");
            unlockButton.AddCssClass("cta-ghost");
            unlockButton.Halign = Align.Start;
            unlockButton.OnClicked += (_, _) => _deps.RequestUnlock();
            _hubBody.Append(unlockButton);
        }
    }

    // --------------------------------------------------------- 2. General

    private void BuildGeneralSection(Box body)
    {
        body.Append(Row(
            "Launch at login",
            "Start Terminal Tags automatically when you log in, so tags rebind right away.",
            Toggle(AutostartManager.IsEnabled, enabled =>
                enabled ? AutostartManager.Enable() : AutostartManager.Disable())));

        body.Append(Row(
            "Share product analytics",
            "Anonymous usage signals that help us decide what to build next. Never your window titles or terminal contents.",
            Toggle(_deps.Settings.AnalyticsEnabled, enabled =>
            {
                _deps.Settings.AnalyticsEnabled = enabled;
                _deps.Analytics.SetConsent(enabled);
                return true;
            })));
    }

    // ------------------------------------------------------------- 3. Tags

    private void BuildTagsSection(Box body)
    {
        body.Append(MutedNote("Tag colors. New tags cycle through this palette; the badge dot cycles a tag's color."));
        body.Append(_paletteRows);
        RebuildPaletteRows();

        var footer = GtkUi.Box(Orientation.Horizontal, 8);
        var reset = Button.NewWithLabel("Reset to Defaults");
        reset.AddCssClass("flat");
        reset.OnClicked += (_, _) =>
        {
            _palette.Clear();
            _palette.AddRange(TagPalette.Defaults);
            PersistPalette();
            RebuildPaletteRows();
        };
        footer.Append(reset);

        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        footer.Append(spacer);

        var add = Button.NewWithLabel("+ Add Color");
        add.AddCssClass("cta-ghost");
        add.OnClicked += (_, _) =>
        {
            _palette.Add(new PaletteEntry("#3D99E6", "#FFFFFF"));
            PersistPalette();
            RebuildPaletteRows();
        };
        footer.Append(add);
        body.Append(footer);

        var fonts = AvailableFonts();
        var fontDrop = DropDown.NewFromStrings(fonts);
        var fontIndex = Array.IndexOf(fonts, _deps.Settings.TagFont);
        fontDrop.Selected = (uint)(fontIndex >= 0 ? fontIndex : 0);
        fontDrop.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "selected")
            {
                return;
            }
            var index = (int)fontDrop.Selected;
            if (index < 0 || index >= fonts.Length)
            {
                return;
            }
            if (_deps.Settings.TagFont == fonts[index])
            {
                return; // programmatic selection, not a real change; skip the no-op redraw too
            }
            _deps.Settings.TagFont = fonts[index];
            _deps.RefreshOverlays();
            RefreshPreviews();
        };
        body.Append(Row("Font", "Badge label typeface.", fontDrop));

        var shapeRow = GtkUi.Box(Orientation.Horizontal, 0);
        var pill = ToggleButton.NewWithLabel("Pill");
        var rounded = ToggleButton.NewWithLabel("Rounded");
        var square = ToggleButton.NewWithLabel("Square");
        rounded.SetGroup(pill);
        square.SetGroup(pill);
        var current = _deps.Settings.TagShape;
        pill.Active = current == TagShape.Pill;
        rounded.Active = current == TagShape.Rounded;
        square.Active = current == TagShape.Square;
        WireShapeToggle(pill, TagShape.Pill);
        WireShapeToggle(rounded, TagShape.Rounded);
        WireShapeToggle(square, TagShape.Square);
        shapeRow.Append(pill);
        shapeRow.Append(rounded);
        shapeRow.Append(square);
        body.Append(Row("Shape", "Badge corner style.", shapeRow));

        body.Append(Row(
            "Big tags",
            "Larger badges (42 px tall) that read from across the room.",
            Toggle(_deps.Settings.BigTags, enabled =>
            {
                _deps.Settings.BigTags = enabled;
                _deps.RefreshOverlays();
                return true;
            })));

        var hotkeyTitle = Label.New("HOTKEY");
        hotkeyTitle.AddCssClass("section-title");
        hotkeyTitle.Halign = Align.Start;
        hotkeyTitle.MarginTop = 6;
        body.Append(hotkeyTitle);

        _hotkeyValueLabel = Label.New(CurrentHotkeyDescription());
        _hotkeyValueLabel.AddCssClass("accent");
        _hotkeyValueLabel.Halign = Align.Start;
        var hotkeyRow = GtkUi.Box(Orientation.Horizontal, 10);
        _hotkeyValueLabel.Hexpand = true;
        hotkeyRow.Append(_hotkeyValueLabel);

        _recordButton = Button.NewWithLabel("Record shortcut");
        _recordButton.AddCssClass("cta-ghost");
        _recordButton.OnClicked += (_, _) => BeginHotkeyCapture();
        hotkeyRow.Append(_recordButton);

        var clearButton = Button.NewWithLabel("Clear");
        clearButton.AddCssClass("flat");
        clearButton.OnClicked += (_, _) => ClearHotkey();
        hotkeyRow.Append(clearButton);
        body.Append(hotkeyRow);
        body.Append(MutedNote("Default: Ctrl + Shift + `"));
    }

    private void WireShapeToggle(ToggleButton button, TagShape shape)
    {
        button.OnToggled += (_, _) =>
        {
            if (!button.Active || _deps.Settings.TagShape == shape)
            {
                return;
            }
            _deps.Settings.TagShape = shape;
            _deps.RefreshOverlays();
            RefreshPreviews();
        };
    }

    private void RebuildPaletteRows()
    {
        _previews.Clear();
        ClearChildren(_paletteRows);
        for (var index = 0; index < _palette.Count; index++)
        {
            var capturedIndex = index;
            var entry = _palette[index];

            var row = GtkUi.Box(Orientation.Horizontal, 8);

            var removeButton = Button.NewWithLabel("−");
            removeButton.AddCssClass("flat");
            removeButton.Sensitive = _palette.Count > 1;
            removeButton.OnClicked += (_, _) =>
            {
                if (_palette.Count <= 1)
                {
                    return;
                }
                _palette.RemoveAt(capturedIndex);
                PersistPalette();
                RebuildPaletteRows();
            };
            row.Append(removeButton);

            var bgLabel = Label.New("bg");
            bgLabel.AddCssClass("muted");
            bgLabel.Valign = Align.Center;
            row.Append(bgLabel);
            var bgWell = ColorDialogButton.New(ColorDialog.New());
            bgWell.Rgba = GtkUi.Rgba(entry.Bg);
            bgWell.SetTooltipText("Change background color");
            bgWell.OnNotify += (_, args) =>
            {
                if (args.Pspec.GetName() != "rgba")
                {
                    return;
                }
                var hex = GtkUi.ToHex(bgWell.Rgba);
                if (capturedIndex >= _palette.Count || string.Equals(_palette[capturedIndex].Bg, hex, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _palette[capturedIndex] = _palette[capturedIndex] with { Bg = hex };
                PersistPalette();
                RefreshPreviews();
            };
            row.Append(bgWell);

            var textLabel = Label.New("text");
            textLabel.AddCssClass("muted");
            textLabel.Valign = Align.Center;
            row.Append(textLabel);
            var textWell = ColorDialogButton.New(ColorDialog.New());
            textWell.Rgba = GtkUi.Rgba(entry.Text);
            textWell.SetTooltipText("Change text color");
            textWell.OnNotify += (_, args) =>
            {
                if (args.Pspec.GetName() != "rgba")
                {
                    return;
                }
                var hex = GtkUi.ToHex(textWell.Rgba);
                if (capturedIndex >= _palette.Count || string.Equals(_palette[capturedIndex].Text, hex, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _palette[capturedIndex] = _palette[capturedIndex] with { Text = hex };
                PersistPalette();
                RefreshPreviews();
            };
            row.Append(textWell);

            var preview = new SkiaCanvas
            {
                Hexpand = true,
                Vexpand = false,
                HeightRequest = 24,
            };
            preview.RenderFrame = (canvas, w, h) => RenderPreviewPill(canvas, w, h, capturedIndex);
            _previews.Add(preview);
            preview.Valign = Align.Center;
            row.Append(preview);

            _paletteRows.Append(row);
        }
    }

    private void RenderPreviewPill(SKCanvas canvas, int width, int height, int paletteIndex)
    {
        if (paletteIndex >= _palette.Count)
        {
            return;
        }
        var entry = _palette[paletteIndex];
        TagPalette.TryParseHex(entry.Bg, out var bgR, out var bgG, out var bgB);
        TagPalette.TryParseHex(entry.Text, out var textR, out var textG, out var textB);

        float badgeHeight = Math.Min(24, height), radius = _deps.Settings.TagShape switch
        {
            TagShape.Pill => badgeHeight / 2f,
            TagShape.Rounded => 6f,
            _ => 0f,
        };
        var rect = new SKRect(0, (height - badgeHeight) / 2f, Math.Min(width, 150), (height + badgeHeight) / 2f);
        using var bgPaint = new SKPaint { Color = new SKColor(bgR, bgG, bgB, OverlayStyleAlpha), IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.DrawRoundRect(rect, radius, radius, bgPaint);

        var family = _deps.Settings.TagFont switch
        {
            "Monospace" => "monospace",
            "Sans" => "sans-serif",
            var other => other,
        };
        using var typeface = SKFontManager.Default.MatchFamily(family, SKFontStyle.Bold)
                             ?? SKTypeface.FromFamilyName("monospace", SKFontStyle.Bold);
        using var font = new SKFont(typeface ?? SKTypeface.Default, 11f);
        using var textPaint = new SKPaint { Color = new SKColor(textR, textG, textB, 255), IsAntialias = true };
        font.GetFontMetrics(out var metrics);
        var baseline = rect.MidY - (metrics.Ascent + metrics.Descent) / 2f;
        canvas.DrawText("Sample Label", rect.MidX, baseline, SKTextAlign.Center, font, textPaint);
    }

    private void PersistPalette()
    {
        _deps.Settings.SetPalette(_palette);
        TagPalette.SetActivePalette(_deps.Settings.Palette);
        _deps.RefreshOverlays();
    }

    private void RefreshPreviews()
    {
        foreach (var preview in _previews)
        {
            preview.QueueRender();
        }
    }

    private static string[] AvailableFonts()
    {
        string[] wanted = ["Monospace", "DejaVu Sans Mono", "Liberation Mono", "Ubuntu Mono", "Sans"];
        var available = new List<string>();
        foreach (var family in wanted)
        {
            if (family is "Monospace" or "Sans")
            {
                available.Add(family);
                continue;
            }
            try
            {
                if (SKFontManager.Default.MatchFamily(family) is not null)
                {
                    available.Add(family);
                }
            }
            catch
            {
                // keep only fonts skia can actually resolve
            }
        }
        return available.ToArray();
    }

    private string CurrentHotkeyDescription()
    {
        var binding = _deps.Settings.Hotkey;
        if (!binding.Enabled)
        {
            return "Not set";
        }
        var prefix = string.Empty;
        if (binding.Ctrl)
        {
            prefix += "Ctrl+";
        }
        if (binding.Shift)
        {
            prefix += "Shift+";
        }
        return prefix + GlobalHotkey.DescribeKey(GlobalHotkey.ParseKeyCode(binding.Key));
    }

    private void BeginHotkeyCapture()
    {
        var hotkey = _deps.Hotkey;
        if (_recordButton is null || _hotkeyValueLabel is null)
        {
            return;
        }
        if (hotkey is null || !hotkey.IsRunning)
        {
            _hotkeyValueLabel.SetText("Shortcut capture is unavailable in this session.");
            return;
        }
        if (hotkey.IsCapturing)
        {
            return; // A capture is already in flight; don't stack a second one.
        }

        _recordButton.SetLabel("Press keys… (Esc cancels)");
        _recordButton.Sensitive = false;
        hotkey.BeginCapture(
            (key, ctrl, shift) => UiDispatcher.Post(() =>
            {
                _deps.Settings.Hotkey = new HotkeyBinding(key.ToString(), ctrl, shift, true);
                hotkey.SetBinding(key, ctrl, shift);
                _hotkeyValueLabel.SetText(CurrentHotkeyDescription());
                _recordButton.SetLabel("Record shortcut");
                _recordButton.Sensitive = true;
                _deps.HotkeyChanged();
            }),
            () => UiDispatcher.Post(() =>
            {
                _recordButton.SetLabel("Record shortcut");
                _recordButton.Sensitive = true;
            }));
    }

    private void ClearHotkey()
    {
        _deps.Settings.Hotkey = _deps.Settings.Hotkey with { Enabled = false };
        _deps.Hotkey?.CancelCapture();
        _deps.Hotkey?.ClearBinding();
        if (_recordButton is not null)
        {
            _recordButton.SetLabel("Record shortcut");
            _recordButton.Sensitive = true;
        }
        _hotkeyValueLabel?.SetText(CurrentHotkeyDescription());
        _deps.HotkeyChanged();
    }

    // ------------------------------------------------------ 4. Updates

    private void BuildUpdatesSection(Box body)
    {
        var checkButton = Button.NewWithLabel("Check for Updates…");
        checkButton.AddCssClass("cta-ghost");
        checkButton.OnClicked += async (_, _) => await OnCheckForUpdatesAsync(checkButton);
        body.Append(Row("Updates", "Current version " + Constants.Version + ".", checkButton));

        _updateStatusLabel = MutedNote(string.Empty);
        _updateStatusLabel.Visible = false;
        body.Append(_updateStatusLabel);

        var betaOn = _deps.Settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease());
        body.Append(Row(
            "Install beta updates",
            "New features and changes land here first, and things may break occasionally. Turn this off to return to the stable channel.",
            Toggle(betaOn, enabled =>
            {
                _deps.SetBetaChannel(enabled);
                return true;
            })));
    }

    private async Task OnCheckForUpdatesAsync(Button button)
    {
        if (_updateCheckInFlight)
        {
            return;
        }
        var updates = _deps.Updates();
        if (updates is null)
        {
            // Velopack isn't active in this session; there's no honest check to run,
            // so leave the status label as-is rather than fake an "up to date" result.
            return;
        }

        _updateCheckInFlight = true;
        button.Sensitive = false;
        if (_updateStatusLabel is not null)
        {
            _updateStatusLabel.SetText("Checking for updates…");
            _updateStatusLabel.Visible = true;
        }

        UpdateCheckResult result;
        try
        {
            result = await updates.CheckInteractiveAsync(false);
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "updates", "Interactive update check failed.", error);
            result = new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                "Terminal Tags could not check for updates right now. Try again, or grab the latest build from kestrel.example/terminaltags.",
                null,
                UpdateFailureStage.Lookup);
        }
        finally
        {
            _updateCheckInFlight = false;
        }

        if (!_isVisible)
        {
            return;
        }
        UiDispatcher.Post(() =>
        {
            button.Sensitive = true;
            if (_updateStatusLabel is not null)
            {
                _updateStatusLabel.SetText(result.Message);
                _updateStatusLabel.Visible = true;
            }
            if (Application is { } app)
            {
                var promptWindow = UpdatePromptWindow.ForResult(
                    app,
                    result,
                    updates,
                    () => UiDispatcher.Post(() => OnCheckForUpdatesAsync(button)));
                promptWindow.SetTransientFor(this);
                promptWindow.Present();
            }
        });
    }

    // -------------------------------------------- 5. Help & Diagnostics

    private void BuildDiagnosticsSection(Box body)
    {
        _sendReportButton = Button.NewWithLabel("Send Diagnostic Report");
        _sendReportButton.AddCssClass("cta-loud");
        _sendReportButton.Halign = Align.Start;
        _sendReportButton.OnClicked += async (_, _) => await OnSendReportAsync();
        body.Append(_sendReportButton);

        _signedOutHint = MutedNote("Sign in to send a diagnostic report.");
        _signedOutHint.Visible = false;
        body.Append(_signedOutHint);

        var signedIn = _deps.Account?.IsSignedIn ?? false;
        _sendReportButton.Visible = signedIn;
        _signedOutHint.Visible = !signedIn;

        body.Append(Row(
            "Share error reports",
            "When something goes wrong, a brief technical summary — error types, app version, and OS version only — helps us fix it. Never your terminal contents or personal data.",
            Toggle(_deps.Settings.ErrorTelemetryEnabled, enabled =>
            {
                _deps.Settings.ErrorTelemetryEnabled = enabled;
                try
                {
                    if (ErrorFirehoseClient.Shared?.Consent is { } consent)
                    {
                        if (enabled)
                        {
                            consent.EnableAsync();
                        }
                        else
                        {
                            consent.ConfirmOptOutAsync();
                        }
                    }
                }
                catch
                {
                    // Non-fatal — the preference still persists.
                }
                return true;
            })));

        body.Append(Row(
            "Send anonymous diagnostic reports",
            "Automatically send a diagnostic report when something goes wrong. Includes app and OS version plus recent app logs; never the contents of your terminal output.",
            Toggle(_deps.Settings.DiagnosticsEnabled, enabled =>
            {
                _deps.Settings.DiagnosticsEnabled = enabled;
                return true;
            })));

        body.Append(Row(
            "Verbose logging",
            "Enable when asked by support to capture more detail. Automatically turns off after 24 hours.",
            Toggle(DiagnosticLogBuffer.IsVerboseEnabled, enabled =>
            {
                DiagnosticLogBuffer.SetVerboseEnabled(enabled);
                return true;
            })));

        var links = GtkUi.Box(Orientation.Horizontal, 4);
        links.Append(LinkButton("Documentation", "https://kestrel.example/terminaltags"));
        links.Append(LinkButton("Support", "https://kestrel.example/contact?app=terminaltags&platform=linux"));
        links.Append(LinkButton("Report an Issue", "https://kestrel.example/contact?app=terminaltags&platform=linux&topic=bug"));
        body.Append(links);

        var legalLinks = GtkUi.Box(Orientation.Horizontal, 4);
        legalLinks.Append(LinkButton("Privacy Policy", "https://kestrel.example/privacy/terminaltags"));
        legalLinks.Append(LinkButton("Terms of Service", "https://kestrel.example/terms/terminaltags"));
        body.Append(legalLinks);
    }

    private async Task OnSendReportAsync()
    {
        if (_uploadInFlight || _sendReportButton is null)
        {
            return;
        }
        _uploadInFlight = true;
        var originalLabel = _sendReportButton.GetLabel();
        _sendReportButton.SetLabel("Sending…");
        _sendReportButton.Sensitive = false;
        try
        {
            var reference = await _deps.Diagnostics.UploadManualAsync();
            PresentOutcome(BravelyDiagnosticReportOutcome.Success(reference));
        }
        catch (Exception error)
        {
            var message = error is System.Net.Http.HttpRequestException
                ? error.Message
                : error.Message;
            PresentOutcome(BravelyDiagnosticReportOutcome.Failure(message));
        }
        finally
        {
            _uploadInFlight = false;
            _sendReportButton.SetLabel(originalLabel ?? "Send Diagnostic Report");
            _sendReportButton.Sensitive = true;
        }
    }

    private void PresentOutcome(BravelyDiagnosticReportOutcome outcome)
    {
        if (!_isVisible)
        {
            return;
        }
        UiDispatcher.Post(() => BravelyDiagnosticReportDialog.Present(this, outcome, () =>
            _ = OnSendReportAsync()));
    }

    // --------------------------------------------------------- 6. About

    private void BuildAboutSection(Box body)
    {
        var header = GtkUi.Box(Orientation.Horizontal, 14);
        var appIcon = TerminalTagsUi.LoadAppIcon();
        if (appIcon is not null)
        {
            var image = Image.NewFromPaintable(appIcon);
            image.SetPixelSize(48);
            image.Valign = Align.Center;
            header.Append(image);
        }

        var text = GtkUi.Box(Orientation.Vertical, 2);
        var title = Label.New("Terminal Tags");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        text.Append(title);

        var version = Label.New("Version " + Constants.Version);
        version.AddCssClass("muted");
        version.Halign = Align.Start;
        text.Append(version);

        var vendor = Label.New("Kestrel Labs");
        vendor.AddCssClass("muted");
        vendor.Halign = Align.Start;
        text.Append(vendor);

        header.Append(text);
        body.Append(header);
    }

    // ---------------------------------------------------------- 7. Advanced

    private void BuildAdvancedSection(Box body)
    {
        var reset = Button.NewWithLabel("Reset & clear local data");
        reset.AddCssClass("cta-ghost");
        reset.AddCssClass("error-text");
        GtkUi.AddInlineCss(reset, "* { border-color: #F87171; color: #F87171; }");
        reset.Halign = Align.Start;
        reset.OnClicked += (_, _) => ConfirmReset();
        body.Append(reset);
        body.Append(MutedNote("Your account and purchases are unaffected. Signing back in restores your unlock."));
    }

    private void ConfirmReset()
    {
        var dialog = new Window(Array.Empty<ConstructArgument>());
        dialog.SetTransientFor(this);
        dialog.SetModal(true);
        dialog.Title = "Reset & clear local data?";
        dialog.SetDefaultSize(380, -1);
        dialog.AddCssClass("terminaltags-root");

        var box = GtkUi.Box(Orientation.Vertical, 14);
        box.MarginStart = 20;
        box.MarginEnd = 20;
        box.MarginTop = 18;
        box.MarginBottom = 18;

        var title = Label.New("Reset & clear local data?");
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        box.Append(title);

        var message = Label.New("This signs you out and clears local data. You'll need to sign in again. Continue?");
        message.AddCssClass("muted");
        message.Halign = Align.Start;
        message.Wrap = true;
        message.Xalign = 0f;
        box.Append(message);

        var buttons = GtkUi.Box(Orientation.Horizontal, 10);
        buttons.Halign = Align.End;

        var cancel = Button.NewWithLabel("Cancel");
        cancel.AddCssClass("flat");
        cancel.OnClicked += (_, _) => dialog.Close();
        buttons.Append(cancel);

        var confirm = Button.NewWithLabel("Reset & clear");
        confirm.AddCssClass("cta-loud");
        GtkUi.AddInlineCss(confirm, "* { background-color: #F87171; color: #16161A; }");
        confirm.OnClicked += (_, _) =>
        {
            dialog.Close();
            Close();
            _deps.RequestReset();
        };
        buttons.Append(confirm);

        box.Append(buttons);
        dialog.SetChild(box);
        dialog.Present();
    }
}
