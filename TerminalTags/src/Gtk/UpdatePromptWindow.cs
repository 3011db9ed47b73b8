using BravelyAccountGtk;
using Gtk;
using TerminalTags.Services.Updates;

namespace TerminalTags.Gtk;

/// <summary>
/// The answer to an on-demand update check: the result's message, and the one action that fits
/// it — restart into a staged build, try a failed check again — beside Close.
/// </summary>
internal sealed class UpdatePromptWindow : Window
{
    private UpdatePromptWindow(global::Gtk.Application app) : base()
    {
        Application = app;
        Title = "Terminal Tags Updates";
        Modal = true;
        Resizable = false;
        // A height of -1 leaves the height unset, so the window takes the height its content
        // needs.
        SetDefaultSize(420, -1);
        AddCssClass("terminaltags-root");
    }

    public static UpdatePromptWindow ForResult(global::Gtk.Application app, UpdateCheckResult result,
        VelopackUpdateProvider? provider, Action retry)
    {
        var window = new UpdatePromptWindow(app);
        var content = GtkUi.Box(Orientation.Vertical, 14);
        content.MarginStart = 24;
        content.MarginEnd = 24;
        content.MarginTop = 20;
        content.MarginBottom = 20;

        // Any status not matched above, Failed included, gets the failure heading.
        var heading = GtkUi.LeadLabel(result.Status switch
        {
            UpdateCheckStatus.UpToDate => "You're up to date",
            UpdateCheckStatus.UpdateStaged or UpdateCheckStatus.AlreadyPending => "Update ready",
            UpdateCheckStatus.NotInstalled => "Updates unavailable",
            _ => "Update check failed",
        });
        heading.AddCssClass("title-4");
        content.Append(heading);
        var message = GtkUi.LeadLabel(result.Message);
        message.Wrap = true;
        message.Xalign = 0;
        content.Append(message);

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        // Only AlreadyPending with a provider offers Restart. UpdateStaged shares the "Update
        // ready" heading but shows only Close.
        if (result.Status == UpdateCheckStatus.AlreadyPending && provider is not null)
        {
            var restart = Button.NewWithLabel("Restart to Update");
            restart.AddCssClass("cta-loud");
            restart.OnClicked += (_, _) =>
            {
                // On success the process restarts into the new build; a failure says so in place.
                message.SetText(provider.RestartToApplyStaged(result.Version).Message);
            };
            buttons.Append(restart);
        }
        else if (result.Status == UpdateCheckStatus.Failed)
        {
            var again = Button.NewWithLabel("Try Again");
            again.OnClicked += (_, _) =>
            {
                // This window closes before retry runs, so it is already gone when the next check
                // opens anything.
                window.Close();
                retry();
            };
            buttons.Append(again);
        }
        var close = Button.NewWithLabel("Close");
        close.OnClicked += (_, _) => window.Close();
        buttons.Append(close);
        content.Append(buttons);

        window.SetChild(content);
        return window;
    }
}
