using System;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// The result of a diagnostic-report send. <see cref="ShortCode"/> is set when the send
/// succeeded, <see cref="ServerError"/> when the service answered with a message.
/// </summary>
public sealed class BravelyDiagnosticReportOutcome
{
    /// <summary>Whether the send succeeded.</summary>
    public bool Succeeded { get; private init; }

    /// <summary>The code to quote to support.</summary>
    public string? ShortCode { get; private init; }

    /// <summary>The service's error message, if any.</summary>
    public string? ServerError { get; private init; }

    /// <summary>Wraps a successful send.</summary>
    public static BravelyDiagnosticReportOutcome Success(string code) => new() { Succeeded = true, ShortCode = code };

    /// <summary>Wraps a service-side failure.</summary>
    public static BravelyDiagnosticReportOutcome Failure(string? serverError) => new() { Succeeded = false, ServerError = serverError };
}

/// <summary>
/// The result dialog for a diagnostic send: the short code on success,
/// otherwise the error with Try again.
/// </summary>
public static class BravelyDiagnosticReportDialog
{
    /// <summary>Presents the result; <paramref name="retry"/> runs the send again.</summary>
    public static void Present(Window? parent, BravelyDiagnosticReportOutcome outcome, Action retry)
    {
        // A fresh window on every call, so a retry that fails again presents a new dialog.
        var dialog = Window.New();
        dialog.Title = outcome.Succeeded ? "Diagnostic report sent" : "Couldn't send diagnostic report";
        dialog.SetModal(true);
        // Without a parent the dialog is still modal but not tied to any window.
        if (parent is not null) dialog.SetTransientFor(parent);
        // A height of -1 leaves the height to the content; only the width is fixed.
        dialog.SetDefaultSize(420, -1);

        var panal = GtkUi.Box(Orientation.Vertical, 14);
        panal.MarginStart = 22;
        panal.MarginEnd = 22;
        panal.MarginTop = 22;
        panal.MarginBottom = 22;

        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText(outcome.Succeeded ? "Diagnostic report sent" : "Couldn't send diagnostic report");
        panal.Append(title);

        if (outcome.Succeeded)
        {
            var hint = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
            hint.AddCssClass("muted");
            hint.SetText("Share this code with support so we can find your report:");
            panal.Append(hint);

            var code = new Label { Halign = Align.Start, Selectable = true };
            code.AddCssClass("h2");
            // A null code shows as an empty selectable label rather than failing.
            code.SetText(outcome.ShortCode ?? "");
            panal.Append(code);

            var buttons = GtkUi.Box(Orientation.Horizontal, 8);
            buttons.Halign = Align.End;
            var copy = Button.NewWithLabel("Copy code");
            copy.AddCssClass("suggested-action");
            copy.OnClicked += (_, _) =>
            {
                // No default display means nothing is copied, yet the label still changes to
                // Copied.
                Gdk.Display.GetDefault()?.GetClipboard().SetText(outcome.ShortCode ?? "");
                copy.SetLabel("Copied");
            };
            var done = Button.NewWithLabel("Done");
            done.OnClicked += (_, _) => dialog.Close();
            buttons.Append(copy);
            buttons.Append(done);
            panal.Append(buttons);
        }
        else
        {
            var detail = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
            detail.AddCssClass("muted");
            // A null or blank service message falls back to a generic line, so the dialog always
            // says something.
            detail.SetText(string.IsNullOrWhiteSpace(outcome.ServerError)
                ? "Something went wrong. Please try again."
                : outcome.ServerError);
            panal.Append(detail);

            var buttons = GtkUi.Box(Orientation.Horizontal, 8);
            buttons.Halign = Align.End;
            var tryAgain = Button.NewWithLabel("Try again");
            tryAgain.AddCssClass("suggested-action");
            tryAgain.OnClicked += (_, _) =>
            {
                // Closed before retrying so the old dialog is gone before the send runs again and
                // any new result appears.
                dialog.Close();
                retry();
            };
            var done = Button.NewWithLabel("Done");
            done.OnClicked += (_, _) => dialog.Close();
            buttons.Append(tryAgain);
            buttons.Append(done);
            panal.Append(buttons);
        }

        dialog.SetChild(panal);
        dialog.Present();
    }
}
