using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TerminalTags.Overlay;
using TerminalTags.Tagging;

namespace TerminalTags.Views;

/// <summary>
/// The main app window. It complements the backend two ways: it surfaces the
/// tagging capability as a window-picker entry point and the attached-tag
/// summary, while reusing the <see cref="TagBackend"/> commands.
/// </summary>
public partial class MainWindow : Window
{
    private TagBackend? _backend;
    private TagManager? _tags;
    private string _hotkeyBinding = "Ctrl+Shift+`";

    /// <summary>Raised when the user asks for Settings (the gear button).</summary>
    public event EventHandler? SettingsRequested;

    public MainWindow()
    {
        InitializeComponent();

        // Closing the window hides it instead of exiting.
        Closing += (_, e) =>
        {
            // Cancelling the close keeps the window object alive, so a later Show can reuse it
            // along with every handler attached to it.
            e.Cancel = true;
            Hide();
        };

        var versionLabel = this.FindControl<TextBlock>("VersionLabel");
        if (versionLabel is not null)
        {
            versionLabel.Text = $"v{Constants.Version}";
        }

        var tagButton = this.FindControl<Button>("TagWindowButton");
        if (tagButton is not null)
        {
            tagButton.Click += (_, _) => OpenPicker();
        }

        var settingsButton = this.FindControl<Button>("SettingsButton");
        if (settingsButton is not null)
        {
            settingsButton.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Binds the window to the live backend and tag manager. Refreshes whenever
    /// the tag list changes.
    /// </summary>
    public void Bind(TagBackend backend, TagManager tags, string hotkeyBinding)
    {
        _backend = backend;
        _tags = tags;
        _hotkeyBinding = hotkeyBinding;
        // Both events may be raised off the UI thread, so each handler is posted to the dispatcher
        // before it touches controls.
        _tags.TagsChanged += (_, _) => Dispatcher.UIThread.Post(RefreshTagsList);
        _backend.Advisory += (_, hint) => Dispatcher.UIThread.Post(() => ShowAdvisory(hint));

        var hotkeyHint = this.FindControl<TextBlock>("HotkeyHint");
        if (hotkeyHint is not null)
        {
            hotkeyHint.Text = $"or press {_hotkeyBinding}";
        }

        ApplySessionState();
        RefreshTagsList();
    }

    /// <summary>
    /// Reflects the capability assessment in the UI: when the session has an
    /// advisory hint, it replaces the default tagging copy.
    /// </summary>
    private void ApplySessionState()
    {
        if (_backend is null)
        {
            return;
        }

        var hint = this.FindControl<TextBlock>("TaggingHint");
        // With no advisory hint the default tagging text from the markup stays in place.
        if (hint is not null && _backend.Capability.AdvisoryHint is { } advisory)
        {
            hint.Text = advisory;
        }
    }

    private void ShowAdvisory(string message)
    {
        var status = this.FindControl<TextBlock>("StatusLabel");
        if (status is not null)
        {
            status.Text = message;
        }
    }

    /// <summary>
    /// Opens the click-a-window picker. Only live on X11; otherwise the window
    /// merely shows the advisory hint.
    /// </summary>
    public void OpenPicker()
    {
        // Before Bind has run there is nothing to pick against, so the call is a no-op.
        if (_backend is null || _tags is null)
        {
            return;
        }
        // Without X11 no picker opens; a built-in message stands in when the capability gives no
        // hint.
        if (!_backend.Capability.X11Available)
        {
            ShowAdvisory(_backend.Capability.AdvisoryHint ?? "Window tagging is unavailable in this session.");
            return;
        }
        var picker = new WindowPickerWindow(_backend, _tags);
        picker.Show();
        picker.Activate();
    }

    private void RefreshTagsList()
    {
        var list = this.FindControl<ListBox>("TagsList");
        if (list is null || _tags is null)
        {
            return;
        }
        var rows = _tags.Tags.Select(t => new TagRowViewModel(t)).ToList();
        list.ItemsSource = rows;

        var status = this.FindControl<TextBlock>("StatusLabel");
        if (status is not null)
        {
            // For 3 tags with 2 attached the status reads "3 tags, 2 attached."; the status line
            // always shows the latest count and replaces any earlier advisory text.
            var attached = rows.Count(r => r.IsAttached);
            status.Text = rows.Count == 0
                ? "No tags yet — tag a window to get started."
                : $"{rows.Count} tag{(rows.Count == 1 ? "" : "s")}, {attached} attached.";
        }

        // Detach before attaching because this runs on every refresh; without it each refresh
        // would add another handler and one selection would activate the tag several times.
        list.SelectionChanged -= OnTagSelected;
        list.SelectionChanged += OnTagSelected;
    }

    private void OnTagSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Selecting a row whose tag is not attached does nothing; there is no window to jump to.
        if (sender is ListBox { SelectedItem: TagRowViewModel row } && _backend is not null && row.IsAttached)
        {
            _backend.ActivateTag(row.Id);
        }
    }

    private void OnRemoveTagClick(object? sender, RoutedEventArgs e)
    {
        // Each row's Remove button carries the tag id in its Tag property, bound from the row's
        // Id.
        if (sender is Button { Tag: string id } && _backend is not null)
        {
            _backend.RemoveTag(id);
        }
    }
}
