/*
 * Mutable contributor profile for display, combining identity, team and top-contributor flags,
 * rating and publication figures, and a contribution list that starts empty.
 */
namespace SmartBrowse.Models;

public sealed class ContributorProfile
{
    public string Name { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public bool IsTeamMember { get; set; }
    public bool IsTopContributor { get; set; }
    public double RatingAverage { get; set; }
    public int PublicationCount { get; set; }
    public List<ContributorContribution> Contributions { get; set; } = new();
}
