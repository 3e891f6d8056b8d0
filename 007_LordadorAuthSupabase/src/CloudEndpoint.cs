using System;

namespace Lordador.Auth.Supabase
{
    /// <summary>The one setting that points the suite at another backend: the environment variable
    /// LORDADOR_CLOUD_URL, when set, replaces every built-in backend address (read on each call).</summary>
    public static class CloudEndpoint
    {
        public const string VariableName = "LORDADOR_CLOUD_URL";

        public static string Resolve(string builtIn)
        {
            var url = Environment.GetEnvironmentVariable(VariableName);
            return string.IsNullOrWhiteSpace(url) ? builtIn : url.TrimEnd('/');
        }
    }
}
