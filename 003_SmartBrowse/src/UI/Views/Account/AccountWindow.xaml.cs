/*
 * Shows the account view model in a window and, when that view model raises its sign-in or sign-up
 * event, runs the interactive auth dialog against the auth service from the service locator. If
 * the user is authenticated afterwards, the display name and email are pushed back into the view
 * model.
 */
using System;
using System.Windows;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.ViewModels.Account;
using SmartBrowse.UI.Views.Shared;
using Lordador.Auth.Supabase;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace SmartBrowse.UI.Views.Account;

/// <summary>
/// Account window; opens the sign-in / sign-up flow on request of its view model.
/// </summary>
public partial class AccountWindow : BrowserWindowBase
{
    private readonly AccountWindowViewModel? _vm;

    public AccountWindow() : this(new AccountWindowViewModel()) { }

    public AccountWindow(AccountWindowViewModel viewModel)
    {
        try
        {
            MinWidth = 960;
            MinHeight = 640;
            Width = 1040;
            Height = 764;
            InitializeComponent();
            _vm = viewModel;
            DataContext = viewModel;
            // The view-model constructor accepts null; in that case no event handlers are
            // attached.
            if (_vm is not null)
            {
                _vm.SignInRequested += OnSignInRequested;
                _vm.SignUpRequested += OnSignUpRequested;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AccountWindow init failed");
            // Rethrown after logging so the caller still sees the failed construction.
            throw;
        }
    }

    private void OnSignInRequested(object? sender, EventArgs e) => OpenAuth(false);
    private void OnSignUpRequested(object? sender, EventArgs e) => OpenAuth(true);

    private void OpenAuth(bool startInRegister)
    {
        try
        {
            var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            InteractiveAuth.ShowSignIn(auth, this, startInRegister);
            // Auth state is read right after ShowSignIn returns, so the view model updates only if
            // sign-in completed within that call.
            if (auth is not null && auth.IsAuthenticated)
                _vm?.ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
        }
        catch (Exception ex)
        {
            // Logged, not rethrown, so a failing auth flow leaves the account window open.
            Log.Error(ex, "Account sign-in/up flow failed");
        }
    }
}
