/*
 * Licence states; only Active, Trial and GracePeriod pass EntitlementValidator.IsValid.
 */
namespace Lordador.Licensing.Core
{
    public enum LicenseStatus
    {
        Active = 0,
        Trial = 1,
        GracePeriod = 2,
        Suspended = 3,
        Revoked = 4,
        Expired = 5,
    }
}
