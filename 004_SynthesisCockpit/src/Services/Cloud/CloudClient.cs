/*
 * Maps JSON rows received from the server into plain C# objects, and wraps call outcomes in a
 * result type. Each record class exposes a static From(JObject) that returns null for a null
 * input. Otherwise it reads the keys one by one with Newtonsoft explicit casts, so a missing key
 * leaves the field null or a chosen default. ScProjectBundle and ScMyProjects only group these
 * records. The one shared state is the static ScEvent.FieldLabel hook, which DetailText consults
 * for every event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Outcome of a cloud call: Ok separates success from failure, Status carries a status code and
    /// Value the payload; setters are private, so only the three factories below build instances.
    /// </summary>
    internal sealed class ScResult<T>
    {
        public bool Ok { get; private set; }
        public string Error { get; private set; }
        public int Status { get; private set; }
        public T Value { get; private set; }

        /// <summary>
        /// Success defaults Status to 200 when the caller passes none, and Error stays null.
        /// </summary>
        public static ScResult<T> Success(T value, int status = 200)
            => new ScResult<T> { Ok = true, Value = value, Status = status };
        /// <summary>
        /// Failure without a value; a null message becomes "unknown", so Error is never null on
        /// failure, and Status defaults to 0 when no code is given.
        /// </summary>
        public static ScResult<T> Fail(string error, int status = 0)
            => new ScResult<T> { Ok = false, Error = error ?? "unknown", Status = status };
        /// <summary>
        /// Failure that still carries a Value, for callers needing data alongside the error; the
        /// same "unknown" substitution applies.
        /// </summary>
        public static ScResult<T> FailWith(string error, int status, T value)
            => new ScResult<T> { Ok = false, Error = error ?? "unknown", Status = status, Value = value };
    }

    /// <summary>
    /// Project row; Settings keeps the raw settings object, so extra fields such as revitVersion
    /// and address are read on demand by the properties below.
    /// </summary>
    internal sealed class ScProject
    {
        public string Id { get; set; }
        public string OrgId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Status { get; set; }
        public DateTime? CreatedAt { get; set; }
        public JObject Settings { get; set; }

        /// <summary>
        /// Version de Revit du projet (Settings.revitVersion) ; null quand le champ manque.
        /// </summary>
        public string RevitVersion
        {
            get
            {
                var s = Settings?["revitVersion"];
                // Any non-string token yields null rather than a converted value, so revitVersion
                // stored as the JSON number 25 returns null.
                if (s == null || s.Type != JTokenType.String) return null;
                return (string)s;
            }
        }

        /// <summary>
        /// Adresse du projet (Settings.address). null quand le champ manque ou est vide.
        /// </summary>
        public string Address
        {
            get
            {
                var token = Settings?["address"];
                string s = token != null && token.Type == JTokenType.String ? (string)token : null;
                // Whitespace-only values count as missing; other values are trimmed, so " A1 "
                // comes back as "A1".
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
        }

        /// <summary>
        /// The settings entry survives only if it is a JSON object; any other type leaves Settings
        /// null, which the properties above treat as missing fields.
        /// </summary>
        public static ScProject From(JObject j)
        {
            if (j == null) return null;
            return new ScProject
            {
                Id = (string)j["id"],
                OrgId = (string)j["org_id"],
                Name = (string)j["name"],
                Code = (string)j["code"],
                Status = (string)j["status"],
                CreatedAt = (DateTime?)j["created_at"],
                Settings = j["settings"] as JObject
            };
        }
    }

    /// <summary>
    /// Aggregate of the caller's projects with side data; every dictionary here compares keys with
    /// OrdinalIgnoreCase, so lookups ignore letter case.
    /// </summary>
    internal sealed class ScMyProjects
    {
        public List<ScProject> Projects = new List<ScProject>();
        /// <summary>
        /// One entry per key: Add with a key already present throws, while the indexer overwrites
        /// the earlier entry.
        /// </summary>
        public Dictionary<string, ScMembership> MembershipByProject
            = new Dictionary<string, ScMembership>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// URL de couverture par projet.
        /// </summary>
        public Dictionary<string, string> CoverUrls
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Activité la plus récente par projet.</summary>
        public Dictionary<string, DateTime> LastActivityAt
            = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lot row with public fields; From reads id, code, name and color and leaves absent keys null.
    /// </summary>
    internal sealed class ScLot
    {
        public string Id; public string Code; public string Name; public string Color;

        public static ScLot From(JObject j)
        {
            if (j == null) return null;
            return new ScLot
            {
                Id = (string)j["id"],
                Code = (string)j["code"],
                Name = (string)j["name"],
                Color = (string)j["color"]
            };
        }
    }

    internal sealed class ScMembership
    {
        public string Role;
        public string LotCode;

        /// <summary>
        /// Reads the camelCase key lotCode, while ScMember reads lot_code, so a row shaped for one
        /// class leaves LotCode null in the other.
        /// </summary>
        public static ScMembership From(JObject j)
        {
            if (j == null) return null;
            return new ScMembership
            {
                Role = (string)j["role"],
                LotCode = (string)j["lotCode"]
            };
        }
    }

    internal sealed class ScMember
    {
        public string Id;
        public string UserId;
        public string Email;
        public string Role;
        public string LotCode;
        public string Status;
        public DateTime? CreatedAt;
        public string DisplayName;
        public string AvatarUrl;

        /// <summary>
        /// Mixes snake_case keys with camelCase displayName and avatarUrl; each absent key leaves
        /// its field null.
        /// </summary>
        public static ScMember From(JObject j)
        {
            if (j == null) return null;
            return new ScMember
            {
                Id = (string)j["id"],
                UserId = (string)j["user_id"],
                Email = (string)j["email"],
                Role = (string)j["role"],
                LotCode = (string)j["lot_code"],
                Status = (string)j["status"],
                CreatedAt = (DateTime?)j["created_at"],
                DisplayName = (string)j["displayName"],
                AvatarUrl = (string)j["avatarUrl"]
            };
        }
    }

    /// <summary>
    /// Groups one project with its lots and the caller's membership; it has no factory, and its
    /// fields start null.
    /// </summary>
    internal sealed class ScProjectBundle
    {
        public ScProject Project;
        public List<ScLot> Lots;
        public ScMembership MyMembership;   // le rôle du caller dans CE projet
    }

    /// <summary>
    /// Miroir de la ligne `reservation` du serveur. Les statuts be/syn/str sont tous lus.
    /// </summary>
    internal sealed class ScReservation
    {
        public string Id;
        public string ProjectId;
        public string Number;
        public string LotCode;
        public string Level;
        public string HostType;
        public string HostName;
        public JObject Geometry;
        public string AuthorDocId;
        public string AuthorDocTitle;   // nom du .rvt auteur
        public string RevitUniqueId;
        /// <summary>
        /// Nullable: stays null when the row has no revit_element_id.
        /// </summary>
        public long? RevitElementId;
        public string BeStatus, SynStatus, StrStatus;
        public bool IsLocked;
        public string SentinelSeverity;
        public string SnapshotKey;
        public long Version;
        public string CreatedBy, UpdatedBy;
        public DateTime? CreatedAt, UpdatedAt;
        public string SynDecidedBy;
        public string StrDecidedBy;
        public DateTime? SynDecidedAt;
        public DateTime? StrDecidedAt;

        /// <summary>
        /// IsLocked and Version are the only fields with defaults: a missing or null is_locked
        /// gives false, and a missing version gives 1 rather than 0. Geometry is kept only when it
        /// is a JSON object.
        /// </summary>
        public static ScReservation From(JObject j)
        {
            if (j == null) return null;
            return new ScReservation
            {
                Id = (string)j["id"],
                ProjectId = (string)j["project_id"],
                Number = (string)j["number"],
                LotCode = (string)j["lot_code"],
                Level = (string)j["level"],
                HostType = (string)j["host_type"],
                HostName = (string)j["host_name"],
                Geometry = j["geometry"] as JObject,
                AuthorDocId = (string)j["author_doc_id"],
                AuthorDocTitle = (string)j["author_doc_title"],
                RevitUniqueId = (string)j["revit_unique_id"],
                RevitElementId = (long?)j["revit_element_id"],
                BeStatus = (string)j["be_status"],
                SynStatus = (string)j["syn_status"],
                StrStatus = (string)j["str_status"],
                IsLocked = (bool?)j["is_locked"] ?? false,
                SentinelSeverity = (string)j["sentinel_severity"],
                SnapshotKey = (string)j["snapshot_key"],
                Version = (long?)j["version"] ?? 1,
                CreatedBy = (string)j["created_by"],
                CreatedAt = (DateTime?)j["created_at"],
                UpdatedBy = (string)j["updated_by"],
                UpdatedAt = (DateTime?)j["updated_at"],
                SynDecidedBy = (string)j["syn_decided_by"],
                StrDecidedBy = (string)j["str_decided_by"],
                SynDecidedAt = (DateTime?)j["syn_decided_at"],
                StrDecidedAt = (DateTime?)j["str_decided_at"]
            };
        }
    }

    internal sealed class ScRequest
    {
        public string Id;
        public string Type;
        public string ReservationId;
        public string AuthorId;
        public string LotCode;
        public string Level;
        public string DesiredDims;
        public string LocationText;
        public string Reason;
        public string Status;
        public DateTime? CreatedAt;

        /// <summary>
        /// Change-request row; every key is optional and maps to null when absent, including
        /// created_at.
        /// </summary>
        public static ScRequest From(JObject j)
        {
            if (j == null) return null;
            return new ScRequest
            {
                Id = (string)j["id"],
                Type = (string)j["type"],
                ReservationId = (string)j["reservation_id"],
                AuthorId = (string)j["author_id"],
                LotCode = (string)j["lot_code"],
                Level = (string)j["level"],
                DesiredDims = (string)j["desired_dims"],
                LocationText = (string)j["location_text"],
                Reason = (string)j["reason"],
                Status = (string)j["status"],
                CreatedAt = (DateTime?)j["created_at"]
            };
        }
    }

    /// <summary>
    /// Événement du journal d'une réservation ou d'un projet.
    /// </summary>
    public sealed class ScEvent
    {
        /// <summary>
        /// From sets this to 0 when the row has no id.
        /// </summary>
        public long Id { get; set; }
        public string ReservationId { get; set; }
        public string ActorId { get; set; }
        public string ActorRole { get; set; }
        public string Type { get; set; }
        public JObject Payload { get; set; }
        public string Severity { get; set; }

        /// <summary>Libellé affiché d'un champ ; null = le nom brut du champ.</summary>
        public static Func<string, string> FieldLabel { get; set; }

        public DateTime? CreatedAt { get; set; }
        public string ActorDisplayName { get; set; }

        /// <summary>
        /// Converted with ToLocalTime on each read; null when CreatedAt is null.
        /// </summary>
        public DateTime? CreatedAtLocal => CreatedAt?.ToLocalTime();

        /// <summary>Détail court de l'événement, selon son type ; null si rien à montrer.</summary>
        public string DetailText
        {
            get
            {
                // Picks which payload key to show from the event type; a Type with no listed case,
                // including null, falls to default and returns null.
                switch (Type)
                {
                    case "comment":
                        return EventPayload.Str(Payload, "text");
                    case "syn_decision":
                    case "str_decision":
                        return EventPayload.Str(Payload, "to");
                    case "identity_changed":
                    case "reference_refreshed":
                    {
                        // A missing payload, a missing fields key or a non-array value gives null.
                        var fields = Payload?["fields"] as JArray;
                        if (fields == null) return null;
                        // Example: fields ["level", 7, "foo"] drops 7 as non-string and keeps only
                        // names accepted by EventPayload.IsKnownField. Each name then goes through
                        // FieldLabel, or stays raw when the hook is null or returns null, and
                        // empty labels are dropped.
                        var labels = fields
                            .Where(f => f.Type == JTokenType.String)
                            .Select(f => (string)f)
                            .Where(f => EventPayload.IsKnownField(f))
                            .Select(f => FieldLabel?.Invoke(f) ?? f)
                            .Where(l => !string.IsNullOrEmpty(l))
                            .ToList();
                        // Two labels give "Level, Number"; when every entry was filtered out, the
                        // result is null, not an empty string.
                        return labels.Count != 0 ? string.Join(", ", labels) : null;
                    }
                    case "delete_requested":
                    case "request_refused":
                        return EventPayload.Str(Payload, "reason");
                    case "file_deleted":
                    case "project_created":
                    case "file_uploaded":
                    case "folder_deleted":
                        return EventPayload.Str(Payload, "name");
                    case "lot_added":
                    case "lot_updated":
                    case "lot_removed":
                        return EventPayload.Str(Payload, "code");
                    case "member_invited":
                        return EventPayload.Str(Payload, "email");
                    case "model_synced":
                    case "document_owner_set":
                        return EventPayload.Str(Payload, "author_doc_title");
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Payload is kept only when it is a JSON object; From does not read a display name, so
        /// ActorDisplayName stays null afterwards.
        /// </summary>
        public static ScEvent From(JObject j)
        {
            if (j == null) return null;
            return new ScEvent
            {
                Id = (long?)j["id"] ?? 0,
                ReservationId = (string)j["reservation_id"],
                ActorId = (string)j["actor_id"],
                ActorRole = (string)j["actor_role"],
                Type = (string)j["type"],
                Payload = j["payload"] as JObject,
                Severity = (string)j["severity"],
                CreatedAt = (DateTime?)j["created_at"]
            };
        }
    }
}
