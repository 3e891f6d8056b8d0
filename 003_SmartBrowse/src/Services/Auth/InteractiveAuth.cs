using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Lordador.Auth.Supabase;
using SmartBrowse.Helpers;
using Lordador.UI.Authentication;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Config;
using Lordador.UI.Helpers;
using Lordador.Licensing.Core;
using Serilog;

namespace SmartBrowse.Services.Auth
{
    /// <summary>
    /// Gates signed-in actions: try a silent session restore first and only open the modal sign-in
    /// window when there is no valid session. Branded AuthWindow: sign-in / register / SSO.
    /// </summary>
    internal static class InteractiveAuth
    {
        /// <summary>True when a (possibly just-established) valid session exists.</summary>
        public static bool EnsureSignedIn(Window owner = null)
        {
            // With no auth service registered, every gated action is refused rather than
            // prompting.
            var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            if (auth == null) return false;
            if (auth.IsAuthenticated) return true;
            // The silent restore comes before the modal window so a user with a stored session is
            // never prompted.
            if (TryRestoreSession()) return true;
            ShowSignIn(auth, owner);
            // The dialog result is ignored; the session state after closing decides, so cancelling
            // returns false.
            return auth.IsAuthenticated;
        }

        /// <summary>True when a valid session exists (restoring silently if needed); false if sign-in required/refused.</summary>
        public static bool TryRestoreSession()
        {
            var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            if (auth == null) return false;
            if (auth.IsAuthenticated) return true;
            try
            {
                // Blocks on the async restore; both the restore result and the live flag must
                // agree before the session is accepted.
                if (SharedAuth.EnsureRestoredAsync().GetAwaiter().GetResult() && auth.IsAuthenticated)
                {
                    SyncEntitlementIdentity(auth);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed restore is logged and treated as no session, which leads to the sign-in
                // prompt.
                Log.Warning(ex, "Session restore before sign-in prompt failed");
            }
            return false;
        }

        /// <summary>After a (re)sign-in, align the entitlement cache to the signed-in account: a changed
        /// user clears the license cache; the same user keeps it.</summary>
        private static void SyncEntitlementIdentity(ISupabaseAuthService auth)
        {
            // Failures here are logged only, so a license cache problem never fails an otherwise
            // successful sign-in.
            try
            {
                var license = ServiceLocator.GetServiceOrDefault<LicenseActivationService>();
                // A null user id is passed through as is when no current user is known.
                license?.ClearIfDifferentUser(auth?.CurrentUser?.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Entitlement identity sync after sign-in failed");
            }
        }

        /// <summary>Open the branded AuthWindow in sign-in (or register) mode; authenticator per mode.</summary>
        public static void ShowSignIn(ISupabaseAuthService auth, Window owner = null, bool startInRegister = false)
        {
            if (auth == null) return;
            var vm = new AuthViewModel();
            vm.UseAuthenticator((result, ct) => AuthenticateAsync(auth, result, ct));
            // Register mode is selected before the window is built so it opens on the register
            // view.
            if (startInRegister) vm.ShowRegisterCommand.Execute(null);

            var win = new AuthWindow(vm);
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }

        /// <summary>Performs the chosen auth mode; maps failures to localized, code-mapped messages.</summary>
        private static async System.Threading.Tasks.Task<AuthOutcome> AuthenticateAsync(
            ISupabaseAuthService auth, AuthResult result, CancellationToken ct)
        {
            try
            {
                switch (result.Mode)
                {
                    case AuthMode.SignIn:
                        await auth.SignInAsync(result.Email, result.Password, ct);
                        // Identity sync runs only after the auth call returns, so a failed sign-in
                        // never clears the license cache.
                        SyncEntitlementIdentity(auth);
                        return AuthOutcome.Ok();
                    case AuthMode.Register:
                        await auth.SignUpAsync(result.Email, result.Password, BuildSignUpMetadata(result), ct);
                        SyncEntitlementIdentity(auth);
                        return AuthOutcome.Ok();
                    // The SSO page strings are built first because the OAuth flow uses them,
                    // including any landing redirect.
                    case AuthMode.Sso:
                        var ui = await BuildOAuthUiStringsAsync(ct);
                        await auth.SignInWithOAuthAsync(result.SsoProvider, ui, ct);
                        SyncEntitlementIdentity(auth);
                        return AuthOutcome.Ok();
                    default:
                        // Unknown modes report success without calling the service.
                        return AuthOutcome.Ok();
                }
            }
            catch (OperationCanceledException)
            {
                throw; // AuthWindow treats this as back-to-mode, not an error
            }
            catch (SupabaseAuthException sex)
            {
                // Auth-service errors get a specific localized message; other exceptions fall
                // through to the generic one below.
                return AuthOutcome.Fail(LocalizationService.GetString(MapErrorKey(sex, result.Mode)));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Authentication failed ({Mode})", result.Mode);
                return AuthOutcome.Fail(LocalizationService.GetString(result.Mode == AuthMode.Register ? "Auth_ErrSignUpFailed" : "Auth_ErrSignInFailed"));
            }
        }

        /// <summary>
        /// GoTrue-version tolerant mapping onto localized keys. Code-first (error.code, plus
        /// invalid_credentials for other GoTrue versions); message text retained as a FALLBACK only —
        /// strings drift across versions ("User already registered" in GoTrue v1, "already been
        /// registered" on newer builds).
        /// </summary>
        private static string MapErrorKey(SupabaseAuthException ex, AuthMode mode)
        {
            // Network failures are checked first so they are never reported as bad credentials.
            if (ex.IsNetwork) return "Auth_ErrNetwork";

            if (mode == AuthMode.Sso)
            {
                // Provider cancel/deny arrives as access_denied; everything else is the generic SSO failure.
                string ssoCode = ex.ErrorCode ?? string.Empty;
                // The SSO code is compared as is, without lowercasing.
                return ssoCode == "access_denied" ? "Auth_ErrSsoDenied" : "Auth_ErrSsoFailed";
            }

            // Codes and messages are compared in lower case so casing differences across versions
            // still match.
            string code = (ex.ErrorCode ?? string.Empty).ToLowerInvariant();
            string msg = (ex.Message ?? string.Empty).ToLowerInvariant();

            bool isEmailExists = code == "user_already_exists" || code == "email_exists"
                || msg.Contains("already registered") || msg.Contains("already been registered")
                || msg.Contains("already in use");
            bool isEmailInvalid = code == "validation_failed" || code == "email_address_invalid"
                || msg.Contains("validate email") || msg.Contains("invalid format")
                || msg.Contains("invalid email");
            bool isWeakPassword = code == "weak_password" || msg.Contains("password should")
                || msg.Contains("password is too");

            // Order matters when several flags match: email in use wins, then invalid email, then
            // weak password.
            if (isEmailExists) return "Auth_ErrEmailInUse";
            if (isEmailInvalid) return "Auth_ErrEmailInvalid";
            if (isWeakPassword) return "Auth_ErrPwdWeak";
            // Register failures never fall back to the invalid-credentials message.
            if (mode == AuthMode.Register) return "Auth_ErrSignUpFailed";
            return ex.IsInvalidCredentials ? "Auth_ErrInvalidCredentials" : "Auth_ErrSignInFailed";
        }

        private static Dictionary<string, object> BuildSignUpMetadata(AuthResult result)
        {
            var meta = new Dictionary<string, object>();
            // Only non-blank fields are added, trimmed; an empty form yields an empty metadata
            // dictionary.
            if (!string.IsNullOrWhiteSpace(result.FullName))
                meta["full_name"] = result.FullName.Trim();
            if (!string.IsNullOrWhiteSpace(result.Office))
                meta["office"] = result.Office.Trim();
            if (!string.IsNullOrWhiteSpace(result.Role))
                meta["job_role"] = result.Role.Trim(); // Supabase metadata key
            return meta;
        }

        /// <summary>SSO page copy + the cached landing URL.</summary>
        private static async System.Threading.Tasks.Task<OAuthUiStrings> BuildOAuthUiStringsAsync(CancellationToken ct)
        {
            var ui = new OAuthUiStrings
            {
                SuccessTitle = LocalizationService.GetString("Auth_SsoPageSuccessTitle"),
                SuccessBody = LocalizationService.GetString("Auth_SsoPageSuccessBody"),
                ErrorTitle = LocalizationService.GetString("Auth_SsoPageErrorTitle"),
                ErrorBody = LocalizationService.GetString("Auth_SsoPageErrorBody")
            };
            try
            {
                var about = ServiceLocator.GetServiceOrDefault<IAboutInfoProvider>();
                // A missing provider or blank URL keeps the default redirect.
                var info = about == null ? null : await about.GetAsync(ct);
                if (!string.IsNullOrWhiteSpace(info?.SsoLandingUrl))
                    ui.LandingRedirectUrl = info.SsoLandingUrl;
            }
            catch
            {
                // Optional enhancement only; the built-in redirect default is kept.
            }
            return ui;
        }
    }
}
