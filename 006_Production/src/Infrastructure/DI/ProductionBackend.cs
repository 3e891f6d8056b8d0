namespace Production.Infrastructure.DI;

/// <summary>The one backend address and publishable key Production's clients are built with.</summary>
internal static class ProductionBackend
{
    public const string Url = "https://sqm-backend.example";
    public const string PublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";
}
