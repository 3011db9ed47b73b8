/*
 * Settings window for diagnostics: the constructor wires the version label, open/close tracking,
 * the send button and three checkboxes, and Bind must then supply the uploader and settings. Until
 * Bind runs, the two settings-backed toggles change nothing and the send button does nothing. A
 * manual upload runs one at a time, shows "Sending…" on the disabled button, and reports its code
 * or error in a modal dialog only while the window is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using TerminalTags.Diagnostics;
using TerminalTags.Settings;

namespace TerminalTags.Views;

/// <summary>
/// App-owned settings surface — hosts the manual
/// "Send Diagnostic Report" entry point and the diagnostics toggles
/// in the Help &amp; Diagnostics card.
/// </summary>
public partial class SettingsWindow : Window
{
    private DiagnosticUploader? _uploader;
    private AppSettings? _settings;
    /// <summary>
    /// Set by Opened and cleared by Closing; an upload finishing after the window closes shows no
    /// dialog.
    /// </summary>
    private bool _isVisible;
    /// <summary>
    /// Blocks overlapping uploads from repeated clicks or from the error dialog's retry.
    /// </summary>
    private bool _uploadInFlight;

    public SettingsWindow()
    {
        InitializeComponent();

        var versionLabel = this.FindControl<TextBlock>("VersionLabel");
        if (versionLabel is not null) versionLabel.Text = $"Terminal Tags v{Constants.Version}";

        Opened += (_, _) => _isVisible = true;
        Closing += (_, _) => _isVisible = false;

        var sendButton = this.FindControl<Button>("SendReportButton");
        if (sendButton is not null)
        {
            sendButton.Click += async (_, _) => await OnSendReportAsync();
        }

        var toggle = this.FindControl<CheckBox>("DiagnosticsToggle");
        if (toggle is not null)
        {
            toggle.IsCheckedChanged += (_, _) =>
            {
                // Ignored until Bind sets _settings; an indeterminate (null) check state is never
                // written.
                if (_settings is not null && toggle.IsChecked is bool b)
                    _settings.DiagnosticsEnabled = b;
            };
        }

        var errorTelemetryToggle = this.FindControl<CheckBox>("ErrorTelemetryToggle");
        if (errorTelemetryToggle is not null)
        {
            errorTelemetryToggle.IsCheckedChanged += (_, _) =>
            {
                if (_settings is not null && errorTelemetryToggle.IsChecked is bool b)
                {
                    _settings.ErrorTelemetryEnabled = b;

                    // Apply to the active Firehose client's consent (if one is running).
                    try
                    {
                        // Shared may be null when no client is running; the consent calls are
                        // fire-and-forget, so the catch covers only exceptions thrown
                        // synchronously.
                        var consent = global::BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared?.Consent;
                        if (consent is not null)
                        {
                            if (b) _ = consent.EnableAsync();
                            else _ = consent.ConfirmOptOutAsync();
                        }
                    }
                    catch { }
                }
            };
        }

        var verboseToggle = this.FindControl<CheckBox>("VerboseDiagnosticsToggle");
        if (verboseToggle is not null)
        {
            verboseToggle.IsCheckedChanged += (_, _) =>
            {
                // Takes effect on the log buffer at once and does not depend on Bind.
                if (verboseToggle.IsChecked is bool b)
                    DiagnosticLogBuffer.SetVerboseEnabled(b);
            };
        }
    }

    public void Bind(DiagnosticUploader uploader, AppSettings settings, Func<bool> isSignedIn)
    {
        _uploader = uploader;
        _settings = settings;

        var toggle = this.FindControl<CheckBox>("DiagnosticsToggle");
        // If this assignment changes the box's state, the handler above runs and writes the same
        // value back to settings; for error telemetry it also calls the consent client.
        if (toggle is not null) toggle.IsChecked = settings.DiagnosticsEnabled;

        var errorTelemetryToggle = this.FindControl<CheckBox>("ErrorTelemetryToggle");
        if (errorTelemetryToggle is not null) errorTelemetryToggle.IsChecked = settings.ErrorTelemetryEnabled;

        var verboseToggle = this.FindControl<CheckBox>("VerboseDiagnosticsToggle");
        if (verboseToggle is not null) verboseToggle.IsChecked = DiagnosticLogBuffer.IsVerboseEnabled;

        var sendButton = this.FindControl<Button>("SendReportButton");
        var hint = this.FindControl<TextBlock>("SignedOutHint");
        var signedIn = false;
        // A throwing callback counts as signed out.
        try { signedIn = isSignedIn(); } catch { signedIn = false; }

        // Signed-in users see the button; everyone else sees the hint.
        if (sendButton is not null) sendButton.IsVisible = signedIn;
        if (hint is not null) hint.IsVisible = !signedIn;
    }

    private async Task OnSendReportAsync()
    {
        if (_uploader is null || _uploadInFlight) return;
        _uploadInFlight = true;

        var button = this.FindControl<Button>("SendReportButton");
        // Kept so the finally block can restore whatever label the layout defined.
        var originalLabel = button?.Content;
        if (button is not null)
        {
            button.Content = "Sending…";
            button.IsEnabled = false;
        }

        try
        {
            var code = await _uploader.UploadManualAsync();
            // Runs only on success; an upload failure goes to the catch and an error dialog
            // instead.
            PresentSuccess(code);
        }
        catch (Exception ex)
        {
            PresentError(ex is System.Net.Http.HttpRequestException hre ? hre.Message : ex.Message);
        }
        finally
        {
            _uploadInFlight = false;
            if (button is not null)
            {
                // Falls back to a fixed label when the button had no content.
                button.Content = originalLabel ?? "Send Diagnostic Report";
                button.IsEnabled = true;
            }
        }
    }

    private void PresentSuccess(string code)
    {
        if (!_isVisible) return;
        // Posted to the UI thread, and the modal dialog is not awaited, so this method returns at
        // once.
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = new DiagnosticResultDialog();
            dialog.ShowSuccess(code);
            _ = dialog.ShowDialog(this);
        });
    }

    private void PresentError(string? serverError)
    {
        if (!_isVisible) return;
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = new DiagnosticResultDialog();
            // Retry re-enters OnSendReportAsync, which still honours the in-flight guard.
            dialog.ShowError(serverError, retryAsync: async () => await OnSendReportAsync());
            _ = dialog.ShowDialog(this);
        });
    }
}
