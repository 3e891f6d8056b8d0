using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace Lordador.UI.Authentication
{
    /// <summary>
    /// State of the sign-in window: the mode (sign in / create account), the fields the user
    /// types, and the submission. The module that opens the window supplies the authenticator
    /// (<see cref="UseAuthenticator"/>): it gets the filled <see cref="AuthResult"/> and answers
    /// with an <see cref="AuthOutcome"/>. On success the window closes; on failure the outcome's
    /// message is shown; an <see cref="OperationCanceledException"/> (the user cancelled a
    /// pending browser sign-in) simply returns to the form.
    /// </summary>
    public sealed class AuthViewModel : ViewModelBase
    {
        private Func<AuthResult, CancellationToken, Task<AuthOutcome>> _authenticator;
        private CancellationTokenSource _cts;

        private AuthMode _mode = AuthMode.SignIn;
        private string _email;
        private string _password;
        private string _fullName;
        private string _office;
        private string _role;
        private bool _isBusy;
        private string _errorMessage;

        private readonly DelegateCommand _submit;
        private readonly DelegateCommand _sso;
        private readonly DelegateCommand _cancel;

        public AuthViewModel()
        {
            ShowSignInCommand = new DelegateCommand(_ => SwitchMode(AuthMode.SignIn), _ => !IsBusy);
            ShowRegisterCommand = new DelegateCommand(_ => SwitchMode(AuthMode.Register), _ => !IsBusy);
            _submit = new DelegateCommand(_ => _ = SubmitAsync(), _ => CanSubmit);
            _sso = new DelegateCommand(p => _ = SignInWithSsoAsync(p as string), p => !IsBusy && !string.IsNullOrWhiteSpace(p as string));
            _cancel = new DelegateCommand(_ => Cancel(), _ => IsBusy);
        }

        /// <summary>Raised after a successful submission: the window closes.</summary>
        public event EventHandler SignedIn;

        /// <summary>Sets the call that performs the chosen mode against the auth service.</summary>
        public void UseAuthenticator(Func<AuthResult, CancellationToken, Task<AuthOutcome>> authenticator) =>
            _authenticator = authenticator;

        public ICommand ShowSignInCommand { get; }
        public ICommand ShowRegisterCommand { get; }
        /// <summary>Signs in or creates the account with the typed e-mail and password.</summary>
        public ICommand SubmitCommand => _submit;
        /// <summary>Browser sign-in; the parameter is the provider name (e.g. "google", "azure").</summary>
        public ICommand SsoCommand => _sso;
        /// <summary>Abandons the pending submission (e.g. a browser sign-in never completed).</summary>
        public ICommand CancelCommand => _cancel;

        private AuthMode Mode
        {
            get => _mode;
            set
            {
                if (!Set(ref _mode, value)) return;
                OnPropertyChanged(nameof(IsSignInMode));
                OnPropertyChanged(nameof(IsRegisterMode));
            }
        }

        public bool IsSignInMode => Mode == AuthMode.SignIn;
        public bool IsRegisterMode => Mode == AuthMode.Register;

        public string Email { get => _email; set { if (Set(ref _email, value)) _submit.RaiseCanExecuteChanged(); } }
        /// <summary>Set by the window's PasswordBox (a password cannot be bound).</summary>
        public string Password { get => _password; set { if (Set(ref _password, value)) _submit.RaiseCanExecuteChanged(); } }
        public string FullName { get => _fullName; set => Set(ref _fullName, value); }
        public string Office { get => _office; set => Set(ref _office, value); }
        public string Role { get => _role; set => Set(ref _role, value); }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!Set(ref _isBusy, value)) return;
                _submit.RaiseCanExecuteChanged();
                _sso.RaiseCanExecuteChanged();
                _cancel.RaiseCanExecuteChanged();
                ((DelegateCommand)ShowSignInCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)ShowRegisterCommand).RaiseCanExecuteChanged();
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set { if (Set(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        private bool CanSubmit =>
            !IsBusy && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrEmpty(Password);

        private void SwitchMode(AuthMode mode)
        {
            Mode = mode;
            ErrorMessage = null;
        }

        /// <summary>Submits the form in the current mode.</summary>
        public Task SubmitAsync()
        {
            if (!CanSubmit) return Task.CompletedTask;
            return RunAsync(new AuthResult
            {
                Mode = Mode,
                Email = Email?.Trim(),
                Password = Password,
                FullName = FullName,
                Office = Office,
                Role = Role
            });
        }

        /// <summary>Starts the browser sign-in with <paramref name="provider"/>.</summary>
        public Task SignInWithSsoAsync(string provider)
        {
            if (IsBusy || string.IsNullOrWhiteSpace(provider)) return Task.CompletedTask;
            return RunAsync(new AuthResult { Mode = AuthMode.Sso, SsoProvider = provider });
        }

        /// <summary>Cancels the pending submission; the form stays open.</summary>
        public void Cancel() => _cts?.Cancel();

        private async Task RunAsync(AuthResult result)
        {
            if (_authenticator == null) return;
            ErrorMessage = null;
            IsBusy = true;
            var cts = new CancellationTokenSource();
            _cts = cts;
            try
            {
                AuthOutcome outcome = await _authenticator(result, cts.Token);
                if (outcome != null && outcome.Success)
                    SignedIn?.Invoke(this, EventArgs.Empty);
                else
                {
                    ErrorMessage = outcome?.ErrorMessage ?? LocalizationService.GetString(
                        result.Mode == AuthMode.Register ? "Auth_ErrSignUpFailed" : "Auth_ErrSignInFailed");
                }
            }
            catch (OperationCanceledException)
            {
                // Back to the form, without an error.
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Lordador.UI] Authentication failed: " + ex);
                ErrorMessage = LocalizationService.GetString(
                    result.Mode == AuthMode.Register ? "Auth_ErrSignUpFailed" : "Auth_ErrSignInFailed");
            }
            finally
            {
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
                IsBusy = false;
            }
        }
    }
}
