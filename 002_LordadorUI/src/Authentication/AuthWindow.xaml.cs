using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lordador.UI.Windows;

namespace Lordador.UI.Authentication
{
    /// <summary>
    /// The suite's modal sign-in window (sign in, create an account, or browser sign-in). It
    /// closes itself once the view model reports a successful submission.
    /// </summary>
    public partial class AuthWindow : ChromedDialogBase
    {
        private readonly AuthViewModel _vm;

        public AuthWindow(AuthViewModel viewModel)
        {
            InitializeComponent();
            _vm = viewModel;
            DataContext = _vm;
            _vm.SignedIn += OnSignedIn;
            Closed += (_, _) => _vm.SignedIn -= OnSignedIn;
        }

        private void OnSignedIn(object sender, EventArgs e)
        {
            // The authenticator may finish off the UI thread.
            Dispatcher.BeginInvoke(new Action(() => DialogResult = true));
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e) =>
            _vm.Password = ((PasswordBox)sender).Password;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Closing abandons a pending submission (e.g. a browser sign-in still waiting).</summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_vm.IsBusy) _vm.Cancel();
        }
    }
}
