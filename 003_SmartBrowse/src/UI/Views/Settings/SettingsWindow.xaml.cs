/*
 * Binds the settings view-model and registers the window with the theme manager on every load.
 * Only the first load also registers each nested user control that carries its own merged
 * dictionaries. A nav button scrolls to the element named by its Tag. When the view-model raises
 * SignInRequested, the window runs the interactive sign-in dialog and pushes the signed-in user's
 * name and email back into the view-model. Most handlers log and swallow their exceptions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;
using Lordador.UI.Helpers;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.ViewModels.Settings;

namespace SmartBrowse.UI.Views.Settings;

public partial class SettingsWindow : Window
{
    private readonly SettingsWindowViewModel _vm;
    /// <summary>
    /// Set on the first load, so the recursive walk of the logical tree happens once even if Loaded
    /// fires again.
    /// </summary>
    private bool _scopesRegistered;

    public SettingsWindow() : this(new SettingsWindowViewModel())
    {
    }

    public SettingsWindow(SettingsWindowViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel ?? new SettingsWindowViewModel();
        DataContext = _vm;

        _vm.SignInRequested += OnSignInRequested;
        // A resource reference rather than a fixed value, so the font updates if the FontSans
        // resource changes.
        this.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");

        Loaded += OnLoadedRegisterTheme;
    }

    private void OnLoadedRegisterTheme(object sender, RoutedEventArgs e)
    {
        try
        {
            ThemeManager.Register(this);
            if (_scopesRegistered) return;
            _scopesRegistered = true;
            RegisterDescendantThemeScopes(this);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Settings window theme registration failed");
        }
    }

    private static void RegisterDescendantThemeScopes(DependencyObject node)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(node))
        {
            if (child is not DependencyObject dep) continue;
            // Only user controls with their own merged dictionaries need their own registration;
            // other controls are skipped but still walked into.
            if (child is UserControl uc && uc.Resources?.MergedDictionaries?.Count > 0)
                ThemeManager.Register(uc);
            // Recurses into every DependencyObject child; children that are not dependency
            // objects, such as plain strings, end the walk there.
            RegisterDescendantThemeScopes(dep);
        }
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The nav element's Tag must hold the name of a target element in this window; if
            // either is missing, nothing scrolls.
            if (sender is System.Windows.FrameworkElement fe &&
                fe.Tag is string groupName &&
                FindName(groupName) is System.Windows.FrameworkElement target)
            {
                target.BringIntoView();
            }
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Settings nav scroll failed");
        }
    }

    private void OnSignInRequested(object? sender, System.EventArgs e)
    {
        try
        {
            // The service may come back null here, and it is passed to the sign-in dialog as is.
            var auth = SmartBrowse.Infrastructure.DI.ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>();
            InteractiveAuth.ShowSignIn(auth, this, false);
            // The view-model is only updated if the user is authenticated once the dialog returns;
            // name and email may still be null.
            if (auth is not null && auth.IsAuthenticated)
                _vm.ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Sign-in flow failed");
        }
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://docs.vendor.example/smartbrowse") { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
