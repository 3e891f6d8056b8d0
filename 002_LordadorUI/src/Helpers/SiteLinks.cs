namespace Lordador.UI.Helpers
{
    /// <summary>Addresses of the Lordador web site pages the modules open in the browser.</summary>
    public static class SiteLinks
    {
        /// <summary>Root of the web site, without a trailing slash.</summary>
        private const string Root = "https://app.lordador.example";

        /// <summary>Pricing page of the Library module.</summary>
        public static string LibraryPricing => For("/pricing#library");

        /// <summary>Pricing page of the Production module.</summary>
        public static string ProductionPricing => For("/pricing#production");

        /// <summary>Organisation administration page.</summary>
        public static string Organisation => For("/app/organisation");

        /// <summary>Full address of a site path such as "/products/library".</summary>
        public static string For(string path)
        {
            if (string.IsNullOrEmpty(path)) return Root + "/";
            return Root + (path.StartsWith("/") ? path : "/" + path);
        }
    }
}
