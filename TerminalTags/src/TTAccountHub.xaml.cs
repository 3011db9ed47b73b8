using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TerminalTags;

// The app's "Account" card: the app's own row plus the portfolio apps, each
// row marked by whether the account's entitlements cover it.

public partial class TTAccountHub : UserControl
{
    // Portfolio slugs (entitlement prefixes), own app first.
    private static readonly (string Slug, string Name)[] Portfolio =
    {
        ("terminaltags", "Terminal Tags"),
        ("scry", "Scry"),
        ("printscreenly", "PrintScreen.ly"),
        ("asapdf", "ASAPDF"),
        ("diskaroo", "Diskaroo"),
        ("markdly", "Markdly"),
        ("stickily", "Sticki.ly"),
        ("saycopypaste", "SayCopyPaste"),
        ("todoingly", "Todoing.ly"),
    };

    private const string OwnSlug = "terminaltags";
    private const string BundleEntitlement = "bravely_premium";

    public event EventHandler? ManageOwnAppRequested;
    public event EventHandler? AnnualUpsellRequested;
    // Raised with the string held in the Tag of the clicked control, so the
    // hub never needs a control reference.
    public event EventHandler<string>? OpenAppPageRequested;

    public TTAccountHub()
    {
        InitializeComponent();
    }

    // accountEntitlements: active entitlement ids (bundle plus any per-app
    // <slug>_pro). ownAppIsPro: the app's own entitlement, OR'd into its own row.
    public void Bind(IReadOnlyList<string>? accountEntitlements, bool ownAppIsPro)
    {
        // Null entitlements are treated as none, so every row shows as available.
        var ents = accountEntitlements ?? Array.Empty<string>();
        // The bundle entitlement covers every app in Portfolio.
        var ownsBundle = ents.Contains(BundleEntitlement);

        // Row order follows Portfolio, so the own app always appears first.
        var rows = Portfolio.Select(app =>
            new AppRowVM(
                this,
                app.Slug,
                app.Name,
                ownsBundle || ents.Contains(app.Slug + "_pro") || (app.Slug == OwnSlug && ownAppIsPro)))
            .ToList();

        AppList.ItemsSource = rows;

        // Annual upsell: own app paid and not bundle-entitled.
        UpsellPanel.Visibility = ownsBundle || !ownAppIsPro
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void ManageOwnApp_Click(object sender, RoutedEventArgs e)
    {
        ManageOwnAppRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenAppPage_Click(object sender, RoutedEventArgs e)
    {
        // An empty or missing Tag is a no-op.
        if (sender is FrameworkElement fe && fe.Tag is string url && !string.IsNullOrWhiteSpace(url))
            OpenAppPageRequested?.Invoke(this, url);
    }

    private void AnnualUpsell_Click(object sender, RoutedEventArgs e)
    {
        AnnualUpsellRequested?.Invoke(this, EventArgs.Empty);
    }

    // Trailing cell of a row:
    //   own row + owned:     manage button
    //   owned non-own:       active marker
    //   not-owned:           available link

    // Row VM: every brush pre-resolved so the template binds flat.
    private enum Trailing { ManageOwn, Active, Available }

    private static readonly string OwnedGlyph = char.ConvertFromUtf32(0xE73E);
    private static readonly string AvailableGlyph = char.ConvertFromUtf32(0xEA3A);

    private sealed class AppRowVM
    {
        public string Slug { get; }
        public string DisplayName { get; }
        private readonly bool _owned;
        private readonly Trailing _trailing;

        public AppRowVM(FrameworkElement scope, string slug, string name, bool owned)
        {
            Slug = slug;
            DisplayName = name;
            _owned = owned;
            // Only the own app's row gets the Manage button; other owned apps show a marker and
            // unowned apps a link.
            _trailing = owned ? (slug == OwnSlug ? Trailing.ManageOwn : Trailing.Active) : Trailing.Available;

            // Each brush falls back to a fixed colour when the resource key is not in scope, so
            // rows still render without the theme.
            RowBackground = owned
                ? FindBrush(scope, "TTSubtleRowBrush", Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF))
                : FindBrush(scope, "TTCardSurfaceBrush", Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF));
            RowBorder = owned
                ? FindBrush(scope, "TTSuccessBorderBrush", Color.FromArgb(0x44, 0x34, 0xC7, 0x59))
                : FindBrush(scope, "TTSoftBorderBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            IconBrush = owned
                ? FindBrush(scope, "TTSuccessBrush", Color.FromRgb(0x34, 0xC7, 0x59))
                : FindBrush(scope, "TTTextTertiaryBrush", Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF));
            NameBrush = owned
                ? FindBrush(scope, "TTTextPrimaryBrush", Colors.White)
                : FindBrush(scope, "TTTextSecondaryBrush", Color.FromArgb(0xAD, 0xFF, 0xFF, 0xFF));
        }

        public string IconGlyph => _owned ? OwnedGlyph : AvailableGlyph;
        public Brush IconBrush { get; }
        public Brush RowBackground { get; }
        public Brush RowBorder { get; }
        public Brush NameBrush { get; }

        public FontWeight NameWeight => _owned ? FontWeights.SemiBold : FontWeights.Normal;
        public Visibility ManageVisibility => _trailing == Trailing.ManageOwn ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActiveVisibility => _trailing == Trailing.Active ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AvailableVisibility => _trailing == Trailing.Available ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Brush FindBrush(FrameworkElement scope, string key, Color fallback)
    {
        // A resource that exists but is not a Brush also falls back to the given colour.
        return scope.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    }
}
