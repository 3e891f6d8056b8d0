using System;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// A transport failure raised as an exception. Offline means the network could
    /// not be reached; otherwise Code names the failure, and the message falls back
    /// to transport_error when no code is given.
    /// </summary>
    internal sealed class SqmTransportException : Exception
    {
        public bool Offline { get; }
        public string Code { get; }

        public SqmTransportException(bool offline, string code, string detail)
            : base(BuildMessage(offline, code, detail))
        {
            Offline = offline;
            // Code is never null, so callers can compare it without a null check.
            Code = code ?? string.Empty;
        }

        private static string BuildMessage(bool offline, string code, string detail)
        {
            // Offline overrides any code in the message; for example (false, null, "x") gives
            // "transport_error: x".
            string what = offline ? "offline" : string.IsNullOrEmpty(code) ? "transport_error" : code;
            return string.IsNullOrEmpty(detail) ? what : what + ": " + detail;
        }
    }
}
