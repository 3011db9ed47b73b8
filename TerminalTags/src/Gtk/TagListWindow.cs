using BravelyAccount.Offer;
using BravelyAccountGtk;
using GObject;
using Gtk;
using TerminalTags.Overlay;
using TerminalTags.Tagging;
using TerminalTags.Views;

namespace TerminalTags.Gtk;

/// <summary>
/// The resident window: the tag-a-window card with its hotkey hint, the active tags (click a row to
/// raise its window, Remove to drop the tag), the trial chip and the Settings button. Closing it
/// hides it; the tray brings it back.
/// </summary>
internal sealed class TagListWindow : ApplicationWindow
{
    private readonly ListBox _list;
    private readonly Label _taggingHint;
    private readonly Label _hotkeyHint;
    private readonly Label _status;
    private readonly BravelyTrialChip _trialChip;
    private readonly List<string> _rowIds = [];
    private TagBackend? _backend;
    private TagManager? _tags;

    /// <summary>Raised when the user asks for Settings (the gear button).</summary>
    public event Action? SettingsRequested;

    /// <summary>Raised when a tag action is tried while <see cref="UnlockGate"/> says no.</summary>
    public event Action? LockedActionAttempted;

    /// <summary>The trial chip's "See offers".</summary>
    public event Action? SeeOffersRequested;

    /// <summary>Asked before each tag action; false routes the user to <see cref="LockedActionAttempted"/>.</summary>
    public Func<bool>? UnlockGate { get; set; }

    public TagListWindow(global::Gtk.Application app) : base()
    {
        Application = app;
        Title = "Terminal Tags";
        SetDefaultSize(480, 560);
        AddCssClass("terminaltags-root");

        var content = GtkUi.Box(Orientation.Vertical, 14);
        content.MarginStart = 20;
        content.MarginEnd = 20;
        content.MarginTop = 20;
        content.MarginBottom = 20;

        var header = GtkUi.Box(Orientation.Horizontal, 14);
        var icon = Image.NewFromPaintable(TerminalTagsUi.LoadAppIcon());
        icon.PixelSize = 56;
        header.Append(icon);
        var titles = GtkUi.Box(Orientation.Vertical, 2);
        titles.Hexpand = true;
        var title = Label.New(null);
        title.SetMarkup($"<span size='x-large' weight='600'>Terminal <span foreground='{TerminalTagsUi.Accent}'>Tags</span></span>");
        title.Halign = Align.Start;
        titles.Append(title);
        titles.Append(Muted("Pin a colored, named tag onto any window."));
        titles.Append(Muted($"v{Constants.Version}"));
        header.Append(titles);
        var settings = Button.NewFromIconName("emblem-system-symbolic");
        settings.TooltipText = "Settings";
        settings.Valign = Align.Start;
        settings.OnClicked += (_, _) => SettingsRequested?.Invoke();
        header.Append(settings);
        content.Append(header);

        _trialChip = new BravelyTrialChip(OfferTheme.For("terminaltags")) { Visible = false };
        _trialChip.SeeOffersRequested += (_, _) => SeeOffersRequested?.Invoke();
        content.Append(_trialChip);

        var tagCard = GtkUi.Box(Orientation.Vertical, 10);
        tagCard.AddCssClass("card");
        tagCard.Append(GtkUi.LeadLabel("Tag a window"));
        _taggingHint = Muted("Pin a floating colored badge on any window, then jump straight back to it from anywhere.");
        tagCard.Append(_taggingHint);
        var tagRow = GtkUi.Box(Orientation.Horizontal, 10);
        var tagButton = Button.NewWithLabel("Tag a window…");
        tagButton.AddCssClass("cta-loud");
        tagButton.OnClicked += (_, _) => OpenPicker();
        tagRow.Append(tagButton);
        _hotkeyHint = Muted(string.Empty);
        tagRow.Append(_hotkeyHint);
        tagCard.Append(tagRow);
        content.Append(tagCard);

        var listCard = GtkUi.Box(Orientation.Vertical, 8);
        listCard.AddCssClass("card");
        listCard.Vexpand = true;
        listCard.Append(GtkUi.LeadLabel("Active tags"));
        _list = ListBox.New();
        _list.SelectionMode = SelectionMode.None;
        _list.OnRowActivated += (_, e) => ActivateRow(e.Row.GetIndex());
        var scroller = ScrolledWindow.New();
        scroller.Vexpand = true;
        scroller.SetChild(_list);
        listCard.Append(scroller);
        content.Append(listCard);

        _status = Muted(string.Empty);
        content.Append(_status);
        SetChild(content);

        // Closing hides the window; the tray's Open brings the same window back.
        OnCloseRequest += (_, _) =>
        {
            SetVisible(false);
            return true;
        };
    }

    /// <summary>Binds the window to the live backend and tag manager; the list follows every change.</summary>
    public void Bind(TagBackend backend, TagManager tags, string hotkeyBinding)
    {
        _backend = backend;
        _tags = tags;
        // Both events may be raised off the UI thread.
        _tags.TagsChanged += (_, _) => UiDispatcher.Post(RefreshTagsList);
        _backend.Advisory += (_, hint) => UiDispatcher.Post(() => _status.SetText(hint));
        UpdateHotkeyHint(hotkeyBinding, true);
        if (_backend.Capability.AdvisoryHint is { } advisory) _taggingHint.SetText(advisory);
        RefreshTagsList();
    }

    public void UpdateHotkeyHint(string binding, bool enabled)
        => _hotkeyHint.SetText(enabled && !string.IsNullOrEmpty(binding) ? $"or press {binding}" : string.Empty);

    /// <summary>Shows the trial chip with the time left while a trial runs; hides it otherwise.</summary>
    public void UpdateTrialChip(bool trial, TimeSpan remaining, ResolvedOfferScreens? screens)
    {
        _trialChip.Screens = screens;
        _trialChip.Remaining = remaining;
        _trialChip.Visible = trial;
    }

    /// <summary>Starts the crosshair window pick, behind the lock gate.</summary>
    public void OpenPicker()
    {
        if (_backend is null || _tags is null) return;
        if (UnlockGate is { } gate && !gate())
        {
            LockedActionAttempted?.Invoke();
            return;
        }
        if (!_backend.Capability.X11Available)
        {
            _status.SetText(_backend.Capability.AdvisoryHint ?? "Window tagging is unavailable in this session.");
            return;
        }
        _backend.BeginWindowPick();
    }

    private void RefreshTagsList()
    {
        if (_tags is null) return;
        // ListBox.RemoveAll needs GTK 4.12; rows are removed one by one.
        while (_list.GetFirstChild() is { } child) _list.Remove(child);
        _rowIds.Clear();
        var rows = _tags.Tags.Select(t => new TagRowViewModel(t)).ToList();
        foreach (var row in rows)
        {
            _rowIds.Add(row.Id);
            _list.Append(BuildRow(row));
        }
        var attached = rows.Count(r => r.IsAttached);
        _status.SetText(rows.Count == 0
            ? "No tags yet — tag a window to get started."
            : $"{rows.Count} tag{(rows.Count == 1 ? "" : "s")}, {attached} attached.");
    }

    private Widget BuildRow(TagRowViewModel row)
    {
        var box = GtkUi.Box(Orientation.Horizontal, 10);
        box.MarginTop = 4;
        box.MarginBottom = 4;
        var swatch = Label.New(null);
        swatch.SetSizeRequest(34, 22);
        GtkUi.AddInlineCss(swatch, $"* {{ background-color:{row.SwatchHex}; border-radius:6px; }}");
        box.Append(swatch);
        var text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        text.Append(GtkUi.LeadLabel(row.Label));
        text.Append(Muted(row.StatusLine));
        box.Append(text);
        var remove = Button.NewWithLabel("Remove");
        remove.Valign = Align.Center;
        var id = row.Id;
        remove.OnClicked += (_, _) => _backend?.RemoveTag(id);
        box.Append(remove);
        return box;
    }

    private void ActivateRow(int index)
    {
        if (_backend is null || _tags is null || index < 0 || index >= _rowIds.Count) return;
        // Only an attached tag has a window to raise.
        if (_tags.Find(_rowIds[index]) is { IsAttached: true }) _backend.ActivateTag(_rowIds[index]);
    }

    private static Label Muted(string text)
    {
        var label = Label.New(text);
        label.Halign = Align.Start;
        label.Wrap = true;
        label.Xalign = 0;
        label.AddCssClass("dim-label");
        return label;
    }
}
