using System;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Services.Freshness;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Fabrique des actions envoyées au serveur pour une réservation, et valeurs des décisions SYN et STR.
    /// </summary>
    internal static class ScActions
    {
        /// <summary>
        /// SYN and STR values share the same wire strings; compare against the constant of the
        /// matching track so either set can change alone.
        /// </summary>
        public const string SynApproved = "approved";
        public const string SynPending = "pending";
        public const string SynRejected = "rejected";
        public const string StrApproved = "approved";
        public const string StrPending = "pending";
        public const string StrRejected = "rejected";

        /// <summary>
        /// Whitespace-only comments are dropped, but attachments and divergence are sent whenever
        /// non-null, even when empty.
        /// </summary>
        public static JObject DecideSyn(string to, string comment = null, JArray attachments = null, JObject divergence = null)
        {
            var a = new JObject { ["kind"] = "decideSyn", ["to"] = to };
            if (!string.IsNullOrWhiteSpace(comment)) a["comment"] = comment;
            if (attachments != null) a["attachments"] = attachments;
            if (divergence != null) a["divergence"] = divergence;
            return a;
        }

        /// <summary>
        /// Same shape as DecideSyn; only "kind" differs, so changes to optional fields must be made
        /// in both.
        /// </summary>
        public static JObject DecideStr(string to, string comment = null, JArray attachments = null, JObject divergence = null)
        {
            var a = new JObject { ["kind"] = "decideStr", ["to"] = to };
            if (!string.IsNullOrWhiteSpace(comment)) a["comment"] = comment;
            if (attachments != null) a["attachments"] = attachments;
            if (divergence != null) a["divergence"] = divergence;
            return a;
        }

        /// <summary>
        /// État observé du corps d'une réservation, envoyé avec une décision.
        ///
        /// <para>Retourne null quand le résultat ne mérite pas d'être enregistré. Les écarts et les
        /// indicateurs de changement ne sont envoyés que pour un état divergent.</para>
        /// </summary>
        public static JObject Divergence(FreshnessResult r)
        {
            // A null result and one not worth recording both yield null, which DecideSyn and
            // DecideStr then omit from the action.
            if (r == null || !r.IsWorthRecording) return null;

            // Any state other than Divergent or Missing is sent as "unverifiable", so a new
            // FreshnessState value lands there unless mapped here.
            var o = new JObject
            {
                ["state"] = r.State == FreshnessState.Divergent ? "divergent"
                    : r.State == FreshnessState.Missing ? "missing" : "unverifiable"
            };
            // An unmatched source leaves "source" out rather than sending a default.
            if (r.Source == FreshnessSource.Link)      o["source"] = "link";
            else if (r.Source == FreshnessSource.ActiveDoc) o["source"] = "active_doc";
            if (!string.IsNullOrEmpty(r.Lot)) o["lot"] = r.Lot;

            if (r.State == FreshnessState.Divergent)
            {
                // Offsets go out rounded to 0.1 mm, e.g. 12.347 becomes 12.3 and -0.04 becomes 0.
                o["dxMm"] = Math.Round(r.DxMm, 1);
                o["dyMm"] = Math.Round(r.DyMm, 1);
                o["dzMm"] = Math.Round(r.DzMm, 1);
                o["dimsChanged"]  = r.DimsChanged;
                o["shapeChanged"] = r.ShapeChanged;
            }
            return o;
        }

        /// <summary>
        /// Mise à jour des codes N°/Niveau/Hôte/Hôte-nom d'une réservation. Seuls les champs non null
        /// sont envoyés.
        /// </summary>
        public static JObject UpdateIdentity(string number, string level, string hostType, string hostName,
            string authorDocId)
        {
            // null means "leave unchanged", while an empty string is sent and so overwrites;
            // authorDocId alone treats empty as absent.
            var a = new JObject { ["kind"] = "updateIdentity" };
            if (number != null) a["number"] = number;
            if (level != null) a["level"] = level;
            if (hostType != null) a["hostType"] = hostType;
            if (hostName != null) a["hostName"] = hostName;
            if (!string.IsNullOrEmpty(authorDocId)) a["authorDocId"] = authorDocId;
            return a;
        }

        /// <summary>
        /// Actualise la référence textuelle d'une réservation depuis le modèle : position à la grille,
        /// hauteur sous niveau, nom d'hôte, titre du document auteur.
        ///
        /// <para>Un champ non demandé n'est pas envoyé ; une valeur absente est envoyée comme null.</para>
        /// </summary>
        public static JObject UpdateReference(bool sendGridRef, string gridRef, bool sendBottomMm,
            double? bottomMm, bool sendHostName, string hostName, bool sendAuthorDocTitle,
            string authorDocTitle, string authorDocId)
        {
            // Each send flag separates "not refreshed" from "refreshed to nothing": a false flag
            // omits the key, a true flag with a null value sends an explicit null.
            var a = new JObject { ["kind"] = "updateReference" };
            if (sendGridRef) a["gridRef"] = Text(gridRef);
            // JValue.CreateNull keeps the key present as a JSON null, unlike assigning a C# null.
            if (sendBottomMm) a["bottomAboveLevelMm"] = bottomMm.HasValue ? new JValue(bottomMm.Value) : JValue.CreateNull();
            if (sendHostName) a["hostName"] = Text(hostName);
            if (sendAuthorDocTitle)
            {
                // The author id travels only with the title, so both are refreshed together or not
                // at all.
                a["authorDocTitle"] = Text(authorDocTitle);
                a["authorDocId"] = Text(authorDocId);
            }
            return a;
        }

        /// <summary>
        /// Un JValue null plutôt qu'une propriété absente quand la valeur manque.
        /// </summary>
        private static JToken Text(string value)
            => value != null ? (JToken)new JValue(value) : JValue.CreateNull();

        /// <summary>
        /// Envoie la géométrie d'une réservation avec l'identifiant du document auteur.
        /// </summary>
        public static JObject UpdateGeometry(JObject geometry, string authorDocId)
            => new JObject { ["kind"] = "updateGeometry", ["geometry"] = geometry, ["authorDocId"] = authorDocId };

        /// <summary>
        /// Marque la réservation comme supprimée. null = pas de motif.
        /// </summary>
        public static JObject MarkDeleted(string reason = null, string authorDocId = null)
        {
            // A blank reason and an empty author id are both left out rather than sent as empty
            // strings.
            var action = new JObject { ["kind"] = "markDeleted" };
            if (!string.IsNullOrWhiteSpace(reason)) action["reason"] = reason;
            if (!string.IsNullOrEmpty(authorDocId)) action["authorDocId"] = authorDocId;
            return action;
        }

        /// <summary>
        /// Intègre une demande de modification acceptée.
        /// </summary>
        public static JObject AcceptModificationRequest(string requestId)
            => new JObject { ["kind"] = "acceptModificationRequest", ["requestId"] = requestId };

        /// <summary>
        /// Commentaire libre sur une réservation.
        /// </summary>
        public static JObject Comment(string text)
            => new JObject { ["kind"] = "comment", ["text"] = text };

        /// <summary>
        /// Attache un motif à une action : "comment" pour updateGeometry et updateIdentity, "reason" pour
        /// markDeleted. Un motif vide est ignoré.
        /// </summary>
        public static void WithMotif(JObject action, string motif)
        {
            // Actions without "kind", or of any other kind, are left untouched; the field name
            // depends on the kind.
            if (action == null || string.IsNullOrWhiteSpace(motif)) return;
            var kind = (string)action["kind"];
            if (kind == "updateGeometry" || kind == "updateIdentity") action["comment"] = motif;
            else if (kind == "markDeleted") action["reason"] = motif;
        }
    }
}
