namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// Strings rendered on the browser landing page after the OAuth redirect.
    /// Supply localized values from the host app; the library only renders them.
    /// </summary>
    public sealed class OAuthUiStrings
    {
        /// <summary>
        /// Defaults are English and name Revit; hosts for other tools or languages should override
        /// all four texts.
        /// </summary>
        public string SuccessTitle { get; set; } = "Signed in";
        public string SuccessBody { get; set; } = "You can close this tab and return to Revit.";

        public string ErrorTitle { get; set; } = "Sign-in failed";
        public string ErrorBody { get; set; } = "Return to Revit and try again.";

        /// <summary>
        /// When set, the landing page redirects here instead of rendering its built-in page.
        /// White-label apps host a branded confirmation page on their own web property.
        /// Receives a <c>status=success|error</c> query parameter appended for convenience.
        /// </summary>
        public string? LandingRedirectUrl { get; set; }
    }
}
