using Lordador.Auth.Supabase;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>Supabase project constants for Synthesis.</summary>
internal static class SynthesisSupabaseConfig
{
    /// <summary>
    /// The add-in signs in against this project; the session file is shared with the rest of the
    /// suite through BuildOptions.
    /// </summary>
    public static string Url => Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://synthesis-backend.example");
    public const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>Web app root.</summary>
    public const string WebAppUrl = "https://synthesis-web.example/app/synthesis";

    /// <summary>
    /// Supabase auth options for the Synthesis add-in. Shares the suite
    /// session file (<see cref="SharedAuth.SuiteSessionFilePath"/>).
    /// </summary>
    public static SupabaseAuthOptions BuildOptions() => new()
    {
        Url = Url,
        PublishableKey = PublishableKey,
        SessionFilePath = SharedAuth.SuiteSessionFilePath,
    };
}
