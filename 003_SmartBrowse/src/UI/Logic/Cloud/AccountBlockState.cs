using System;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud
{
    /// <summary>Which block state a product wears on the Account page.</summary>
    public enum AccountBlockKind { Team, Projects, NoAccess }

    /// <summary>What one product's block shows — computed once per product.</summary>
    public sealed class AccountBlockState
    {
        /// <summary>Team block vs. project teaser vs. "no access". Synthesis alone can be Projects.</summary>
        public AccountBlockKind Kind { get; set; }

        /// <summary>Localization key of the rank word ("Account_RoleOwner" …) in Team mode; null otherwise.</summary>
        public string? RoleKey { get; set; }

        /// <summary>Team block muted: the account has no access to the product.</summary>
        public bool IsInactive { get; set; }

        /// <summary>"Manage" is offered when the member may manage the organisation.</summary>
        public bool ShowManage { get; set; }

        /// <summary>Member-site organisation path the Manage action opens.</summary>
        public string ManagePath { get; set; } = string.Empty;

        /// <summary>Members beyond the returned avatars, for the "+N" bubble.</summary>
        public int MoreCount { get; set; }
        /// <summary>
        /// Derived from MoreCount, which the rules never let go below zero.
        /// </summary>
        public bool HasMore => MoreCount > 0;

        /// <summary>Projects teaser count (Synthesis without a team).</summary>
        public int ProjectCount { get; set; }

        /// <summary>Localization key of the no-access phrase; null outside NoAccess.</summary>
        public string? NoAccessKey { get; set; }
    }

    /// <summary>
    /// Pure fact logic for the Account page's product blocks: which of the three block states a
    /// product wears, which rank word a membership shows, and the default profile name.
    /// No brushes or loaders — that mapping layer belongs to the ViewModels.
    /// </summary>
    public static class AccountBlockRules
    {
        /// <summary>The product slugs read off the server payload.</summary>
        public const string Library = "smart-browse";
        /// <summary>
        /// These values are compared with the product ids parsed from the payload, so they must
        /// match the server exactly.
        /// </summary>
        public const string Synthesis = "synthesis-cockpit";
        public const string Production = "squad-manager";
        public const string Report = "report";

        /// <summary>The member-site segment a product's organisation side lives under (…/organisation/library …).</summary>
        public static string WebSegment(string product) => product switch
        {
            Library => "library",
            Synthesis => "synthesis",
            Production => "production",
            _ => Report
        };

        /// <summary>Localization key of the rank word for a server role; any other role reads as contributor.</summary>
        public static string RoleKeyOf(string? role) => role switch
        {
            "owner" => "Account_RoleOwner",
            "admin" => "Account_RoleManager",
            "viewer" => "Account_RoleViewer",
            _ => "Account_RoleContributor"
        };

        public static AccountBlockState For(AccountProduct p)
        {
            // ManagePath is set for every block, even non-Team ones; only ShowManage decides
            // whether it is offered.
            var s = new AccountBlockState { ManagePath = "/app/organisation/" + WebSegment(p.Product) };
            // A product with no org id has no team: it becomes either the Synthesis projects
            // teaser or a no-access line.
            if (string.IsNullOrEmpty(p.OrgId))
            {
                // A null project count counts as zero, so only Synthesis with at least one invited
                // project gets the teaser.
                if (p.Product == Synthesis && (p.ProjectCount ?? 0) > 0)
                {
                    s.Kind = AccountBlockKind.Projects;
                    s.ProjectCount = p.ProjectCount ?? 0;
                }
                else
                {
                    s.Kind = AccountBlockKind.NoAccess;
                    // Synthesis gets its own wording because it can have projects without a team.
                    s.NoAccessKey = p.Product == Synthesis ? "Account_NoSynthesisTeam" : "Account_NoAccessProduct";
                }
                return s;
            }
            s.Kind = AccountBlockKind.Team;
            s.RoleKey = RoleKeyOf(p.MyRole);
            // A team block remains a team block without access; it is only shown muted.
            s.IsInactive = !p.Access;
            s.ShowManage = p.CanManage;
            // With 12 members and 8 avatars the bubble reads +4; a list longer than the count
            // gives 0, not a negative.
            s.MoreCount = Math.Max(0, p.MemberCount - p.Members.Count);
            return s;
        }

        /// <summary>
        /// Access fact for a suite-footer product: null without an overview, the report flag for
        /// the mobile app, otherwise the product's access in the overview (false when absent).
        /// </summary>
        public static bool? SuiteAccess(AccountOverview? o, string product)
        {
            if (o == null) return null;
            if (product == Report) return o.ReportAccess;
            // A product missing from the overview reads as no access (false), not unknown (null).
            return o.Products.FirstOrDefault(p => p.Product == product)?.Access ?? false;
        }

        /// <summary>
        /// Default display name for the editable profile field: this account's member name from
        /// the overview when present, else the session display name when it is not an email,
        /// else the email prefix with its first character capitalised.
        /// </summary>
        public static string ProfileName(AccountOverview? o, string? sessionName, string? email)
        {
            // Members with a blank name are skipped, so a nameless "me" entry falls through to the
            // session name.
            var me = o?.Products.SelectMany(p => p.Members).FirstOrDefault(m => m.IsMe && !string.IsNullOrWhiteSpace(m.Name));
            if (me != null) return me.Name;
            var clue = (sessionName ?? string.Empty).Trim();
            // A session name holding "@" is an email, and its local part is used instead.
            if (clue.Length > 0 && !clue.Contains("@")) return clue;
            var src = clue.Contains("@") ? clue : (email ?? string.Empty);
            var local = src.Split('@')[0].Trim();
            // Only the first letter is raised, e.g. "jane.doe@…" gives "Jane.doe"; an empty local
            // part gives "".
            return local.Length == 0 ? string.Empty : char.ToUpperInvariant(local[0]) + local[1..];
        }

        /// <summary>Two-letter avatar substrate, e.g. "JD" (first+last initial; single-word name → that letter; empty → "?").</summary>
        public static string Initials(string? name)
        {
            // Only spaces split the name; tabs and other whitespace stay inside a part.
            var parts = (name ?? string.Empty).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            var first = char.ToUpperInvariant(parts[0][0]).ToString();
            // Middle names are skipped: "Ana Maria Lopez" gives "AL".
            return parts.Length > 1 ? first + char.ToUpperInvariant(parts[^1][0]) : first;
        }
    }
}
