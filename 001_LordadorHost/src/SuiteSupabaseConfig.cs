namespace Lordador.Host
{
    /// <summary>The suite's Supabase project coordinates, kept in one
    /// place.</summary>
    internal static class SuiteSupabaseConfig
    {
        /// <summary>
        /// Same values InitSharedAuth sets inline, so a change to one must be made in both places.
        /// </summary>
        public const string Url = "https://YOUR_PROJECT_ID.supabase.co";
        public const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    }
}
