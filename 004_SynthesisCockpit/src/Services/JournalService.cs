using System;
using System.Collections.Generic;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Authority;

namespace SynthesisCockpit.Services;

/// <summary>Entries of the .opn journal (the model's <see cref="OpeningModel.Journal"/>).</summary>
public static class JournalService
{
    /// <summary>Appends a user action (OPN_OPENED, OPN_SAVED…) by the current user.</summary>
    public static void Record(OpeningModel model, string action)
    {
        if (model == null) return;
        model.Journal ??= new List<JournalEntry>();
        var user = PermissionService.CurrentUser;
        model.Journal.Add(new JournalEntry
        {
            Timestamp = DateTime.UtcNow,
            UserId = RoleResolver.CurrentUserId(),
            UserDisplayName = user?.Name ?? SessionContext.CurrentUser?.DisplayName,
            UserInitials = PermissionService.GetCurrentUserInitials(),
            Category = "opn",
            Action = action,
        });
    }

    /// <summary>An entry written by the plug-in itself (sentinel, quarantine…).</summary>
    public static JournalEntry BuildSystemEntry(string action, string target, Dictionary<string, object>? details)
        => new JournalEntry
        {
            Timestamp = DateTime.UtcNow,
            UserId = RoleResolver.CurrentUserId(),
            Category = "system",
            Action = action,
            Target = target,
            Details = details,
        };
}
