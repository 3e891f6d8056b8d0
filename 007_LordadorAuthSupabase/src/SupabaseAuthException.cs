using System;
using System.Net;

namespace Lordador.Auth.Supabase
{
    public sealed class SupabaseAuthException : Exception
    {
        /// <summary>HTTP status, or 0 when the failure happened before any response (timeout/offline).</summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>Supabase error code when present (eg. "invalid_credentials").</summary>
        public string? ErrorCode { get; }

        /// <summary>
        /// Set only by Network; then StatusCode stays 0 and ErrorCode stays null.
        /// </summary>
        public bool IsNetwork { get; }

        public SupabaseAuthException(string message, HttpStatusCode statusCode, string? errorCode = null)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }

        private SupabaseAuthException(string message, Exception inner) : base(message, inner)
        {
            IsNetwork = true;
        }

        public static SupabaseAuthException Network(Exception inner) =>
            new SupabaseAuthException("Could not reach the authentication server.", inner);

        /// <summary>True when the server rejected the credentials themselves (vs a trial/profile problem).</summary>
        public bool IsInvalidCredentials =>
            !IsNetwork && (StatusCode == HttpStatusCode.BadRequest || StatusCode == HttpStatusCode.Unauthorized);
    }
}
