using System;

namespace SmartBrowse.Models.Cloud;

// Scope of a community-metadata call: an explicit scope wins, otherwise a
// manufacturer id selects the manufacturer scope.
public static class FamilyScope
{
    public const string Community = "community";
    public const string Manufacturer = "manufacturer";

    /// <summary>
    /// Example: scope " Manufacturer " resolves to "manufacturer"; scope "other" with
    /// manufacturerId "m1" resolves to "manufacturer"; null scope with an empty id resolves to
    /// "community".
    /// </summary>
    public static string Resolve(string? scope, string? manufacturerId)
    {
        var s = (scope ?? string.Empty).Trim().ToLowerInvariant();
        if (s == Community || s == Manufacturer) return s;
        return string.IsNullOrEmpty(manufacturerId) ? Community : Manufacturer;
    }
}
