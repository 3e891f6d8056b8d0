using Lordador.Auth.Supabase;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Shared Supabase auth service and Synthesis API client, built once from the suite's
    /// <c>SharedAuth</c>.
    /// </summary>
    internal static class CloudServices
    {
        public static ISupabaseAuthService Auth { get; private set; }
        public static SynthesisApiClient Api { get; private set; }

        public static bool IsInitialized => Auth != null;

        public static void Initialize()
        {
            // Initializes only once. Api is assigned before Auth, so IsInitialized turns true only
            // once both exist.
            if (IsInitialized) return;
            SharedAuth.Initialize(SynthesisSupabaseConfig.BuildOptions());
            var service = SharedAuth.Service;
            Api = new SynthesisApiClient(service);
            Auth = service;
            Serilog.Log.Information("CloudServices initialized (Synthesis, suite SharedAuth)");
        }
    }
}
