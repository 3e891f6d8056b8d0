/*
 * Runs the modal sign-in window and turns each submitted request into a call on the shared
 * Supabase auth service. ShowSignIn builds an AuthViewModel, plugs AuthenticateAsync in as its
 * authenticator, shows AuthWindow as a dialog and then reads the result from the service's
 * IsAuthenticated flag rather than from the window. AuthenticateAsync dispatches on the request
 * mode and turns failures into AuthOutcome.Fail with a localized message, while cancellation is
 * rethrown. MapErrorKey picks the message key, and Shared falls back to built-in French text
 * whenever localization has no entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lordador.Auth.Supabase;
using Lordador.UI.Authentication;
using Lordador.UI.Helpers;
using Serilog;

namespace Production.Services.Auth;

/// <summary>
/// Modal sign-in / sign-up orchestration via Lordador.UI: email/password
/// sign-in and sign-up, and SSO through the shared auth service.
/// </summary>
internal static class ProductionInteractiveAuth
{
    /// <summary>
    /// Returns whether the shared service is signed in once the dialog closes, so a session already
    /// held before opening also counts; any exception while building or showing the window is
    /// logged and reported as false.
    /// </summary>
    public static bool ShowSignIn(Window? owner)
    {
        try
        {
            var auth = SharedAuth.Service;
            var vm = new AuthViewModel();
            // The lambda captures the service instance read once above, so every attempt made from
            // this window goes through that same instance.
            vm.UseAuthenticator(
                (result, ct) => AuthenticateAsync(auth, result, ct));
            var win = new AuthWindow(vm);
            if (owner is not null)
                win.Owner = owner;
            // ShowDialog blocks until the window closes, so IsAuthenticated is read only after the
            // user is done.
            win.ShowDialog();
            return auth.IsAuthenticated;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production sign-in window failed");
            return false;
        }
    }

    private static async Task<AuthOutcome> AuthenticateAsync(
        ISupabaseAuthService auth, AuthResult result, CancellationToken ct)
    {
        try
        {
            // Every mode that completes without throwing reports success; an unrecognized mode
            // also returns Ok without calling the service at all.
            switch (result.Mode)
            {
                case AuthMode.SignIn:
                    await auth.SignInAsync(result.Email, result.Password, ct);
                    return AuthOutcome.Ok();
                case AuthMode.SignUp:
                    await auth.SignUpAsync(
                        result.Email, result.Password, BuildSignUpMetadata(result), ct);
                    return AuthOutcome.Ok();
                case AuthMode.Sso:
                    // The null-forgiving operator only silences the compiler; a null provider is
                    // passed to the service as is.
                    await auth.SignInWithOAuthAsync(
                        result.SsoProvider!, BuildOAuthUiStrings(), ct);
                    return AuthOutcome.Ok();
                default:
                    return AuthOutcome.Ok();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming a failure message, so the caller
            // observes the cancelled token.
            throw;
        }
        catch (SupabaseAuthException ex)
        {
            // Known auth errors get a specific message key and are not logged; the mode only
            // chooses the French fallback used when that key has no translation.
            return AuthOutcome.Fail(SharedError(MapErrorKey(ex, result.Mode), result.Mode));
        }
        catch (Exception ex)
        {
            // Any other exception is logged and mapped to the generic sign-up key in sign-up mode,
            // otherwise to the sign-in key, which SSO also falls under.
            Log.Error(ex, "Authentication failed ({Mode})", result.Mode);
            var fallbackKey = result.Mode == AuthMode.SignUp
                ? "Auth_ErrSignUpFailed"
                : "Auth_ErrSignInFailed";
            return AuthOutcome.Fail(SharedError(fallbackKey, result.Mode));
        }
    }

    /// <summary>
    /// Maps an auth failure to the localization key of its message.
    /// </summary>
    private static string MapErrorKey(SupabaseAuthException ex, AuthMode mode)
    {
        // Network errors are checked first, so they get the network message in every mode, SSO
        // included.
        if (ex.IsNetwork) return "Auth_ErrNetwork";
        if (mode == AuthMode.Sso)
        {
            // For SSO only the exact code access_denied is singled out, compared case-sensitively
            // unlike the codes below; every other SSO error gets the generic SSO key.
            if ((ex.ErrorCode ?? string.Empty) == "access_denied")
                return "Auth_ErrSsoDenied";
            return "Auth_ErrSsoFailed";
        }
        // Code and message are lowercased so the tests below ignore case; a null becomes empty,
        // which matches none of them.
        var code = (ex.ErrorCode ?? string.Empty).ToLowerInvariant();
        var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
        // Error code first, legacy code and plain wording as fallbacks.
        var isEmailInUse = code == "user_already_exists"
                        || code == "email_exists"
                        || msg.Contains("already registered")
                        || msg.Contains("already been registered")
                        || msg.Contains("already in use");
        var isEmailInvalid = code == "validation_failed"
                          || code == "email_address_invalid"
                          || msg.Contains("validate email")
                          || msg.Contains("invalid format")
                          || msg.Contains("invalid email");
        var isPasswordWeak = code == "weak_password"
                          || msg.Contains("password should")
                          || msg.Contains("password is too");
        // Order settles overlaps: a message matching both the in-use and weak-password tests
        // yields Auth_ErrEmailInUse, and code weak_password in sign-in mode returns
        // Auth_ErrPwdWeak before the credentials check is reached.
        if (isEmailInUse) return "Auth_ErrEmailInUse";
        if (isEmailInvalid) return "Auth_ErrEmailInvalid";
        if (isPasswordWeak) return "Auth_ErrPwdWeak";
        // Unmatched sign-up errors get the sign-up key; in sign-in mode only errors flagged
        // IsInvalidCredentials get the credentials message, the rest the generic sign-in key.
        if (mode == AuthMode.SignUp) return "Auth_ErrSignUpFailed";
        if (!ex.IsInvalidCredentials) return "Auth_ErrSignInFailed";
        return "Auth_ErrInvalidCredentials";
    }

    /// <summary>
    /// Only non-blank fields are added, trimmed, so blank entries are left out rather than sent as
    /// empty strings; with no fields filled the dictionary is empty.
    /// </summary>
    private static Dictionary<string, object> BuildSignUpMetadata(AuthResult result)
    {
        var meta = new Dictionary<string, object>();
        if (!string.IsNullOrWhiteSpace(result.FullName))
            meta["full_name"] = result.FullName.Trim();
        if (!string.IsNullOrWhiteSpace(result.Office))
            meta["office"] = result.Office.Trim();
        if (!string.IsNullOrWhiteSpace(result.Role))
            meta["job_role"] = result.Role.Trim();
        return meta;
    }

    /// <summary>
    /// Localized texts of the SSO browser page, with French fallbacks.
    /// </summary>
    private static OAuthUiStrings BuildOAuthUiStrings() => new()
    {
        SuccessTitle = Shared("Auth_SsoPageSuccessTitle", "Connexion réussie"),
        SuccessBody = Shared("Auth_SsoPageSuccessBody",
            "Vous pouvez fermer cet onglet et retourner dans Revit."),
        ErrorTitle = Shared("Auth_SsoPageErrorTitle", "Échec de la connexion"),
        ErrorBody = Shared("Auth_SsoPageErrorBody",
            "Retournez dans Revit et réessayez."),
    };

    /// <summary>
    /// The fallback depends only on the mode: sign-up gets the account-creation text, sign-in and
    /// SSO the credentials text.
    /// </summary>
    private static string SharedError(string key, AuthMode mode)
    {
        var fallback = mode == AuthMode.SignUp
            ? "La création du compte a échoué. Réessayez."
            : "La connexion a échoué. Vérifiez vos identifiants et réessayez.";
        return Shared(key, fallback);
    }

    private static string Shared(string key, string fallback)
    {
        try
        {
            var s = LocalizationService.GetString(key);
            // A lookup giving null, empty or the key itself counts as missing, so the fallback is
            // shown instead of a raw key; a throwing lookup ends the same way.
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
        catch
        {
            return fallback;
        }
    }
}
