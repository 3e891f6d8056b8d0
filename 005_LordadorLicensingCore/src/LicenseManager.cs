/*
 * A process-wide singleton whose IsLicensed answers true for every product id without reading any
 * token.
 */
namespace Lordador.Licensing.Core
{
    public class LicenseManager
    {
        public static LicenseManager Instance { get; } = new LicenseManager();

        private LicenseManager() { }

        public bool IsLicensed(string productId)
        {
            return true;
        }
    }
}
