/*
 * Mutable data holder for a project creation: the five strings stay null until set, while both
 * lists start empty.
 */
using System.Collections.Generic;

namespace SynthesisCockpit.Models.Auth;

/// <summary>What the new-project dialog collects for a project creation.</summary>
public class CreateProjectRequest
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string OpnPath { get; set; }
    public string WorksetName { get; set; }
    public string SynCompany { get; set; }
    /// <summary>
    /// Starting empty lets callers add users or lots without a null check.
    /// </summary>
    public List<UserProfile> Users { get; set; } = new();
    public List<LotEntry> Lots { get; set; } = new();
}
