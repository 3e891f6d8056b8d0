using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>Account overview snapshot for the Library sidebar's product chips.</summary>
public sealed class AccountOverview
{
    /// <summary>Session can read reporting surfaces.</summary>
    public bool ReportAccess { get; set; }

    /// <summary>
    /// Each entry drives one sidebar chip.
    /// </summary>
    public List<AccountProduct> Products { get; set; } = new();
}
