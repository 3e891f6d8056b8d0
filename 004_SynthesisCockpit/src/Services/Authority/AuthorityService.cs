using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services.Worksets;

namespace SynthesisCockpit.Services.Authority;

/// <summary>
/// Source unique d'autorité pour les décisions de permission.
/// </summary>
public interface IAuthorityService
{
    /// <summary>
    /// Rôle effectif de l'utilisateur courant pour le projet actif.
    /// </summary>
    string GetCurrentUserRole();

    /// <summary>
    /// Vrai si l'utilisateur courant est autorisé.
    /// </summary>
    bool IsCurrentUserAuthorized();

    /// <summary>
    /// Vrai si le document est le fichier autoritaire.
    /// </summary>
    bool IsAuthorityModel(Document doc);

    /// <summary>
    /// Vrai si le document est un fichier détaché.
    /// </summary>
    bool IsDetachedModel(Document doc);

    /// <summary>
    /// Motif de lecture seule au niveau document.
    /// </summary>
    ReadOnlyReason GetReadOnlyReason(Document doc);

    /// <summary>
    /// Message à afficher dans une bannière lecture seule selon le motif.
    /// </summary>
    string GetReadOnlyMessage(Document doc);
}

/// <summary>
/// None is the value for no read-only restriction; each other member names one cause.
/// </summary>
public enum ReadOnlyReason
{
    None,
    RoleNotSyn,
    DetachedModel,
    WorksetNotEditable,
    CentralNotAccessible,
    LicenseInvalid,
}
