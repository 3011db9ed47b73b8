using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace TerminalTags.Views;

public partial class DiagnosticResultDialog : Window
{
    public DiagnosticResultDialog()
    {
        InitializeComponent();
        var done = this.FindControl<Button>("DoneButton");
        if (done is not null)
        {
            // Done always just closes, whichever Show method ran.
            done.Click += (_, _) => Close();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Shows the "report sent" state; when a code came back it is displayed
    // with a "Copy code" button, otherwise the primary button just closes.
    public void ShowSuccess(string? code)
    {
        // Kept for OnCopyCode, which reads it when the button is clicked.
        _code = code;
        var title = this.FindControl<TextBlock>("TitleLabel");
        var body = this.FindControl<TextBlock>("BodyLabel");
        var codeBorder = this.FindControl<Border>("CodeBorder");
        var codeLabel = this.FindControl<SelectableTextBlock>("CodeLabel");
        var copyButton = this.FindControl<Button>("PrimaryButton");

        if (title is not null) title.Text = "Diagnostic report sent";
        if (body is not null)
            body.Text = "Share this code with support so we can find your report:";

        if (string.IsNullOrWhiteSpace(code))
        {
            // No code came back — still a success path, but nothing to copy,
            // so the code row is hidden.
            if (codeBorder is not null) codeBorder.IsVisible = false;
            if (copyButton is not null)
            {
                copyButton.Content = "Done";
                // Click handlers are added and never removed, so call only one Show method, once,
                // per dialog.
                copyButton.Click += (_, _) => Close();
            }
            return;
        }

        if (codeBorder is not null) codeBorder.IsVisible = true;
        if (codeLabel is not null) codeLabel.Text = code;
        if (copyButton is not null)
        {
            copyButton.Content = "Copy code";
            copyButton.Click += OnCopyCode;
        }
    }

    // Converts this into a plain "your report couldn't be sent" notice — no
    // code to copy, just the server's message and a Try again button that
    // closes this dialog and runs the retry callback.
    public void ShowError(string serverError, Func<System.Threading.Tasks.Task> retry)
    {
        _retry = retry;
        var title = this.FindControl<TextBlock>("TitleLabel");
        var body = this.FindControl<TextBlock>("BodyLabel");
        var codeBorder = this.FindControl<Border>("CodeBorder");
        var copyButton = this.FindControl<Button>("PrimaryButton");

        if (title is not null) title.Text = "Couldn't send diagnostic report";
        if (body is not null)
            body.Text = string.IsNullOrWhiteSpace(serverError)
                ? "Something went wrong. Please try again."
                : serverError;
        if (codeBorder is not null) codeBorder.IsVisible = false;
        if (copyButton is not null)
        {
            copyButton.Content = "Try again";
            copyButton.Click += OnTryAgain;
        }
    }

    private string? _code;
    private Func<System.Threading.Tasks.Task>? _retry;

    /// <summary>
    /// Any clipboard exception is swallowed below, so nothing escapes this async void handler.
    /// </summary>
    private async void OnCopyCode(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_code)) return;
        try
        {
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(_code);
            }
        }
        catch
        {
            // Ignore clipboard failures; the code stays selectable/visible.
        }

        if (sender is Button btn)
        {
            // The label is restored after 1.5 s only if the button is still attached. The dialog
            // may have closed during the delay.
            var original = btn.Content;
            btn.Content = "Copied";
            await System.Threading.Tasks.Task.Delay(1500);
            if (btn.IsAttachedToVisualTree())
                btn.Content = original;
        }
    }

    private async void OnTryAgain(object? sender, RoutedEventArgs e)
    {
        var retry = _retry;
        // The dialog closes before the retry runs, so the retry never runs with this dialog still
        // open. A null callback just closes.
        Close();
        if (retry is not null)
            await retry();
    }
}
