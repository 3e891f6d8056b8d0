/*
 * Keeps one process-wide current user profile, set through SetUser, and answers permission
 * questions by comparing that profile's role string against fixed role codes, with CET checks also
 * reading its lot. Before SetUser is called, the local role checks return false; CanAccessField
 * and CanConfigSettings in a cloud project read CloudSession instead. It also derives display
 * initials from the profile.
 */
namespace SynthesisCockpit.Services;

using System;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;

public static class PermissionService
{
    /// <summary>
    /// Shared by every check below; SetUser replaces it and nothing here clears it.
    /// </summary>
    private static UserProfile? _current;

    public static UserProfile? CurrentUser => _current;

    public static void SetUser(UserProfile user) => _current = user;

    public static bool CanPlaceRsv(string? lot = null) => _current?.Role == "SYN";

    public static bool CanEditRsv(ReservationEntry rsv) => _current?.Role == "SYN";

    public static bool CanEditSynColumns() => _current?.Role == "SYN";

    public static bool CanEditValidationStr() => _current?.Role == "STR";

    public static bool CanEditCetComment(string? lotCode = null)
    {
        // Requires a CET user with a non-empty lot; a null lotCode accepts any lot, otherwise the
        // lots must match ignoring case, so "ab" matches "AB".
        if (_current?.Role != "CET") return false;
        if (string.IsNullOrEmpty(_current.Lot)) return false;
        if (lotCode != null &&
            !string.Equals(_current.Lot, lotCode, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public static bool CanApproveStr() => _current?.Role == "STR";

    public static bool CanPublishIndice() => _current?.Role == "SYN";

    public static bool CanArchive() => _current?.Role == "SYN";

    public static bool CanAccessField()
    {
        // Mode Cloud : l'accès au terrain est gouverné par le rôle projet cloud
        // (prioritaire sur le profil local, qui est non déterministe en Cloud).
        if (CloudSession.IsCloudProject)
            return !string.IsNullOrWhiteSpace(CloudSession.MyRole);
        var role = _current?.Role;
        return role is "SYN" or "SITE";
    }

    public static bool CanConfigSettings()
    {
        // Paramètres Horloge : Cloud → chef de projet (rôle cloud SYN). Local → SYN.
        if (CloudSession.IsCloudProject) return CloudSession.IsSyn;
        return _current?.Role == "SYN";
    }

    public static bool CanExport()
    {
        var role = _current?.Role;
        return role is "SYN" or "CET" or "STR" or "MOE";
    }

    public static bool CanViewDashboard()
    {
        var role = _current?.Role;
        return role is "SYN" or "CET" or "STR" or "MOE";
    }

    public static bool CanSynSetStatus() => _current?.Role == "SYN";

    /// <summary>
    /// Same rule as CanEditCetComment called without a lot code.
    /// </summary>
    public static bool CanWriteLotComment() =>
        _current?.Role == "CET" && !string.IsNullOrEmpty(_current.Lot);

    public static bool CanReadLotComments() => _current?.Role == "SYN";

    public static bool IsLoggedIn() => _current != null;

    public static string ComputeInitials(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "?";
        // Only spaces split the name, so tabs stay inside a part.
        var parts = fullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // "marie" gives "MA", and a one-letter word such as "x" gives "X" because Math.Min caps
        // the length.
        if (parts.Length == 1)
            return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        // First letter of the first and last words: "jean pierre dupont" gives "JD".
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }

    public static string GetCurrentUserInitials()
    {
        if (_current == null) return "?";
        // Stored initials win; otherwise they are computed from Name, then Id, then "?".
        if (string.IsNullOrEmpty(_current.Initials))
            return ComputeInitials(_current.Name ?? _current.Id ?? "?");
        return _current.Initials;
    }

    /// <summary>
    /// With no user set, this returns "SYN".
    /// </summary>
    public static string GetCurrentUserId() => _current?.Id ?? "SYN";
}
