/*
 * Finds who authored a Revit element, matches a Revit username to a member of the opening model,
 * and stores a member's Revit username in the opening file. ResolveNativeAuthor tries the
 * worksharing owner, then the last editor, then the local Revit user. MapToMember matches by
 * stored Revit username and falls back to the signed-in session's email. PersistBinding writes
 * that pairing so later direct matches succeed. Failures are logged and give null or no write.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Auth;

namespace SynthesisCockpit.Services.Integrity;

public static class SentinelIdentityService
{
    public static string? ResolveNativeAuthor(Document? doc, ElementId? id)
    {
        try
        {
            // Tooltip info exists only for workshared documents with a valid id. A non-blank owner
            // takes precedence over the last editor.
            if (doc != null && doc.IsWorkshared && id != null && id != ElementId.InvalidElementId)
            {
                var info = WorksharingUtils.GetWorksharingTooltipInfo(doc, id);
                var authored = !string.IsNullOrWhiteSpace(info?.Owner)
                    ? info!.Owner
                    : info?.LastChangedBy;

                if (!string.IsNullOrWhiteSpace(authored))
                    return authored;
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
        }
        catch (Exception ex)
        {
            LogService.Warning("SentinelIdentityService.ResolveNativeAuthor: {Message}", ex.Message);
        }

        // This fallback returns the running session's user, who need not be the element's author.
        try { return doc?.Application?.Username; } catch { return null; }
    }

    public static UserProfile? MapToMember(OpeningModel? model, string? revitUsername, Document? doc)
    {
        try
        {
            if (model?.Users == null || string.IsNullOrWhiteSpace(revitUsername))
                return null;

            // Members with no stored Revit username are skipped, and matching ignores case.
            var direct = model.Users.FirstOrDefault(u =>
                !string.IsNullOrEmpty(u.RevitUsername) &&
                string.Equals(u.RevitUsername, revitUsername, StringComparison.OrdinalIgnoreCase));
            if (direct != null)
                return direct;

            var active = doc?.Application?.Username;
            // The email fallback applies only when the username is the active session's own,
            // because only then does the session email belong to that Revit user.
            if (SessionContext.IsAuthenticated &&
                string.Equals(revitUsername, active, StringComparison.OrdinalIgnoreCase))
            {
                var email = SessionContext.CurrentUser?.Email;
                if (!string.IsNullOrEmpty(email))
                    return model.Users.FirstOrDefault(u =>
                        string.Equals(u.DalrebexUsername, email, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex)
        {
            LogService.Warning("SentinelIdentityService.MapToMember: {Message}", ex.Message);
        }
        return null;
    }

    public static void PersistBinding(string? opnPath, OpeningModel? model, string? revitUsername)
    {
        try
        {
            if (model == null || string.IsNullOrEmpty(opnPath) || string.IsNullOrWhiteSpace(revitUsername))
                return;

            var email = SessionContext.CurrentUser?.Email;
            if (string.IsNullOrEmpty(email))
                return;

            var member = model.Users?.FirstOrDefault(u =>
                string.Equals(u.DalrebexUsername, email, StringComparison.OrdinalIgnoreCase));
            if (member == null)
                return;

            // This comparison is ordinal, so a difference in letter case alone still triggers a
            // save, whereas MapToMember ignores case.
            if (string.Equals(member.RevitUsername, revitUsername, StringComparison.Ordinal))
                return;

            // The member is looked up again on the model passed to the callback, rather than
            // reusing member.
            OpnService.TrySaveTargeted(opnPath, model, m =>
            {
                var target = m.Users?.FirstOrDefault(u =>
                    string.Equals(u.DalrebexUsername, email, StringComparison.OrdinalIgnoreCase));
                if (target != null)
                    target.RevitUsername = revitUsername;
            });

            LogService.Info("SentinelIdentityService: binding ELTELOR↔Revit persisté — {Email} ↔ {RevitUser}",
                email, revitUsername);
        }
        catch (OpnWriteProtectedException)
        {
            LogService.Info("SentinelIdentityService: binding non persisté (protection d'écriture active).");
        }
        catch (Exception ex)
        {
            LogService.Warning("SentinelIdentityService.PersistBinding: {Message}", ex.Message);
        }
    }
}
