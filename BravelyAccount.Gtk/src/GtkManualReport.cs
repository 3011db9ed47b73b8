using BravelyAccount.Diagnostics;

namespace BravelyAccountGtk;

/// <summary>
///     Render one <see cref="ManualReportAction" /> as one Gtk push button: text, enabled, visible.
///     Pressing it submits and shows the result in the report dialog.
///     See <see cref="ManualReportAction" />.
/// </summary>
/// <remarks>
///     The clients differ only in where the button sits — a settings page's
///     content box, a footer strip, a menu. Each passes its own arrangement in;
///     this owns only what is the same on Linux: the label, the two control states,
///     keeping the control in step with the instance, and the report itself, dialog included.
///
///     <para>
///         Nothing here holds a reference on the instance beyond the button's own handlers, whose
///         lifetime is exactly the widget's.
///     </para>
///
///     <para>
///         Map subscribes to <c>Changed</c> and attaches the action; Unmap unsubscribes and detaches it.
///         Map and unmap fire on every show and hide, not once per mount, so Map removes the handler
///         before adding it: however the pair interleaves, there is at most one subscription.
///     </para>
/// </remarks>
internal static class GtkManualReport
{
    /// <summary>
    ///     This action's button, refreshed from its state and wired to submit and report.
    ///     <paramref name="rendered" /> runs after every refresh with sensitivity and visibility already
    ///     applied to the control and its <paramref name="companions" /> — how a client lays out after one.
    /// </summary>
    internal static Gtk.Button Create( Gtk.Widget screen,
                                       ManualReportAction action,
                                       Action? rendered = null,
                                       params Gtk.Widget[] companions )
    {
        Gtk.Button button = Gtk.Button.NewWithLabel( action.Label );

        // Flat and quiet: a secondary action, not GTK's raised default.
        button.AddCssClass( "flat" );
        button.AddCssClass( "muted" );

        // Reads every field from the action on each call, so one function serves first build, map
        // and every change.
        void render()
        {
            button.SetLabel( action.Label );
            button.Sensitive = action.IsEnabled;

            bool visible = action.IsVisible;

            button.Visible = visible;

            foreach ( Gtk.Widget companion in companions )
            {
                companion.Visible = visible;
            }

            rendered?.Invoke();
        }

        // Named local rather than a lambda so the same delegate can be unsubscribed in Unmap and
        // before each resubscribe.
        void onChanged( object? _, EventArgs _args )
        {
            // The change arrives wherever the instance was invoked — this client's diagnostics
            // worker — and must only touch GTK on the app's own thread.
            UiDispatcher.Post( render );
        }

        // Wiring hangs off the screen's map, not the button's, so the subscription follows the
        // page's visibility.
        screen.OnMap += ( _, _ ) =>
        {
            // Removed first so a repeated Map never leaves a second subscription behind.
            action.Changed -= onChanged;
            action.Changed += onChanged;

            // Mapped is the moment a display is known to exist for publishing into.
            action.Attach();

            render();
        };

        screen.OnUnmap += ( _, _ ) =>
        {
            // Unsubscribing here leaves only the widget's own handlers holding the action, which
            // keeps the lifetime rule in the class remarks.
            action.Changed -= onChanged;

            // The presence this action holds leaves with its button; it attaches again when the
            // page is shown again.
            action.Detach();
        };

        // A press submits through the instance handed in and shows the report's dialog.
        button.OnClicked += ( _, _ ) => PressAsync( screen, action );

        // Initial render so the button is correct even before the page is first mapped.
        render();

        return button;
    }

    // Fire-and-forget. A submit that is refused resolves to no outcome, so a press that cannot
    // start an exchange shows no result dialog at all.
    private static async Task PressAsync( Gtk.Widget screen, ManualReportAction action )
    {
        // ConfigureAwait(false) means the continuation runs off the UI thread, so all widget work
        // below goes through UiDispatcher.
        ManualReportOutcome? outcome = await action.SendAsync().ConfigureAwait( false );

        if ( outcome is null )
        {
            return;
        }

        UiDispatcher.Post( () =>
                           {
                               // A response that arrives after the page left (its window gone) must
                               // not pop a dialog over whatever surface came after.
                               if ( !screen.GetMapped() )
                               {
                                   return;
                               }

                               // Maps the submit result onto the dialog's shape: a success carries
                               // the code, a failure carries the error text.
                               BravelyDiagnosticReportOutcome shaped = outcome.Succeeded
                                                                           ? BravelyDiagnosticReportOutcome.Success( outcome.Code )
                                                                           : BravelyDiagnosticReportOutcome.Failure( outcome.ErrorText );

                               // The retry callback starts a new press, so a retry can lead to a
                               // fresh dialog for its own outcome.
                               BravelyDiagnosticReportDialog.Present( screen.GetRoot() as Gtk.Window,
                                                                      shaped,
                                                                      () => PressAsync( screen, action ) );
                           } );
    }

    /// <summary>
    ///     Creates the action a client wires to its button; replaceable so a test can observe which
    ///     instance the control was wired to.
    /// </summary>
    internal static Func<ManualReportAction> NewAction = () => new ManualReportAction( null );
}
