/*
 * Shows a single review window that lists profiles waiting in staging and lets the user approve or
 * reject them one at a time or all at once. Each action records an analytics event and then calls
 * ProfileManager, and RefreshCards rebuilds the list from ProfileManager.EnumerateStaged.
 * StagedCard turns each staged AgentProfile into display strings, a color brush and a secret
 * warning for the XAML bindings. When a refresh finds nothing left, a loaded window closes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TerminalTags
{
    public partial class ProfileApprovalWindow : Window
    {
        /// <summary>
        /// The one window that ShowInstance reuses; a closed window is no longer loaded, so the
        /// next call builds a new one.
        /// </summary>
        private static ProfileApprovalWindow? _instance;
        /// <summary>
        /// Rebuilt from scratch on every refresh, and the same list instance stays bound as
        /// CardsList's ItemsSource.
        /// </summary>
        private readonly List<StagedCard> _cards = new();

        public ProfileApprovalWindow()
        {
            InitializeComponent();
            RefreshCards();
        }

        public static void ShowInstance()
        {
            // A new window runs RefreshCards in its constructor, so only a window that is reused
            // needs an explicit refresh here.
            if (_instance == null || !_instance.IsLoaded)
            {
                _instance = new ProfileApprovalWindow();
            }
            else
            {
                _instance.RefreshCards();
            }
            // With nothing staged, the window is never shown, and a window that was never loaded
            // is left open.
            if (_instance._cards.Count == 0) return;
            _instance.Show();
            _instance.Activate();
            // Setting Topmost to true and then back to false lifts the window above other windows
            // without pinning it there.
            _instance.Topmost = true;
            _instance.Topmost = false;
        }

        private void RefreshCards()
        {
            _cards.Clear();
            foreach (var (path, profile) in ProfileManager.EnumerateStaged())
            {
                _cards.Add(StagedCard.Build(path, profile));
            }
            // Assigning the same List reference again would not redraw the items; clearing
            // ItemsSource first makes the control rebuild them from the new contents.
            CardsList.ItemsSource = null;
            CardsList.ItemsSource = _cards;
            CountText.Text = _cards.Count == 1
                ? "1 profile pending approval"
                : $"{_cards.Count} profiles pending approval";

            // Only a window that is already loaded is closed here; ShowInstance skips Show when
            // nothing is staged.
            if (_cards.Count == 0 && IsLoaded)
            {
                // Nothing left to review – auto-close.
                Close();
            }
        }

        private void Titlebar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single left click starts DragMove, so a double click on the title bar does
            // not start a drag.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing X = "Review later" because approve/reject are explicit.
            AnalyticsService.Instance.TrackProfileReviewLater(_cards.Count);
            Close();
        }

        private void ReviewLater_Click(object sender, RoutedEventArgs e)
        {
            AnalyticsService.Instance.TrackProfileReviewLater(_cards.Count);
            Close();
        }

        private void ApproveOne_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its staged file path in Tag; a sender without a string Tag
            // does nothing.
            if (sender is System.Windows.Controls.Button btn && btn.Tag as string is { } path)
            {
                // Capture card metadata before approving (after move/roll-up
                // the per-file path resolution is harder).
                var card = _cards.Find(c => c.FilePath == path);
                // A path with no matching card is still approved, but no analytics event is
                // recorded for it.
                if (card != null)
                {
                    AnalyticsService.Instance.TrackProfileApproved(
                        card.HasSecretWarning, card.EnvCount);
                }
                ProfileManager.Instance.ApproveStaged(path);
                RefreshCards();
            }
        }

        private void RejectOne_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag as string is { } path)
            {
                // The card is looked up before rejecting, which keeps its secret flag and env
                // count available for the event.
                var card = _cards.Find(c => c.FilePath == path);
                if (card != null)
                {
                    AnalyticsService.Instance.TrackProfileRejected(
                        card.HasSecretWarning, card.EnvCount);
                }
                ProfileManager.RejectStaged(path);
                RefreshCards();
            }
        }

        private void ApproveAll_Click(object sender, RoutedEventArgs e)
        {
            // The count is taken before any approval runs, so it reflects how many cards were
            // shown.
            AnalyticsService.Instance.TrackApproveAllClicked(_cards.Count);
            // Snapshot the list first.
            foreach (var card in _cards.ToList())
            {
                AnalyticsService.Instance.TrackProfileApproved(
                    card.HasSecretWarning, card.EnvCount);
                ProfileManager.Instance.ApproveStaged(card.FilePath);
            }
            // The cards are rebuilt once after the whole batch, which also auto-closes the window
            // when staging is now empty.
            RefreshCards();
        }

        private void RejectAll_Click(object sender, RoutedEventArgs e)
        {
            AnalyticsService.Instance.TrackRejectAllClicked(_cards.Count);
            foreach (var card in _cards.ToList())
            {
                AnalyticsService.Instance.TrackProfileRejected(
                    card.HasSecretWarning, card.EnvCount);
                ProfileManager.RejectStaged(card.FilePath);
            }
            RefreshCards();
        }

        /// <summary>
        /// Renderer-friendly snapshot for the staged dialog. Built once per
        /// refresh so the XAML binding can stay simple.
        /// </summary>
        public class StagedCard
        {
            public string FilePath { get; set; } = "";
            public string Name { get; set; } = "";
            public string CommandPreview { get; set; } = "";
            public string CwdDisplay { get; set; } = "";
            public string EnvSummary { get; set; } = "";
            public Brush SwatchBrush { get; set; } = Brushes.Gray;
            /// <summary>
            /// Set to "⚠" whenever any secret is flagged, while the longer warning text from
            /// CheckSecrets is appended to EnvSummary instead.
            /// </summary>
            public string WarnGlyph { get; set; } = "";
            public string WarnTooltip { get; set; } = "";
            public bool HasSecretWarning { get; set; }
            public int EnvCount { get; set; }

            public static StagedCard Build(string path, AgentProfile p)
            {
                // Args are joined with single spaces; Command "node" with Args ["a","b"] gives
                // "node a b", and an empty Command with args gives a leading space.
                var commandPreview = string.IsNullOrEmpty(p.Command)
                    ? ""
                    : p.Command;
                if (p.Args != null && p.Args.Length > 0)
                    commandPreview += " " + string.Join(" ", p.Args);

                var cwdDisplay = string.IsNullOrWhiteSpace(p.WorkingDirectory)
                    ? "(none)"
                    : p.WorkingDirectory;

                // A null Env counts as zero, so its label reads "env: (none)".
                int envCount = p.Env?.Count ?? 0;
                string envCountLabel = envCount switch
                {
                    0 => "env: (none)",
                    1 => "env: 1 variable",
                    _ => $"env: {envCount} variables",
                };

                var (warnGlyph, warnTooltip) = CheckSecrets(p.Env);
                // CheckSecrets returns an empty glyph exactly when no key or value matched, so
                // this flag follows the glyph.
                bool hasWarning = !string.IsNullOrEmpty(warnGlyph);

                var brush = new SolidColorBrush(
                    ProfileManager.ParseColorHex(p.ColorHex, 0xFF));
                // Freezing makes the brush read-only, so WPF can share it and it does not need
                // change tracking.
                brush.Freeze();

                return new StagedCard
                {
                    FilePath = path,
                    Name = string.IsNullOrWhiteSpace(p.Name) ? "(unnamed)" : p.Name,
                    CommandPreview = commandPreview,
                    CwdDisplay = cwdDisplay,
                    EnvSummary = envCountLabel + (string.IsNullOrEmpty(warnGlyph) ? "" : "  " + warnGlyph),
                    SwatchBrush = brush,
                    WarnGlyph = hasWarning ? "⚠" : "",
                    WarnTooltip = warnTooltip,
                    HasSecretWarning = hasWarning,
                    EnvCount = envCount,
                };
            }

            /// <summary>
            /// Flags env vars whose key contains SECRET, TOKEN or KEY, or whose
            /// value starts with sk-/ghp_/pk_ - these indicate the import is
            /// trying to bake credentials into the profile.
            /// </summary>
            private static (string Glyph, string Tooltip) CheckSecrets(
                Dictionary<string, string>? env)
            {
                // Null or empty env yields empty strings, which Build treats as "no warning".
                if (env == null || env.Count == 0) return ("", "");
                var hits = new List<string>();
                foreach (var kv in env)
                {
                    var key = kv.Key ?? "";
                    var value = kv.Value ?? "";
                    // Key matching is case-insensitive through the upper-cased copy, so "apiToken"
                    // and "API_KEY" both match; the value prefixes below are compared
                    // case-sensitively.
                    var upper = key.ToUpperInvariant();
                    bool keyHit = upper.Contains("SECRET") || upper.Contains("TOKEN") || upper.Contains("KEY");
                    bool valueHit = value.StartsWith("sk-", StringComparison.Ordinal)
                        || value.StartsWith("ghp_", StringComparison.Ordinal)
                        || value.StartsWith("pk_", StringComparison.Ordinal);
                    // Only the key is recorded, never the value, so the tooltip names variables
                    // without showing their contents.
                    if (keyHit || valueHit)
                        hits.Add(key);
                }
                if (hits.Count == 0) return ("", "");
                // One hit gives "contains possible secret"; three hits give "contains 3 possible
                // secrets", and the tooltip lists each matched key on its own indented line.
                var glyph = hits.Count == 1
                    ? "contains possible secret"
                    : $"contains {hits.Count} possible secrets";
                var tip = "Secret-like values detected in env:\n  " +
                          string.Join("\n  ", hits) +
                          "\nApprove only if you trust the source.";
                return (glyph, tip);
            }
        }
    }
}
