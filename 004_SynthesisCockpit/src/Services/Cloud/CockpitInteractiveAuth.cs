/*
 * Drives interactive sign-in and sign-out against the cloud auth service from the WPF cockpit.
 * ShowSignIn opens a modal AuthWindow whose view model calls AuthenticateAsync on each submit.
 * That method sends login, registration or SSO to the service and turns failures into localized
 * messages through MapErrorKey, SharedError and Shared. After the dialog closes, an authenticated
 * service user is copied into SessionContext by ApplySignedInUser. Sign-out ends the remote
 * session best-effort, then PurgeLocalIdentity clears SessionContext, CloudSession and the pending
 * model, and queues the model close on the captured WPF dispatcher.
 */
using System;
using System.Windows;
using Lordador.Auth.Supabase;
using Lordador.UI.Authentication;
using Lordador.UI.Helpers;
using Serilog;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services.Auth;

namespace SynthesisCockpit.Services.Cloud
{
    internal static class CockpitInteractiveAuth
    {
        /// <summary>
        /// Does nothing when CloudServices.Auth is null. ShowDialog blocks until the window closes,
        /// so the IsAuthenticated check afterwards sees the outcome of every attempt made inside
        /// the dialog. If the service was already authenticated, ApplySignedInUser runs even when
        /// the dialog is cancelled.
        /// </summary>
        public static void ShowSignIn(Window owner = null)
        {
            var auth = CloudServices.Auth;
            if (auth == null) return;

            var viewModel = new AuthViewModel();
            // The view model calls this delegate once per submit, and the captured service
            // instance is reused for every attempt.
            viewModel.UseAuthenticator((result, ct) => AuthenticateAsync(auth, result, ct));

            var window = new AuthWindow(viewModel);
            // Owner is set only when one is given, so a null owner leaves the dialog without a
            // parent window.
            if (owner != null) window.Owner = owner;
            window.ShowDialog();

            if (auth.IsAuthenticated) ApplySignedInUser();
        }

        /// <summary>
        /// Cancellation is rethrown so the caller sees a cancel rather than an error message. A
        /// service error is mapped to a specific key, and any other exception is logged and mapped
        /// to a generic sign-up or sign-in key by mode. An unrecognized mode reports success
        /// without contacting the service.
        /// </summary>
        private static async System.Threading.Tasks.Task<AuthOutcome> AuthenticateAsync(
            ISupabaseAuthService auth,
            AuthResult result,
            System.Threading.CancellationToken ct)
        {
            try
            {
                switch (result.Mode)
                {
                    case AuthMode.Login:
                        await auth.SignInAsync(result.Email, result.Password, ct);
                        return AuthOutcome.Ok();

                    case AuthMode.Register:
                        // Optional profile fields are sent as user metadata, and blank fields are
                        // left out of it.
                        await auth.SignUpAsync(
                            result.Email,
                            result.Password,
                            BuildSignUpMetadata(result),
                            ct);
                        return AuthOutcome.Ok();

                    case AuthMode.Sso:
                        // The OAuth flow receives localized texts for its browser result page.
                        await auth.SignInWithOAuthAsync(result.SsoProvider, BuildOAuthUiStrings(), ct);
                        return AuthOutcome.Ok();

                    default:
                        return AuthOutcome.Ok();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SupabaseAuthException ex)
            {
                // Service errors are not logged here; only the mapped, localized text reaches the
                // dialog.
                return AuthOutcome.Fail(SharedError(MapErrorKey(ex, result.Mode), result.Mode));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Authentication failed ({Mode})", result.Mode);
                return AuthOutcome.Fail(SharedError(
                    result.Mode == AuthMode.Register ? "Auth_ErrSignUpFailed" : "Auth_ErrSignInFailed",
                    result.Mode));
            }
        }

        /// <summary>
        /// Checks run in a fixed priority: network first, then SSO, then email in use, invalid
        /// email and weak password. The last three match either the lowercased error code or
        /// substrings of the lowercased message. Example: a Register error with code weak_password
        /// that matches nothing earlier yields Auth_ErrPwdWeak. A Login error that matches nothing
        /// yields Auth_ErrInvalidCredentials when IsInvalidCredentials is set, and
        /// Auth_ErrSignInFailed otherwise.
        /// </summary>
        private static string MapErrorKey(SupabaseAuthException ex, AuthMode mode)
        {
            if (ex.IsNetwork) return "Auth_ErrNetwork";
            if (mode == AuthMode.Sso)
                return (ex.ErrorCode ?? string.Empty) == "access_denied" ? "Auth_ErrSsoDenied" : "Auth_ErrSsoFailed";

            var code = (ex.ErrorCode ?? string.Empty).ToLowerInvariant();
            var msg = (ex.Message ?? string.Empty).ToLowerInvariant();

            bool emailInUse = code == "user_already_exists" || code == "email_exists"
                || msg.Contains("already registered") || msg.Contains("already been registered")
                || msg.Contains("already in use");
            bool emailInvalid = code == "validation_failed" || code == "email_address_invalid"
                || msg.Contains("validate email") || msg.Contains("invalid format")
                || msg.Contains("invalid email");
            bool pwdWeak = code == "weak_password" || msg.Contains("password should") || msg.Contains("password is too");

            if (emailInUse) return "Auth_ErrEmailInUse";
            if (emailInvalid) return "Auth_ErrEmailInvalid";
            if (pwdWeak) return "Auth_ErrPwdWeak";
            // The invalid-credentials check applies only outside Register; a register error that
            // matches nothing gets the generic sign-up key.
            if (mode == AuthMode.Register) return "Auth_ErrSignUpFailed";
            if (ex.IsInvalidCredentials) return "Auth_ErrInvalidCredentials";
            return "Auth_ErrSignInFailed";
        }

        /// <summary>
        /// Keys are added only for non-blank values, and the values are trimmed, so an all-blank
        /// form yields an empty dictionary. Role is stored under job_role.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> BuildSignUpMetadata(
            AuthResult result)
        {
            var metadata = new System.Collections.Generic.Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(result.FullName)) metadata["full_name"] = result.FullName.Trim();
            if (!string.IsNullOrWhiteSpace(result.Office)) metadata["office"] = result.Office.Trim();
            if (!string.IsNullOrWhiteSpace(result.Role)) metadata["job_role"] = result.Role.Trim();
            return metadata;
        }

        /// <summary>
        /// Each text falls back to a built-in French string when localization has no entry for its
        /// key.
        /// </summary>
        private static OAuthUiStrings BuildOAuthUiStrings()
        {
            return new OAuthUiStrings
            {
                SuccessTitle = Shared("Auth_SsoPageSuccessTitle", "Connexion réussie"),
                SuccessBody = Shared("Auth_SsoPageSuccessBody", "Vous pouvez fermer cet onglet et retourner dans Revit."),
                ErrorTitle = Shared("Auth_SsoPageErrorTitle", "Échec de la connexion"),
                ErrorBody = Shared("Auth_SsoPageErrorBody", "Retournez dans Revit et réessayez.")
            };
        }

        /// <summary>
        /// The fallback depends only on the mode: every key under Register shares the
        /// account-creation text, and every other mode shares the sign-in text.
        /// </summary>
        private static string SharedError(string key, AuthMode mode)
        {
            return Shared(key, mode == AuthMode.Register
                ? "La création du compte a échoué. Réessayez."
                : "La connexion a échoué. Vérifiez vos identifiants et réessayez.");
        }

        /// <summary>
        /// A lookup counts as missing when it returns null, empty or the key itself. Any exception
        /// from the localization service also yields the fallback, so building a message does not
        /// throw.
        /// </summary>
        private static string Shared(string key, string fallback)
        {
            try
            {
                var s = LocalizationService.GetString(key);
                return string.IsNullOrEmpty(s) || s == key ? fallback : s;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Syncs the <see cref="SessionContext"/> user from the current Supabase user.
        /// </summary>
        public static void ApplySignedInUser()
        {
            // Without a current user nothing changes, so any earlier SessionContext user stays in
            // place.
            var supa = CloudServices.Auth?.CurrentUser;
            if (supa == null) return;

            // Role and Token are fixed literals and the expiry is set ten years ahead. The email
            // is lowercased, and a null email is stored as empty.
            SessionContext.InitializeUser(new DalrebexUser
            {
                Id = supa.Id,
                DisplayName = supa.DisplayName,
                Email = (supa.Email ?? string.Empty).ToLowerInvariant(),
                Role = "UNKNOWN",
                Token = "supabase-session",
                TokenExpiry = DateTime.UtcNow.AddYears(10)
            });
            Log.Information("Synthesis signed in as {Email}", supa.Email);
        }

        /// <summary>
        /// Sign out: remote session best-effort, then a local identity purge — never a
        /// Revit process exit.
        /// </summary>
        public static async System.Threading.Tasks.Task SignOutAsync()
        {
            // Because of ConfigureAwait(false), the purge may continue off the UI thread; the
            // model close inside it is queued on the WPF dispatcher. A failed remote sign-out is
            // only logged, and the local purge still runs.
            try { await CloudServices.Auth.SignOutAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Warning(ex, "SignOut failed"); }

            PurgeLocalIdentity();
        }

        /// <summary>
        /// Clears signed-in identity and the pending model while keeping the Revit session open.
        /// Cancels any pending project bind and closes the current model on the UI thread.
        /// </summary>
        public static void PurgeLocalIdentity()
        {
            // Local identity is cleared first and outside any try. Each later step is wrapped on
            // its own, so one failure does not stop the others.
            SessionContext.ClearAll();
            CloudSession.Clear();
            try { BindProjectEventHandler.Instance?.Cancel(); }
            catch (Exception ex) { Log.Warning(ex, "Pending project bind cancel after sign-out failed"); }
            // The pending model is cleared here and again inside the dispatched callback, so it is
            // gone at once even if the queued work runs late or never runs.
            try { SynthesisCockpit.ViewModels.MainViewModel.ClearPendingModel(); }
            catch (Exception ex) { Log.Warning(ex, "Inline pending model purge after sign-out failed"); }

            // This only logs a warning; the dispatch below is still attempted, and its failure is
            // caught.
            if (!RevitContextService.HasWpfDispatcher)
                Log.Warning("Sign-out purge: no captured WPF dispatcher — CloseModel dispatch may never run");

            // Closes the current model on the UI thread. No application shutdown.
            try
            {
                // BeginInvoke queues the work and returns, so this method finishes before
                // CloseModel runs.
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    try { SynthesisCockpit.ViewModels.MainViewModel.ClearPendingModel(); }
                    catch (Exception ex) { Log.Warning(ex, "Pending model purge after sign-out failed"); }
                    try { SynthesisCockpit.ViewModels.MainViewModel.Instance?.CloseModel(); }
                    catch (Exception ex) { Log.Warning(ex, "CloseModel after sign-out failed"); }
                }));
            }
            catch (Exception ex) { Log.Warning(ex, "Sign-out purge dispatch failed"); }
        }
    }
}
