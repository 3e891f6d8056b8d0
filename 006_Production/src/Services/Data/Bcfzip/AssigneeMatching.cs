using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data.Bcfzip;

/// <summary>Finds the organisation member a file's AssignedTo names.</summary>
public static class AssigneeMatching
{
    /// <summary>
    /// The one member whose display name (or user id) is the file value, compared without case
    /// and surrounding blanks; null when none or more than one is.
    /// </summary>
    public static SqmMember? Match(string? fileValue, IReadOnlyList<SqmMember>? directory)
    {
        var value = fileValue?.Trim();
        if (string.IsNullOrEmpty(value) || directory == null) return null;
        if (Guid.TryParse(value, out var id))
            return directory.FirstOrDefault(m => m != null && m.UserId == id);
        var found = directory.Where(m => m != null && string.Equals(m.DisplayName?.Trim(), value, StringComparison.OrdinalIgnoreCase))
            .GroupBy(m => m.UserId).ToList();
        return found.Count == 1 ? found[0].First() : null;
    }
}
