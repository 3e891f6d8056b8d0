/*
 * Permission checks as boolean queries, with GetDenyReason supplying the text shown when a check
 * refuses.
 */
namespace SynthesisCockpit.Services.Permissions;

public interface IPermissionService
{
    bool CanEditReservation();
    bool CanDeleteReservation();
    bool CanChangeStatus();
    bool CanCreateReservation();
    bool CanMigrate();
    bool CanWriteOpn();
    string GetDenyReason();
}
