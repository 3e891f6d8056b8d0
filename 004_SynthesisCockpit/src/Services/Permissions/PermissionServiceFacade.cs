using Autodesk.Revit.DB;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.Services.Worksets;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Services.Permissions;

/// <summary>
/// Front for per-action permission checks used by ViewModels and ribbon commands.
///
/// Accepts an optional Document context. When the context document is
/// detached from the central, .opn writes and migration are refused while
/// local edits remain allowed.
/// </summary>
public class PermissionServiceFacade : IPermissionService
{
    private readonly IAuthorityService _authority;
    private readonly IWorksetService   _workset;

    /// <summary>
    /// The Revit Document the current action runs against, or null when no
    /// context is supplied.
    /// </summary>
    private Document? _activeDoc;

    /// <summary>
    /// UniqueId of the active Revit document (ProjectInformation.UniqueId),
    /// or null when no document context is set.
    /// </summary>
    private string? _activeDocUniqueId;

    public PermissionServiceFacade(IAuthorityService authority, IWorksetService workset)
    {
        _authority = authority  ?? throw new ArgumentNullException(nameof(authority));
        _workset   = workset    ?? throw new ArgumentNullException(nameof(workset));
        // The last instance constructed becomes the static Instance.
        Instance   = this;
    }

    public static PermissionServiceFacade? Instance { get; private set; }

    /// <summary>The authority this facade decides with (for a local project, its .eltelor-project.json).</summary>
    internal IAuthorityService Authority => _authority;

    /// <summary>
    /// Sets the Revit Document for the current action. Pass null to clear it.
    /// </summary>
    public void SetContext(Document? doc)
    {
        // This state is shared by every caller; the context stays in effect until it is replaced
        // or cleared with null.
        _activeDoc = doc;
        // Capture UniqueId eagerly; recomputed every time a context is pushed.
        try
        {
            _activeDocUniqueId = doc?.ProjectInformation?.UniqueId;
        }
        catch (Exception ex)
        {
            // An unreadable identity clears only the UniqueId; _activeDoc is still set, so
            // detached checks keep running.
            _activeDocUniqueId = null;
            LogService.Warning("PermissionServiceFacade.SetContext: identité du document illisible — {Message}", ex.Message);
        }
    }

    /// <summary>
    /// UniqueId of the active Revit document. Null when no context is set.
    /// </summary>
    public string? ActiveDocumentUniqueId => _activeDocUniqueId;

    /// <summary>True if the currently-active Revit document is a detached copy of
    /// the central.</summary>
    private bool IsDetached() => _activeDoc != null && _authority.IsDetachedModel(_activeDoc);

    public bool CanEditReservation()
    {
        try
        {
            // A detached document allows local edits whatever the role; otherwise the decision
            // falls to the authority service.
            if (IsDetached()) return true;
            return _authority.IsCurrentUserAuthorized();
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanEditReservation failed"); return false; }
    }

    public bool CanDeleteReservation()
    {
        // Détaché : toujours autorisé (modèle local non synchronisé).
        return CanEditReservation();
    }

    public bool CanChangeStatus()
    {
        // Détaché : les statuts restent éditables en local.
        return CanEditReservation();
    }

    public bool CanCreateReservation()
    {
        // Détaché : création locale toujours autorisée.
        return CanEditReservation();
    }

    public bool CanMigrate()
    {
        try
        {
            // Migration writes to central data, so detached documents are refused even when the
            // user is authorized.
            if (IsDetached()) return false;
            return _authority.IsCurrentUserAuthorized();
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanMigrate failed"); return false; }
    }

    public bool CanWriteOpn()
    {
        try
        {
            // Détaché : le fichier .opn du central est en lecture seule pour ce document.
            if (IsDetached()) return false;
            // A non-workshared document has no central .opn to write to.
            if (_activeDoc != null && _activeDoc.IsWorkshared == false) return false;
            return _authority.IsCurrentUserAuthorized();
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanWriteOpn failed"); return false; }
    }

    public bool CanCreate()
    {
        try
        {
            // Détaché : création locale autorisée.
            if (IsDetached()) return true;
            var role = RoleResolver.Resolve();
            // Outside detached mode, only SYN and BE can create; other roles are refused.
            return role == ProjectRole.SYN || role == ProjectRole.BE;
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanCreate failed"); return false; }
    }

    public bool CanModifyGeometry(ReservationEntry rsv)
    {
        try
        {
            if (rsv == null) return false;

            // Cloud projects are governed by the cloud permission policy.
            if (SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject)
                return SynthesisCockpit.Services.Cloud.CloudPermissionPolicy.CanModify(rsv);

            // Détaché : plein accès local.
            if (IsDetached()) return true;

            var role = RoleResolver.Resolve();
            if (role == ProjectRole.SYN) return true;
            if (role != ProjectRole.BE) return false;
            // A BE user can change only unlocked reservations whose owning lot matches their own,
            // compared case-insensitively. rsv.Status is assumed to be non-null here.
            if (rsv.Status.IsLocked) return false;
            var currentLot = RoleResolver.ResolveLot();
            return string.Equals(rsv.Ownership?.Lot, currentLot, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanModifyGeometry failed"); return false; }
    }

    public bool CanSetSynStatus()
    {
        try
        {
            return RoleResolver.Resolve() == ProjectRole.SYN;
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanSetSynStatus failed"); return false; }
    }

    public bool CanSetStrStatus()
    {
        try { return RoleResolver.Resolve() == ProjectRole.STR; }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanSetStrStatus failed"); return false; }
    }

    public bool CanDelete(ReservationEntry rsv)
    {
        try
        {
            if (rsv == null) return false;

            // Cloud projects are governed by the cloud permission policy, as in
            // CanModifyGeometry above.
            if (SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject)
                return SynthesisCockpit.Services.Cloud.CloudPermissionPolicy.CanModify(rsv);

            // FR: détaché — suppression autorisée en mode local
            //     (cohérent avec CanEditReservation et CanModifyGeometry).
            // EN: detached — deletion allowed locally (consistent with
            //     CanEditReservation and CanModifyGeometry).
            if (IsDetached()) return true;

            var role = RoleResolver.Resolve();
            if (role == ProjectRole.SYN) return true;
            if (role != ProjectRole.BE) return false;
            if (rsv.Status.IsLocked) return false;
            var currentLot = RoleResolver.ResolveLot();
            return string.Equals(rsv.Ownership?.Lot, currentLot, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.CanDelete failed"); return false; }
    }

    public string GetDenyReason(ReservationEntry rsv)
    {
        try
        {
            // Cloud projects: the reason comes from the cloud policy's evaluation.
            if (SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject)
                return SynthesisCockpit.Services.Cloud.CloudPermissionPolicy.DenyReason(
                    SynthesisCockpit.Services.Cloud.CloudPermissionPolicy.Evaluate(rsv));

            return GetDenyReason();
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.GetDenyReason(rsv) failed"); return "Accès refusé."; }
    }

    public string GetDenyReason()
    {
        try
        {
            if (SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject)
            {
                // Cloud route — governed by the CloudSession role gates.
                if (!SynthesisCockpit.Services.Cloud.CloudSession.IsSyn
                    && !SynthesisCockpit.Services.Cloud.CloudSession.IsBe)
                    return SynthesisCockpit.Services.Cloud.CloudPermissionPolicy.DenyReason(
                        SynthesisCockpit.Services.Cloud.CloudWriteDecision.Role);
                // Reached only when a cloud user is SYN or BE.
                return IsDetached()
                    ? "Modèle détaché du central — opération indisponible sur ce document."
                    : "Opération refusée sur ce projet.";
            }
            if (IsDetached()) return "Modèle détaché du central — fichier .opn en lecture seule. Les modifications Revit restent possibles.";
            if (!_authority.IsCurrentUserAuthorized())
            {
                var role = _authority.GetCurrentUserRole();
                return $"Rôle {role} : accès en consultation uniquement. Seul le rôle SYN peut modifier les réservations.";
            }
            // An empty string means nothing is denied.
            return string.Empty;
        }
        catch (Exception ex) { LogService.Error(ex, "PermissionServiceFacade.GetDenyReason failed"); return "Accès refusé."; }
    }
}
