using System;
using System.Collections.Generic;
using Production.Models;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// What the import's entry point shows and how it reacts - pure CLR, so the rules are testable without a WPF
/// dispatcher, a session, a role lookup or an archive on disk. The button is disabled rather than hidden, and a
/// dropped folder is skipped silently.
/// </summary>
public static class ImportEntryRules {
    /// <summary>
    /// The first of the dropped paths that is a BCF file, or null. Folders and every other file are skipped without
    /// comment.
    /// </summary>
    public static string? PickDropped(IEnumerable<string>? paths) {
        if (paths is null) return null;
        foreach (var p in paths) {
            // Null entries are skipped rather than thrown on; the first match in drop order wins.
            if (p is not null && HasBcfExtension(p)) return p;
        }
        return null;
    }
    /// <summary>
    /// Whether the path names a BCF container, by its extension alone (case-insensitive, as Windows is).
    /// </summary>
    public static bool HasBcfExtension(string path) {
        // The last dot anywhere in the path counts, so a dotted folder with an extension-less file
        // is judged by the folder's tail, which will not match.
        int dot = path.LastIndexOf('.');
        if (dot < 0) return false;
        string ext = path[dot..];
        return ext.Equals(".bcf", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".bcfzip", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Whether a file may be chosen: no known refusal, and nothing being created or read already. A parameter
    /// rather than the view's own flag, so the predicate stays testable.
    /// </summary>
    public static bool CanChooseFile(string? refusalKey, bool isCreating, bool isReadingFile)
        => refusalKey is null && !isCreating && !isReadingFile;

    /// <summary>
    /// Whether the button does anything: a Revit session is current, no import is running, the member may run one
    /// and the role is known.
    /// </summary>
    public static bool CanImportIntoSession(bool hasSession, bool importRunning,
        string? refusalKey, bool roleKnown) =>
        hasSession && !importRunning && refusalKey is null && roleKnown;
    /// <summary>
    /// Why the import is unavailable, or what it does: nothing until the role is certain, then the refusal, the
    /// running line, or the button's own tip.
    /// </summary>
    public static string? TooltipKey(string? refusalKey, bool importRunning, bool roleKnown) {
        // Null while the role is unknown, so no refusal flashes before the lookup ends.
        if (!roleKnown) return null;
        if (refusalKey is not null) return refusalKey;
        return importRunning ? nameof(Relay.Language.Import_Running) : nameof(Relay.Language.Import_IntoSessionTip);
    }
    /// <summary>
    /// The role that reaches the engine, or null. The roster's organisation must be known and the same as the
    /// session's, and the roster's user known and the same as the signed-in one; an empty id never proves sameness.
    /// </summary>
    public static string? RoleToUse(string? role, Guid rosterOrgId, Guid sessionOrgId,
                                    Guid rosterUserId, Guid signedInUserId) {
        if (role is null) return null;
        // An empty id on either side refuses, so two unknown organisations are never treated as
        // equal.
        if (rosterOrgId == Guid.Empty || sessionOrgId == Guid.Empty || rosterOrgId != sessionOrgId) return null;
        if (rosterUserId == Guid.Empty || signedInUserId == Guid.Empty || rosterUserId != signedInUserId) return null;
        return role;
    }
    /// <summary>Whether a file already chosen still engages the project that named it. Every access input has to hold at once:
    /// the judgement settled, the refusal clear, both organisations known, and the two still the same organisation.</summary>
    public static bool MayCarryFile(bool accessKnown, string? refusalKey,
                                    Guid judgedOrgId, Guid projectOrgId)
        => accessKnown && refusalKey is null && judgedOrgId != Guid.Empty
           && projectOrgId != Guid.Empty && judgedOrgId == projectOrgId;
    /// <summary>Whether the button will take a drop: only a file drop, and only when a file could be chosen now.</summary>
    public static bool CanAcceptDrop(bool canChooseFile, bool isFileDrop)
        => canChooseFile && isFileDrop;
}
