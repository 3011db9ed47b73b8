using System;
using System.Linq;
using System.Windows;
using TerminalTags.Services;

namespace TerminalTags
{
    /// <summary>
    /// Branded, modal replacement for the stock <see cref="System.Windows.MessageBox"/>.
    ///
    /// Two entry points: <see cref="Alert"/> for informational notices and <see cref="Confirm"/> for
    /// accept/cancel prompts. Both honor an owner window so the dialog stays anchored over the window
    /// it was raised from, and fall back to a MessageBox only if the branded surface itself fails to
    /// construct (a broken resource must never lose the prompt).
    /// </summary>
    public sealed partial class TTDialog : Window
    {
        /// <summary>True when the user chose the affirmative action (Confirm only; Alert always reports false).</summary>
        public bool Confirmed { get; private set; }

        /// <summary>Effective window caption.</summary>
        public string TitleText { get; private set; } = string.Empty;

        /// <summary>
        /// Private so every dialog goes through Build, which wires the owner, title and optional
        /// detail panel before it is shown.
        /// </summary>
        private TTDialog() { InitializeComponent(); }

        /// <summary>
        /// Shows an informational notice with a single acknowledgement button.
        /// </summary>
        public static void Alert(Window owner, string title, string message,
            string? detail = null, string buttonText = "OK")
        {
            // Route to the dispatcher thread when invoked from a background thread — ShowDialog requires
            // STA + dispatcher access.
            var app = System.Windows.Application.Current;
            if (app is not null && !app.Dispatcher.CheckAccess())
            {
                // Invoke blocks until the dialog is dismissed on the dispatcher thread, so the
                // call stays synchronous for a background caller.
                app.Dispatcher.Invoke(() => Alert(owner, title, message, detail, buttonText));
                return;
            }

            try
            {
                var dlg = Build(owner, title, message, detail);
                dlg.CancelButton.Visibility = Visibility.Collapsed;
                dlg.AffirmButton.Content = buttonText;
                // FindResource throws when the style is missing, which lands in the catch below
                // and falls back to a MessageBox.
                dlg.AffirmButton.Style = (Style)dlg.FindResource("TTPrimaryButton");
                dlg.AffirmButton.IsDefault = true;
                // With one visible button, Enter and Esc both close through the same path, so
                // Confirmed stays false.
                dlg.AffirmButton.IsCancel = true; // Enter / Esc both dismiss an acknowledgement.
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Warn("ttdialog", "Branded Alert failed to show; falling back to MessageBox", ex);
                // Detail is appended after a blank line because a MessageBox has no separate
                // detail area.
                try { System.Windows.MessageBox.Show(string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail, title, MessageBoxButton.OK, MessageBoxImage.Information); }
                catch (Exception fallbackEx) { Log.Warn("ttdialog", "MessageBox fallback for Alert also failed", fallbackEx); }
            }
        }

        /// <summary>
        /// Shows an accept/cancel prompt. Returns true only when the user picks the affirmative button.
        /// When <paramref name="destructive"/> is true the cancel button is the focused/default choice so
        /// an irreversible action is never taken by a stray Enter press.
        /// </summary>
        public static bool Confirm(Window owner, string title, string message,
            string confirmText = "OK", string cancelText = "Cancel",
            bool destructive = false, string? detail = null)
        {
            // Route to the dispatcher thread when invoked from a background thread — ShowDialog requires
            // STA + dispatcher access.
            var app = System.Windows.Application.Current;
            if (app is not null && !app.Dispatcher.CheckAccess())
            {
                // Invoke returns the delegate's result, so the bool comes back across threads
                // unchanged.
                return app.Dispatcher.Invoke(() => Confirm(owner, title, message, confirmText, cancelText, destructive, detail));
            }

            try
            {
                var dlg = Build(owner, title, message, detail);
                dlg.CancelButton.Visibility = Visibility.Visible;
                dlg.CancelButton.Content = cancelText;
                // Escape takes the cancel path, so Confirmed stays false and dismissing never
                // counts as acceptance.
                dlg.CancelButton.IsCancel = true; // always Escape-dismissable so the user is never trapped
                dlg.AffirmButton.Content = confirmText;
                dlg.AffirmButton.Style = destructive
                    ? (Style)dlg.FindResource("TTDangerButton")
                    : (Style)dlg.FindResource("TTPrimaryButton");

                if (destructive)
                {
                    // IsDefault is set on both buttons because only one may answer Enter; leaving
                    // AffirmButton default would let Enter confirm a destructive action.
                    dlg.CancelButton.IsDefault = true;
                    dlg.AffirmButton.IsDefault = false;
                    dlg.CancelButton.Focus();
                }
                else
                {
                    dlg.AffirmButton.IsDefault = true;
                    dlg.AffirmButton.Focus();
                }

                dlg.ShowDialog();
                // Closing with the caption X bypasses both click handlers, so Confirmed keeps its
                // initial false.
                return dlg.Confirmed;
            }
            catch (Exception ex)
            {
                Log.Warn("ttdialog", "Branded Confirm failed to show; falling back to MessageBox", ex);
                try
                {
                    // The fallback keeps the destructive rule by making Cancel the default result
                    // when the action is destructive.
                    var mbResult = System.Windows.MessageBox.Show(
                        string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail,
                        title, MessageBoxButton.OKCancel,
                        destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                        destructive ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                    return mbResult == MessageBoxResult.OK;
                }
                catch (Exception fallbackEx)
                {
                    Log.Warn("ttdialog", "MessageBox fallback for Confirm also failed", fallbackEx);
                    // When both surfaces fail, the answer is "not confirmed", so a failed prompt
                    // never approves an action.
                    return false;
                }
            }
        }

        internal static TTDialog Build(Window? owner, string title, string message, string? detail)
        {
            var dlg = new TTDialog
            {
                TitleText = title,
                Title = title
            };

            // A hidden owner is replaced before assignment; a null result falls through to
            // centering on the screen.
            owner = ResolveOwner(owner);
            if (owner is not null) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dlg.HeadlineLabel.Text = title;
            dlg.MessageLabel.Text = message;
            if (!string.IsNullOrWhiteSpace(detail))
            {
                dlg.DetailLabel.Text = detail;
                dlg.DetailPanel.Visibility = Visibility.Visible;
            }

            return dlg;
        }

        // Prefer an explicit VISIBLE owner. A caller may pass a window that is already hidden by the time the
        // prompt is raised — owning a hidden window un-anchors the dialog. From a hidden owner we re-anchor on a
        // still-visible application window.
        private static Window? ResolveOwner(Window? owner)
        {
            if (owner is not null && owner.IsVisible) return owner;

            var app = System.Windows.Application.Current;
            if (app is not null)
            {
                // The active-window check is tried first so the dialog opens over whatever the
                // user is looking at now.
                var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
                // The ReferenceEquals check skips a hidden owner that might still report itself as
                // active.
                if (active is not null && !ReferenceEquals(active, owner)) return active;

                var main = app.MainWindow;
                if (main is not null && main.IsVisible) return main;
            }
            // A hidden owner is returned only when no visible app window exists, and Build treats
            // it as usable.
            return owner; // null → startup-location fallback
        }

        private void AffirmButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            Close();
        }
    }
}
