namespace Lordador.UI.Authentication
{
    /// <summary>Captured sign-in result, handed back to the consumer to persist.</summary>
    public sealed class AuthResult
    {
        /// <summary>
        /// Mutable holder; nothing here validates the fields or how they combine.
        /// </summary>
        public AuthMode Mode { get; set; }

        /// <summary>Email address.</summary>
        public string Email { get; set; }

        /// <summary>Password.</summary>
        public string Password { get; set; }

        public bool RememberDevice { get; set; }

        public string FullName { get; set; }
        public string Office { get; set; }
        public string Role { get; set; }

        /// <summary>License key.</summary>
        public string LicenseKey { get; set; }

        /// <summary>Single sign-on provider name.</summary>
        public string SsoProvider { get; set; }
    }
}
