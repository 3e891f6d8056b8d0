using System;
using Newtonsoft.Json.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud
{
    /// <summary>Parsers for the member-site account endpoints — pure JSON adapters.</summary>
    public static class AccountOverviewJson
    {
        /// <summary>
        /// Reads the account overview payload: the report flag and one entry per product with
        /// its organisation, role, access and visible members.
        /// </summary>
        public static AccountOverview Parse(JObject? o)
        {
            // A null object or a missing or non-boolean flag gives ReportAccess false and no
            // products.
            var result = new AccountOverview { ReportAccess = (bool?)o?["reportAccess"] == true };
            if (o?["products"] is not JArray products) return result;
            foreach (var raw in products)
            {
                // Entries that are not objects are skipped rather than failing the whole overview.
                if (raw is not JObject p) continue;
                var org = p["org"] as JObject;
                var item = new AccountProduct
                {
                    Product = (string?)p["product"] ?? string.Empty,
                    OrgId = (string?)org?["id"],   // null → no org of its own for this product
                    OrgName = (string?)org?["name"] ?? string.Empty,
                    OrgLogoUrl = (string?)org?["logoUrl"],
                    MyRole = (string?)p["myRole"],
                    CanManage = (bool?)p["canManage"] == true,
                    Access = (bool?)p["access"] == true,
                    MemberCount = (int?)p["memberCount"] ?? 0,
                    ProjectCount = (int?)p["projectCount"]
                };
                // This assumes each member entry is an object; indexing a non-object token here
                // throws.
                if (p["members"] is JArray ms)   // absent = no visible member list
                    foreach (var m in ms)
                        item.Members.Add(new AccountMember
                        {
                            Name = (string?)m["name"] ?? string.Empty,   // "" → initials placeholder
                            AvatarUrl = (string?)m["avatarUrl"],
                            Role = (string?)m["role"] ?? string.Empty,
                            Pending = (bool?)m["pending"] == true,
                            IsMe = (bool?)m["isMe"] == true
                        });
                result.Products.Add(item);
            }
            return result;
        }
    }

    /// <summary>One approved release: its number, Revit version, changelog and dates.</summary>
    public sealed class ApprovedVersionEntry
    {
        public int Number { get; set; }
        public string RevitVersion { get; set; } = string.Empty;
        public string Changelog { get; set; } = string.Empty;
        public DateTime? SubmittedAt { get; set; }
        public DateTime? DecidedAt { get; set; }
    }
}
