/*
 * Plain data shapes for check-ins, daily totals, notifications and workspace records such as
 * organizations, companies, status definitions, projects, subprojects and members, all immutable
 * through init-only properties. A check-in splits its data into a nested CheckInSystemValues
 * object for the fixed fields and a name-keyed dictionary for custom fields. CheckIn exposes
 * WorkDate and Hours as read-only shortcuts into that nested object. The only logic is
 * SqmRole.LabelKey, which normalises a raw role string such as SqmMember.Role into a resource key.
 */
using System;
using System.Collections.Generic;

namespace Production.Models
{
    // One snapshot attached to a check-in.
    public sealed class CheckInShot
    {
        public Guid Id { get; init; }
        /// <summary>
        /// Nullable, unlike Label, so a shot may have no key.
        /// </summary>
        public string? Key { get; init; }
        public CheckInShotKind Kind { get; init; }
        public string Label { get; init; } = null!;
    }

    // The well-known system fields of a check-in, as one nested value object.
    public sealed class CheckInSystemValues
    {
        /// <summary>
        /// Every field is nullable, so an unset value stays distinct from zero hours or zero
        /// progress.
        /// </summary>
        public DateTime? WorkDate { get; init; }
        public string? WorkKindCode { get; init; }
        public double? Hours { get; init; }
        public int? Progress { get; init; }

        /// <summary>
        /// A raw string, not one of the topic status enums.
        /// </summary>
        public string? Status { get; init; }
    }

    // Typed check-in, tied to the schema version it was written against.
    public sealed class CheckIn
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        public Guid MemberId { get; init; }
        public Guid SchemaId { get; init; }
        public int SchemaVersion { get; init; }

        // The well-known system fields, nested.
        public CheckInSystemValues System { get; init; } = new();

        /// <summary>
        /// Returns default(DateTime), which is 0001-01-01, when System or its WorkDate is null, so
        /// a missing date cannot be told apart from that value.
        /// </summary>
        public DateTime WorkDate => System?.WorkDate ?? default;
        /// <summary>
        /// Falls back to 0 when System or Hours is null. For example, a check-in whose System.Hours
        /// is null adds 0 to a sum of Hours.
        /// </summary>
        public double Hours => System?.Hours ?? 0;

        // Every custom field, keyed by field name.
        public IReadOnlyDictionary<string, object?> Values { get; init; }
            = new Dictionary<string, object?>();

        public DateTimeOffset CreatedAt { get; init; }

        public bool Idempotent { get; init; }
    }

    // A new check-in. `ClientId` is the locally generated dedup key.
    public sealed class CheckInDraft
    {
        public Guid ClientId { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        public Guid MemberId { get; init; }
        public Guid SchemaId { get; init; }
        public int SchemaVersion { get; init; }

        // Nested well-known system fields; see CheckInSystemValues.
        public CheckInSystemValues System { get; init; } = new();
        /// <summary>
        /// Defaults to an empty dictionary. The values are untyped objects, so their runtime types
        /// depend entirely on whoever fills the dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, object?> Values { get; init; }
            = new Dictionary<string, object?>();

        // Context snapshot.
        public string? RevitModel { get; init; }
        public string? RevitVersion { get; init; }
    }

    public sealed class TodayTotals
    {
        public int Count { get; init; }
        /// <summary>
        /// A double, so fractional hours are kept rather than rounded to the Count-style integer.
        /// </summary>
        public double Hours { get; init; }
    }

    public sealed class ProductionNotification
    {
        public Guid Id { get; init; }              // notification id
        public Guid ActorId { get; init; }         // who caused it
        public string ActorName { get; init; } = null!;
        public string? ActorInitials { get; init; }
        public string? ActorAvatarUrl { get; init; }
        public Guid TopicId { get; init; }
        public string TopicRef { get; init; } = null!;
        public ProductionNotificationKind Kind { get; init; }
        /// <summary>
        /// An optional string that this type never interprets.
        /// </summary>
        public string? Payload { get; init; }
        public DateTimeOffset OccurredAt { get; init; }
        public bool IsUnread { get; init; }

        public Guid ProjectId { get; init; }
        /// <summary>
        /// Both ids are non-nullable, so a notification built without them carries Guid.Empty.
        /// </summary>
        public Guid SessionId { get; init; }
    }

    // Organization summary for the org list.
    public sealed class SqmOrgSummary
    {
        public Guid OrgId { get; init; }
        public string Name { get; init; } = null!;
        public string KindKey { get; init; } = null!;
        public int MemberCount { get; init; }
        public int ProjectCount { get; init; }
        /// <summary>
        /// Optional, and nothing here derives it from Name.
        /// </summary>
        public string? Initials { get; init; }
    }

    public sealed class SqmCompany
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public string Name { get; init; } = null!;
        public string Color { get; init; } = null!;
        public int SortOrder { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
    }

    // A workflow status definition, optionally per company.
    public sealed class SqmStatusDef
    {
        public Guid OrgId { get; init; }
        public Guid? CompanyId { get; init; }          // NULL = org-wide
        public string Key { get; init; } = null!;
        public string Label { get; init; } = null!;
        public string Color { get; init; } = null!;
        public string Category { get; init; } = null!;
        public int SortOrder { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
    }

    // A hierarchical project. `ParentId == null` = root project.
    public sealed class SqmProject
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public Guid CompanyId { get; init; }
        public Guid? ParentId { get; init; }            // null for roots
        public string Name { get; init; } = null!;
        public string RefCode { get; init; } = null!;
        public string StatusKey { get; init; } = null!;
        /// <summary>
        /// A plain int with no range check in this type.
        /// </summary>
        public int Progress { get; init; }
        public string? Phase { get; init; }
        public string? Discipline { get; init; }
        public DateTime? DueDate { get; init; }
        public bool Archived { get; init; }
        public DateTimeOffset UpdatedAt { get; init; }

        public string? CompanyName { get; init; }
        public int ModelCount { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a project with no team ids has zero entries rather than
        /// null.
        /// </summary>
        public Guid[] TeamIds { get; init; } = Array.Empty<Guid>();
    }

    public sealed class SqmSubproject
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        public string Name { get; init; } = null!;
        public string StatusKey { get; init; } = null!;
        public int Progress { get; init; }
        public DateTime? DueDate { get; init; }
        public int SortOrder { get; init; }
    }

    // A workspace member; Role is the raw role string.
    public sealed class SqmMember
    {
        public Guid UserId { get; init; }
        public Guid OrgId { get; init; }
        public string Role { get; init; } = null!;
        public string DisplayName { get; init; } = null!;
        public string? Initials { get; init; }
        public string? AvatarUrl { get; init; }
        public string? JobTitle { get; init; }
    }

    // The caller's own member row plus every workspace member.
    public sealed class SqmOrgRoster
    {
        /// <summary>
        /// Null when the caller has no member row, and Members defaults to an empty array.
        /// </summary>
        public SqmMember? Current { get; init; }
        public IReadOnlyList<SqmMember> Members { get; init; } = Array.Empty<SqmMember>();
    }

    // Resolves a role string into its localization key.
    public static class SqmRole
    {
        /// <summary>
        /// Trims and lower-cases with the invariant culture before matching, so " Admin " gives
        /// "SqmRole_Admin". Any unmatched role returns an empty string rather than a key.
        /// </summary>
        public static string LabelKey(string role)
        {
            // IsNullOrWhiteSpace also covers null, so the Trim below never runs on a null role.
            if (string.IsNullOrWhiteSpace(role)) return string.Empty;
            return role.Trim().ToLowerInvariant() switch
            {
                "admin" => "SqmRole_Admin",
                "manager" => "SqmRole_Manager",
                "modeleur" => "SqmRole_Modeleur",
                _ => string.Empty
            };
        }
    }
}
