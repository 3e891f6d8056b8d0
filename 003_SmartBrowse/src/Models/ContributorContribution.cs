namespace SmartBrowse.Models;

/// <summary>One family a contributor published.</summary>
public sealed class ContributorContribution
{
}
