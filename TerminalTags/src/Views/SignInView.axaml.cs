/*
 * Hosts a sign-in screen control, sets its branding in the constructor, and connects it to a
 * SignInViewModel taken from DataContext. Provider taps become an AuthProvider and start the view
 * model's sign-in without awaiting it, and retry requests call Retry. The view subscribes to the
 * current view model's PropertyChanged and copies its busy, error and offline state onto the
 * screen on every change.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TerminalTags.ViewModels;
using BravelyAccountAvalonia;
using BravelyAccount.OAuthClient;
using TerminalTags.Services;

namespace TerminalTags.Views;

public partial class SignInView : UserControl
{
    private readonly BravelySignInScreen _screen;
    private SignInViewModel? _viewModel;

    public SignInView()
    {
        InitializeComponent();
        // The null-forgiving lookup expects the loaded XAML to contain a control named "Screen",
        // so it must follow InitializeComponent.
        _screen = this.FindControl<BravelySignInScreen>("Screen")!;
        _screen.AppName = "Terminal Tags";
        _screen.ValueLine = "Spot and jump to the right window at a glance.";
        _screen.ProviderStyle = BravelyProviderButtonStyle.Dark(Avalonia.Media.Color.FromRgb(0xD9, 0x77, 0x06));
        _screen.PrivacyUri = new System.Uri("https://vendor.example/privacy/terminaltags");
        _screen.TermsUri = new System.Uri("https://vendor.example/terms/terminaltags");
        // A failed icon load is ignored, so the screen still shows without an icon.
        try { _screen.AppIcon = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://TerminalTags/Assets/terminaltags-icon-256.png"))); } catch { }

        _screen.ProviderTapped += (_, hint) =>
        {
            // DataContext is read at tap time, so the current view model handles it, and the
            // returned task is discarded.
            if (DataContext is SignInViewModel vm)
                _ = vm.SignInAsync(MapHint(hint));
        };
        _screen.RetryRequested += (_, _) => (DataContext as SignInViewModel)?.Retry();

        DataContextChanged += OnDataContextChanged;
        // Covers a DataContext set before the change handler was registered.
        Attach(DataContext as SignInViewModel);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Any hint other than Apple or Google falls back to email.
    /// </summary>
    private static AuthProvider MapHint(ProviderHint hint) => hint switch
    {
        ProviderHint.Apple => AuthProvider.Apple,
        ProviderHint.Google => AuthProvider.Google,
        _ => AuthProvider.Email
    };

    private void OnDataContextChanged(object? sender, System.EventArgs e) =>
        Attach(DataContext as SignInViewModel);

    private void Attach(SignInViewModel? vm)
    {
        // Unsubscribing stops a replaced view model from still updating this screen.
        if (_viewModel != null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = vm;
        if (_viewModel != null)
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        CopyState();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) => CopyState();

    private void CopyState()
    {
        // If DataContext is cleared or isn't a SignInViewModel, the screen keeps its last state.
        if (_viewModel == null) return;
        _screen.IsBusy = _viewModel.IsBusy;
        _screen.ErrorMessage = _viewModel.ErrorMessage;
        _screen.IsOffline = _viewModel.IsOffline;
    }
}
