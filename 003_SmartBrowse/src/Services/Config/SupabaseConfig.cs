using Lordador.Auth.Supabase;

namespace SmartBrowse.Services.Config;

/// <summary>SmartBrowse's wiring of the suite Supabase project. The publishable key is public.</summary>
internal static class SupabaseConfig
{
    public static string Url => Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://suite-project.example");
    public const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>
    /// The session file path is shared suite-wide, so signing in through any suite add-in signs in
    /// here too.
    /// </summary>
    public static SupabaseAuthOptions BuildOptions() =>
        new()
        {
            Url = Url,
            PublishableKey = PublishableKey,
            SessionFilePath = SharedAuth.SuiteSessionFilePath,
        };
}
