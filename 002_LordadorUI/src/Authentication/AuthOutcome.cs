namespace Lordador.UI.Authentication
{
    /// <summary>Result of the sign-in / sign-up prompt: success or an error message.</summary>
    public sealed class AuthOutcome
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// On success, ErrorMessage stays null.
        /// </summary>
        public static AuthOutcome Ok() => new AuthOutcome { Success = true };
        /// <summary>
        /// No check is made for a null or empty message; whatever the caller passes is kept as is.
        /// </summary>
        public static AuthOutcome Fail(string errorMessage) => new AuthOutcome { Success = false, ErrorMessage = errorMessage };
    }
}
