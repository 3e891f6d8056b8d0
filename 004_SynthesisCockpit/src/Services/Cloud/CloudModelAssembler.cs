/*
 * Turns cloud data (a project bundle plus member, reservation and request lists) into the same
 * OpeningModel and entry objects the rest of the cockpit uses. Assemble builds the model and maps
 * each list through MapMember, MapReservation and MapRequest; a null list becomes an empty one.
 * MapReservation and ApplyRow both run ApplyGeometry and then StampServerBaseline, so an entry's
 * local fields and its Server* baseline come from the same server row. ApplyRow refreshes an entry
 * that already exists, in place. Server geometry arrives in millimetres; widths and heights are
 * stored in centimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Assemble un dossier cloud en OpeningModel : même objet métier que le
    /// parse Excel — le panneau, le résolveur et les cartes restent synchrones
    /// et ignorants du cloud.
    /// </summary>
    internal static class CloudModelAssembler
    {
        /// <summary>
        /// Requires a non-null bundle and bundle.Project, since both are dereferenced directly.
        /// Members whose status is exactly "removed" are dropped, and a lot with a blank colour
        /// gets "#4A9EFF".
        /// </summary>
        public static OpeningModel Assemble(ScProjectBundle bundle,
            List<ScMember> members,
            List<ScReservation> reservations,
            List<ScRequest> requests)
        {
            return new OpeningModel
            {
                CloudProjectId = bundle.Project.Id,
                Project = new ProjectBlock
                {
                    Name = bundle.Project.Name,
                    Code = bundle.Project.Code,
                    RevitVersion = bundle.Project.RevitVersion,
                    Address = bundle.Project.Address
                },
                Users = (members ?? new List<ScMember>())
                    .Where(m => m.Status != "removed")
                    .Select(MapMember).ToList(),
                Lots = (bundle.Lots ?? new List<ScLot>()).Select(l => new LotEntry
                {
                    Code = l.Code,
                    Label = l.Name,
                    ColorHex = string.IsNullOrWhiteSpace(l.Color) ? "#4A9EFF" : l.Color
                }).ToList(),
                Reservations = (reservations ?? new List<ScReservation>())
                    .Select(MapReservation).ToList(),
                Requests = (requests ?? new List<ScRequest>())
                    .Select(MapRequest).ToList()
            };
        }

        /// <summary>
        /// A missing UserId does two things: Id falls back to the membership row's own Id, and
        /// IsPendingInvite is set. The display name falls back to the email, and the email also
        /// fills DalrebexUsername.
        /// </summary>
        public static UserProfile MapMember(ScMember m) => new UserProfile
        {
            Id = m.UserId ?? m.Id,
            Name = !string.IsNullOrWhiteSpace(m.DisplayName) ? m.DisplayName : m.Email,
            Email = m.Email,
            DalrebexUsername = m.Email,
            Role = MapRole(m.Role),
            Lot = m.LotCode,
            AvatarUrl = m.AvatarUrl,
            IsPendingInvite = string.IsNullOrEmpty(m.UserId)
        };

        private static string MapRole(string cloudRole)
        {
            // The match ignores case, so "Syn" gives "SYN"; null, empty and any unrecognised role
            // all give "CET".
            switch ((cloudRole ?? "").ToLowerInvariant())
            {
                case "syn": return "SYN";
                case "str": return "STR";
                default: return "CET";
            }
        }

        /// <summary>
        /// A missing RevitElementId becomes 0 and a missing CreatedAt becomes DateTime.MinValue.
        /// Each status string is parsed ignoring case, and a null or unknown value falls back to
        /// Active, Pending or Pending.
        /// </summary>
        public static ReservationEntry MapReservation(ScReservation r)
        {
            var e = new ReservationEntry
            {
                Uid = r.Id,
                Number = r.Number,
                Lot = r.LotCode,
                Level = r.Level,
                HostType = r.HostType,
                RevitUniqueId = r.RevitUniqueId,
                RevitElementId = r.RevitElementId ?? 0L,
                Version = r.Version,
                CreatedBy = r.CreatedBy,
                CreatedAt = r.CreatedAt ?? DateTime.MinValue,
                ModifiedBy = r.UpdatedBy,
                ModifiedAt = r.UpdatedAt,
                AuthorDocId = r.AuthorDocId,
                SynDecidedBy = r.SynDecidedBy,
                StrDecidedBy = r.StrDecidedBy,
                AuthorDocTitle = r.AuthorDocTitle,
                SynDecidedAt = r.SynDecidedAt,
                StrDecidedAt = r.StrDecidedAt,
                Status = new TriStatus
                {
                    Be = ParseEnum(r.BeStatus, SynthesisCockpit.Models.BeStatus.Active),
                    Syn = ParseEnum(r.SynStatus, SynStatus.Pending),
                    Str = ParseEnum(r.StrStatus, StrStatus.Pending)
                },
                SentinelSeverity = r.SentinelSeverity
            };
            ApplyGeometry(e, r.Geometry);
            StampServerBaseline(e, r);
            return e;
        }

        /// <summary>
        /// La ligne déjà mappée reçoit le snapshot serveur COMPLET — statuts,
        /// géométrie, lot, révision, métadonnées d'auteur, mais AUCUN champ
        /// d'identité (Uid, Number, Level, HostType, RevitUniqueId,
        /// CreatedBy/CreatedAt).
        /// </summary>
        public static void ApplyRow(ReservationEntry target, ScReservation row)
        {
            // If either argument is null, nothing is changed and no status-changed event is
            // raised.
            if (target == null || row == null) return;
            // A missing TriStatus is created and attached to the entry first, so the three status
            // writes below land on the entry itself.
            var st = target.Status ?? (target.Status = new TriStatus());
            st.Be = ParseEnum(row.BeStatus, SynthesisCockpit.Models.BeStatus.Active);
            st.Syn = ParseEnum(row.SynStatus, SynStatus.Pending);
            st.Str = ParseEnum(row.StrStatus, StrStatus.Pending);
            // Lot is overwritten only by a non-empty server value, but AuthorDocId, ModifiedBy and
            // the decision fields are overwritten even when the server sends null. ModifiedAt
            // keeps its old value when the server has none.
            if (!string.IsNullOrEmpty(row.LotCode)) target.Lot = row.LotCode;
            target.Version = row.Version;
            target.AuthorDocId = row.AuthorDocId;
            target.ModifiedBy = row.UpdatedBy;
            target.ModifiedAt = row.UpdatedAt ?? target.ModifiedAt;
            target.SynDecidedBy = row.SynDecidedBy;
            target.StrDecidedBy = row.StrDecidedBy;
            target.AuthorDocTitle = row.AuthorDocTitle;
            target.SynDecidedAt = row.SynDecidedAt;
            target.StrDecidedAt = row.StrDecidedAt;
            ApplyGeometry(target, row.Geometry);
            StampServerBaseline(target, row);
            // Raised last, after the geometry and baseline are written, so listeners see the
            // complete refreshed row.
            target.RaiseStatusChanged();
        }

        // Vérité serveur mémorisée : toute ligne mappée passe par ce point unique,
        // les champs Server* portent donc le dernier état lu du serveur.
        private static void StampServerBaseline(ReservationEntry target, ScReservation row)
        {
            // Number, level, host type, host name and author title are stamped even when the row
            // has no geometry.
            if (target == null || row == null) return;
            target.ServerNumber = row.Number;
            target.ServerLevel = row.Level;
            target.ServerHostType = row.HostType;
            target.ServerHostName = row.HostName;
            target.ServerAuthorDocTitle = row.AuthorDocTitle;
            var g = row.Geometry;
            // Without geometry the Server* geometry fields keep their previous values rather than
            // being cleared.
            if (g == null) return;
            // For example, width_mm 250 gives ServerWidthCm 25. A missing key gives a null token,
            // and casting it to double? yields null, so the field becomes null.
            target.ServerWidthCm = (double?)g["width_mm"] / 10.0;
            target.ServerHeightCm = (double?)g["height_mm"] / 10.0;
            target.ServerDiameterMm = (double?)g["diameter_mm"];
            target.ServerOriginXyz = ToXyz(g["origin"]);
            target.ServerShape = (string)g["shape"];
            target.ServerGridRef = (string)g["grid_ref"];
            // Unlike AiSolM, which is in metres, the baseline keeps the bottom in millimetres. The
            // normal is not stamped at all.
            target.ServerBottomMm = (double?)g["bottom_above_level_mm"];
        }

        /// <summary>
        /// Applique la géométrie serveur à la ligne locale : forme, dimensions,
        /// origine et normale ; le repère de grille n'est repris que s'il est
        /// renseigné.
        /// </summary>
        private static void ApplyGeometry(ReservationEntry target, JObject g)
        {
            // With no geometry the entry is left completely untouched.
            if (target == null || g == null) return;
            target.Shape = (string)g["shape"];
            string gridRef = (string)g["grid_ref"];
            // A local grid reference survives a server row that has none.
            if (!string.IsNullOrEmpty(gridRef)) target.GridRef = gridRef;
            // For example, width_mm 1200 gives WidthCm 120, and diameter_mm is copied unchanged.
            target.WidthCm = (double?)g["width_mm"] / 10.0;
            target.HeightCm = (double?)g["height_mm"] / 10.0;
            target.DiameterMm = (double?)g["diameter_mm"];
            target.OriginXyz = ToXyz(g["origin"]);
            target.NormalXyz = ToXyz(g["normal"]);
            // For example, 1350 mm gives AiSolM 1.35; rounding to four decimals in metres keeps a
            // precision of 0.1 mm.
            double? bottom = (double?)g["bottom_above_level_mm"];
            // Le niveau hôte prime : la cote serveur n'est qu'un repli de rendu
            // quand aucune cote par rapport au niveau n'est connue.
            if (bottom != null && target.ElevationFromLevel == null)
                target.AiSolM = System.Math.Round(bottom.Value / 1000.0, 4);
        }

        /// <summary>
        /// RequestedBy is always null here, and the server's Reason goes into CommentBe.
        /// </summary>
        public static RequestEntry MapRequest(ScRequest r)
        {
            return new RequestEntry
            {
                Uid = r.Id,
                Type = r.Type,
                ReservationId = r.ReservationId,
                DesiredDims = r.DesiredDims,
                LocationText = r.LocationText,
                AuthorId = r.AuthorId,
                Lot = r.LotCode,
                Level = r.Level,
                CommentBe = r.Reason,
                RequestedBy = null,
                // Date réelle renvoyée par le serveur, repli en UTC.
                RequestedAt = r.CreatedAt ?? DateTime.UtcNow,
                Status = MapRequestStatus(r.Status)
            };
        }

        internal static RequestStatus MapRequestStatus(string cloudStatus)
        {
            // "processed" maps to ApprovedBySyn and "refused" maps to RejectedBySyn; null or any
            // other value maps to Pending.
            switch ((cloudStatus ?? "").ToLowerInvariant())
            {
                case "materialized": return RequestStatus.Materialized;
                case "processed": return RequestStatus.ApprovedBySyn;
                case "refused": return RequestStatus.RejectedBySyn;
                default: return RequestStatus.Pending;
            }
        }

        /// <summary>
        /// Parsing ignores case. Enum.TryParse also accepts numeric strings, so "7" parses to the
        /// value 7 even if no named member has it; null or any unmatched name returns the fallback.
        /// </summary>
        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            T parsed;
            return Enum.TryParse(value, true, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A token that is not an array, or an array with fewer than three items, gives null; items
        /// after the third are ignored.
        /// </summary>
        private static double[] ToXyz(JToken t)
        {
            var arr = t as JArray;
            if (arr == null || arr.Count < 3) return null;
            return new[] { (double)arr[0], (double)arr[1], (double)arr[2] };
        }
    }
}
