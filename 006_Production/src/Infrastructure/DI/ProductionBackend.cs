namespace Production.Infrastructure.DI;

/// <summary>The one backend address and publishable key Production's clients are built with.</summary>
internal static class ProductionBackend
{
    public static string Url => Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://sqm-backend.example");
    public const string PublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";
}
