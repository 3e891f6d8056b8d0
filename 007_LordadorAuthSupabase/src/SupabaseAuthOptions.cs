namespace Lordador.Auth.Supabase
{
    public sealed class SupabaseAuthOptions
    {
        /// <summary>Project URL, eg. https://xyz.supabase.co</summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>Publishable (anon) key. Public by design; authorization is enforced by RLS policies.</summary>
        public string PublishableKey { get; set; } = string.Empty;

        /// <summary>File that persists the encrypted session across Revit launches.</summary>
        public string SessionFilePath { get; set; } = string.Empty;
    }
}
