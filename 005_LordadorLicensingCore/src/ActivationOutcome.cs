namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Raw result of a portal call: the signed entitlement token on success, or the error code.
    /// </summary>
    public sealed class ActivationOutcome
    {
        /// <summary>
        /// Success decides which field means something: Token on success, Error otherwise.
        /// MaxDevices is only set on failures and feeds the device-limit message.
        /// </summary>
        public bool Success { get; set; }
        public string Token { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public int? MaxDevices { get; set; }

        public static ActivationOutcome Ok(string token) =>
            new ActivationOutcome { Success = true, Token = token };
        public static ActivationOutcome Fail(string error, int? maxDevices = null) =>
            new ActivationOutcome { Success = false, Error = error ?? "unknown", MaxDevices = maxDevices };
    }
}
