/*
 * Runs first-run setup: the user can record a global hotkey and choose whether to start with
 * Windows. Either finishing button saves these settings, marks onboarding done and asks the App to
 * register the hotkey. If registration fails, the window stays open in recording mode with a
 * conflict message, and the next combination recorded is saved and registered at once. Only after
 * a successful registration does the window close, optionally opening the upgrade popup.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using TerminalTags.Services;

namespace TerminalTags;

public partial class OnboardingWindow : Window
{
    private bool _recording;
    /// <summary>
    /// Default hotkey is Ctrl+Shift with the tilde key; it is kept if the user never records a new
    /// one.
    /// </summary>
    private ModifierKeys _chosenModifiers = ModifierKeys.Control | ModifierKeys.Shift;
    private Key _chosenKey = Key.OemTilde;
    /// <summary>
    /// Set after a failed registration so OnKeyDown saves and registers the next recorded
    /// combination directly.
    /// </summary>
    private bool _showingConflict = false;

    public OnboardingWindow()
    {
        InitializeComponent();
        HotkeyDisplay.Text = HotkeyManager.FormatHotkey(_chosenModifiers, _chosenKey);
        StartupCheck.IsChecked = StartupManager.IsStartWithWindowsEnabled();

        MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        AnalyticsService.Instance.Capture("onboarding_started", new Dictionary<string, object?>
        {
            ["platform"] = "windows"
        });
        AnalyticsService.Instance.Capture("onboarding_page_viewed", new Dictionary<string, object?>
        {
            ["page"] = 0
        });
    }

    private void HotkeyBox_Click(object sender, MouseButtonEventArgs e) { BeginRecording(); e.Handled = true; }

    private void BeginRecording()
    {
        _recording = true;
        _showingConflict = false;
        HotkeyBox.Visibility = Visibility.Collapsed;
        RecordingOverlay.Visibility = Visibility.Visible;
        RecordingOverlay.Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Outside recording mode, keys are handled normally.
        if (!_recording) { base.OnKeyDown(e); return; }
        // Escape leaves recording and keeps the previously chosen combination.
        if (e.Key == Key.Escape) { StopRecording(); e.Handled = true; return; }
        // With Alt held, WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifier presses alone are swallowed so recording waits for the non-modifier key of the
        // combination.
        if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt
            || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin) { e.Handled = true; return; }
        var mods = Keyboard.Modifiers;
        // A key without any modifier is ignored, so every stored hotkey has at least one modifier.
        if (mods == ModifierKeys.None) { e.Handled = true; return; }
        _chosenModifiers = mods; _chosenKey = key; HotkeyDisplay.Text = HotkeyManager.FormatHotkey(_chosenModifiers, _chosenKey);
        StopRecording(); e.Handled = true;

        // Only in the conflict state is the new combination saved and registered here; a
        // successful registration clears the flag, but the window stays open until a finishing
        // button runs CompleteOnboarding again.
        if (_showingConflict && Application.Current is App app)
        {
            var tm = TagManager.Instance;
            tm.HotkeyString = HotkeyManager.FormatHotkey(_chosenModifiers, _chosenKey);
            tm.SavePalette();
            app.RegisterHotkey();
            _showingConflict = !app.IsHotkeyRegistered;
        }
    }

    private void StopRecording()
    {
        _recording = false;
        RecordingOverlay.Visibility = Visibility.Collapsed;
        HotkeyBox.Visibility = Visibility.Visible;
    }

    private void StartupCheck_Changed(object sender, RoutedEventArgs e) { }

    private void GetStarted_Click(object sender, RoutedEventArgs e)
    {
        AnalyticsService.Instance.Capture("continue_with_free", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["source"] = "onboarding"
        });
        CompleteOnboarding("continue_free", false);
    }

    private void ProOptions_Click(object sender, RoutedEventArgs e)
        => CompleteOnboarding("pro_options", true);

    /// <summary>
    /// Settings, including OnboardingComplete, are saved before the hotkey is registered, so they
    /// persist even when registration fails and the window stays open.
    /// </summary>
    private void CompleteOnboarding(string cta, bool openProOptions)
    {
        var tm = TagManager.Instance;
        tm.HotkeyString = HotkeyManager.FormatHotkey(_chosenModifiers, _chosenKey);
        tm.StartWithWindows = StartupCheck.IsChecked == true;
        StartupManager.SetStartWithWindows(tm.StartWithWindows);
        tm.OnboardingComplete = true;
        tm.SavePalette();

        if (Application.Current is App app)
        {
            app.RegisterHotkey();
            if (!app.IsHotkeyRegistered)
            {
                _showingConflict = true;
                HotkeyBox.Visibility = Visibility.Collapsed;
                RecordingOverlay.Visibility = Visibility.Visible;
                // Replaces the overlay's content with the conflict message; it stays replaced for
                // any later recording in this window.
                var conflictPanel = new System.Windows.Controls.StackPanel
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                conflictPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "That combination is taken. Pick another.",
                    FontSize = 13,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06)),
                    FontWeight = System.Windows.FontWeights.Medium,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
                conflictPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Press your new hotkey combo…  (Esc to cancel)",
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x66)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 6, 0, 0)
                });
                RecordingOverlay.Child = conflictPanel;
                // Re-enters recording mode directly, and the early return skips the completion
                // event and closing.
                _recording = true;
                RecordingOverlay.Focus();
                return;
            }
        }

        AnalyticsService.Instance.Capture("onboarding_completed", new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["start_at_login"] = tm.StartWithWindows,
            ["cta"] = cta
        });
        DialogResult = true;
        Close();
        // The popup opens after this window closes, tagged with "onboarding" as its source.
        if (openProOptions) ActivationWindow.ShowInstance("onboarding");
    }
}
