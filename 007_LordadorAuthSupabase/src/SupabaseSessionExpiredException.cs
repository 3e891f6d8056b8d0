using System;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// The session could not be renewed; the user must sign in again.
    /// Network failures throw <see cref="SupabaseAuthException"/> instead, so callers can
    /// distinguish "go away offline" from "re-prompt" and must never wipe a valid local session.
    /// </summary>
    public sealed class SupabaseSessionExpiredException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, so catches for "Not authenticated." also catch
        /// this; catch it first to tell the two apart.
        /// </summary>
        public SupabaseSessionExpiredException() : base("The session has expired. Please sign in again.")
        {
        }
    }
}
