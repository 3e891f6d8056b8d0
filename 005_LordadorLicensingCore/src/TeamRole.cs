/*
 * Roles a Team entitlement may carry; the Free floor sets none.
 */
namespace Lordador.Licensing.Core
{
    public enum TeamRole
    {
        Admin = 0,
        Editor = 1,
        Viewer = 2,
    }
}
