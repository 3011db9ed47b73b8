/*
 * Shows a dialog that lists the windows a TagBackend reports, with terminal-like windows first,
 * and tags the selected one with a label. The constructor loads the XAML and wires the Refresh,
 * Cancel and Tag buttons. Only when a backend is given does it also fill the session hint, the
 * window list and the color swatch. ConfirmTag takes the selected row and the typed label, or a
 * fallback name when the label is blank, passes both to the backend and closes the dialog. Without
 * a backend, as with the parameterless constructor, the list stays empty and the Refresh and Tag
 * handlers return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TerminalTags.Overlay;
using TerminalTags.Tagging;

namespace TerminalTags.Views;

public partial class WindowPickerWindow : Window
{
    private readonly TagBackend? _backend;
    private readonly TagManager? _tags;
    /// <summary>
    /// Starting value until UpdateColorPreview replaces it with the palette color for the next tag.
    /// </summary>
    private string _nextColor = "#D97706";

    /// <summary>Parameterless constructor for the Avalonia XAML loader.</summary>
    public WindowPickerWindow() : this(null, null)
    {
    }

    public WindowPickerWindow(TagBackend? backend, TagManager? tags)
    {
        InitializeComponent();
        _backend = backend;
        _tags = tags;

        var refreshButton = this.FindControl<Button>("RefreshButton");
        var cancelButton = this.FindControl<Button>("CancelButton");
        var tagButton = this.FindControl<Button>("TagButton");

        if (refreshButton is not null)
        {
            refreshButton.Click += (_, _) => ReloadWindows();
        }

        if (cancelButton is not null)
        {
            cancelButton.Click += (_, _) => Close();
        }

        if (tagButton is not null)
        {
            tagButton.Click += (_, _) => ConfirmTag();
        }

        // Skipped for the null backend so the XAML loader can build the window without touching
        // the platform.
        if (_backend is not null)
        {
            ApplySessionHint();
            ReloadWindows();
            UpdateColorPreview();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void ApplySessionHint()
    {
        var hint = this.FindControl<TextBlock>("HintLabel");
        if (hint is null || _backend is null)
        {
            return;
        }

        var capability = _backend.Capability;
        // Only these two cases set text; an X11 session that isn't Wayland keeps the hint text
        // from the XAML.
        if (capability.IsWayland && capability.X11Available)
        {
            hint.Text = "Terminals are listed first. Wayland session detected — tagging works for terminals running under XWayland (X11). Native-Wayland windows aren't taggable yet.";
        }
        else if (!capability.X11Available)
        {
            hint.Text = capability.AdvisoryHint;
        }
    }

    private void ReloadWindows()
    {
        var list = this.FindControl<ListBox>("WindowList");
        if (list is null || _backend is null)
        {
            return;
        }

        IReadOnlyList<TerminalTags.Platform.X11.X11WindowInfo> windows;
        try
        {
            windows = _backend.ListWindows();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[TerminalTags.Picker] window list failed: " + ex.Message);
            // A failed listing leaves an empty list instead of stale rows, and Refresh can retry.
            windows = Array.Empty<TerminalTags.Platform.X11.X11WindowInfo>();
        }

        // Terminals first, then everything else — alphabetised inside each group
        // so the picker doesn't reshuffle as windows come and go.
        var rows = windows
            .OrderByDescending(w => w.LooksLikeTerminal)
            .ThenBy(w => w.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(w => new WindowRowViewModel(w))
            .ToList();
        list.ItemsSource = rows;

        if (rows.Count > 0)
        {
            // Preselecting the first row lets Tag work without a click, and that row is a terminal
            // whenever any window looks like one.
            list.SelectedIndex = 0;
        }
    }

    private void UpdateColorPreview()
    {
        // The count of existing tags picks the color, and it is 0 when there is no TagManager.
        _nextColor = TagPalette.NextColor(_tags?.Tags.Count ?? 0);
        var swatch = this.FindControl<Border>("ColorSwatch");
        // If the hex string doesn't parse, the swatch keeps its previous background.
        if (swatch is not null && TagPalette.TryParseHex(_nextColor, out var r, out var g, out var b))
        {
            swatch.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
        }
    }

    private void ConfirmTag()
    {
        var list = this.FindControl<ListBox>("WindowList");
        var input = this.FindControl<TextBox>("LabelInput");
        if (_backend is null || list?.SelectedItem is not WindowRowViewModel row)
        {
            return;
        }

        var label = input?.Text?.Trim() ?? string.Empty;
        if (label.Length == 0)
        {
            // Blank or whitespace-only input falls back to WmClass, or to DisplayName when WmClass
            // is null or empty.
            label = string.IsNullOrEmpty(row.Info.WmClass) ? row.Info.DisplayName : row.Info.WmClass;
            // Only fallback labels are cut, so a 20-character class name keeps its first 16
            // characters, while typed labels keep their full length.
            if (label.Length > 16)
            {
                label = label[..16];
            }
        }

        _backend.TagWindow(row.Info, label);
        Close();
    }
}
