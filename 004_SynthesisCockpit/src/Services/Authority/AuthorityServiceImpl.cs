using System;
using System.IO;
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Services.Authority;

/// <summary>
/// Authority for a local (config-driven) project: the Revit user's role comes from
/// .eltelor-project.json beside the model; only a SYN is authorised to write. The authority model
/// is the central named by the config (any workshared model when it names none); a detached copy
/// is never the authority.
/// </summary>
public class AuthorityService : IAuthorityService
{
    private readonly string _revitUser;
    private readonly EltelorProjectConfig _config;

    public AuthorityService(string revitUser, EltelorProjectConfig config)
    {
        _revitUser = revitUser;
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public string GetCurrentUserRole() => _config.GetRole(_revitUser);

    public bool IsCurrentUserAuthorized()
        => string.Equals(GetCurrentUserRole(), "SYN", StringComparison.OrdinalIgnoreCase);

    public bool IsDetachedModel(Document doc) => doc != null && doc.IsDetached;

    public bool IsAuthorityModel(Document doc)
    {
        if (doc == null || !doc.IsWorkshared || IsDetachedModel(doc)) return false;
        if (string.IsNullOrEmpty(_config.CentralModelPath)) return true;
        var central = CentralPath(doc);
        return central != null && string.Equals(Path.GetFullPath(central),
            Path.GetFullPath(_config.CentralModelPath), StringComparison.OrdinalIgnoreCase);
    }

    public ReadOnlyReason GetReadOnlyReason(Document doc)
    {
        if (IsDetachedModel(doc)) return ReadOnlyReason.DetachedModel;
        if (!IsCurrentUserAuthorized()) return ReadOnlyReason.RoleNotSyn;
        if (doc != null && doc.IsWorkshared)
        {
            var central = CentralPath(doc);
            if (string.IsNullOrEmpty(central) || !File.Exists(central)) return ReadOnlyReason.CentralNotAccessible;
        }
        return ReadOnlyReason.None;
    }

    public string GetReadOnlyMessage(Document doc)
    {
        var reason = GetReadOnlyReason(doc);
        return reason == ReadOnlyReason.None ? string.Empty
            : LocalizationService.GetString("ReadOnly_" + reason);
    }

    private static string? CentralPath(Document doc)
    {
        try { return ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
        catch { return null; }
    }
}
