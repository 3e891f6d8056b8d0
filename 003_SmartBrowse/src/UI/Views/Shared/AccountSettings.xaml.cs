/*
 * Code-behind for the Account settings tab: its constructor only builds the XAML-defined content
 * and, unlike DownloadSettings, assigns no data context of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Lordador.Auth.Supabase;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.Views.Shared;

/// <summary>
/// The "Account" settings tab content.
/// </summary>
public partial class AccountSettings : System.Windows.Controls.UserControl
{
    public AccountSettings()
    {
        InitializeComponent();
    }
}
