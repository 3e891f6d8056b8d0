using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Droit d'écriture d'une réservation en mode cloud.
    ///
    /// Règles :
    ///  - l'élément doit porter une réservation ;
    ///  - SYN : tout ;
    ///  - BE : réservations de son lot, verrou respecté, et jamais une
    ///    réservation créée depuis une autre maquette ;
    ///  - lecteur / hors équipe : rien.
    /// </summary>
    internal static class CloudPermissionPolicy
    {
        /// <summary>
        /// Édition d'IDENTITÉ depuis Revit : SYN ou BE du lot, réservation non
        /// verrouillée. Une ligne dont le document auteur est connu n'est
        /// éditable que depuis ce même document ; une ligne sans document
        /// auteur reste éditable.
        /// </summary>
        public static bool CanEditIdentity(ReservationEntry r, OpeningModel model)
        {
            if (r == null) return false;
            // Only SYN and BE may edit identity; every other role is refused first.
            if (!CloudSession.IsSyn && !CloudSession.IsBe) return false;
            if (r.IsLocked) return false;
            if (CloudSession.IsBe &&
                !string.Equals(r.Lot, CloudSession.MyLotCode, System.StringComparison.OrdinalIgnoreCase))
                return false;
            // A row with no author document can be edited from anywhere.
            if (string.IsNullOrEmpty(r.AuthorDocId)) return true;

            var myDoc = ResolveMyDocumentId(model);
            // Unlike Evaluate, an unknown current document denies identity edits when the row has
            // an author document.
            if (string.IsNullOrEmpty(myDoc)) return false;
            return string.Equals(r.AuthorDocId, myDoc, System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ResolveMyDocumentId(OpeningModel model)
        {
            // Id du document actif, repli sur celui du projet.
            var id = PermissionServiceFacade.Instance?.ActiveDocumentUniqueId;
            // The active document is preferred; the project's document is the fallback.
            return string.IsNullOrEmpty(id) ? model?.Project?.RevitDocumentUniqueId : id;
        }

        public static bool CanModify(ReservationEntry r) => Evaluate(r) == CloudWriteDecision.Allowed;

        public static bool CanModify(ReservationEntry r, OpeningModel model) =>
            Evaluate(r, model) == CloudWriteDecision.Allowed;

        /// <summary>
        /// Évalue le droit d'écriture sur le modèle courant du cockpit.
        /// </summary>
        public static CloudWriteDecision Evaluate(ReservationEntry r)
        {
            return Evaluate(r, MainViewModel.Instance?.CurrentModel);
        }

        /// <summary>
        /// Variante avec contexte explicite.
        /// </summary>
        public static CloudWriteDecision Evaluate(ReservationEntry r, OpeningModel model)
        {
            if (r == null) return CloudWriteDecision.NoReservation;
            // SYN is allowed before the lock check, so SYN may write even locked rows.
            if (CloudSession.IsSyn) return CloudWriteDecision.Allowed;
            if (!CloudSession.IsBe) return CloudWriteDecision.Role;
            if (r.IsLocked) return CloudWriteDecision.Locked;
            // Lot de la RÉSERVATION vs lot du membre.
            if (!string.Equals(r.Lot, CloudSession.MyLotCode, System.StringComparison.OrdinalIgnoreCase))
                return CloudWriteDecision.Lot;

            // Une ligne dont AuthorDocId ≠ document actif ne se modifie pas d'ici ;
            // sans document connu de part ou d'autre, l'écriture reste permise.
            var myDoc = ResolveMyDocumentId(model);
            // Writing is blocked only when both ids are known and differ.
            if (!string.IsNullOrEmpty(myDoc) && !string.IsNullOrEmpty(r.AuthorDocId) &&
                !string.Equals(r.AuthorDocId, myDoc, System.StringComparison.OrdinalIgnoreCase))
                return CloudWriteDecision.ForeignDocument;

            return CloudWriteDecision.Allowed;
        }

        /// <summary>
        /// Libellé utilisateur du refus (affiché en InfoBox Revit).
        /// </summary>
        public static string DenyReason(CloudWriteDecision decision)
        {
            switch (decision)
            {
                case CloudWriteDecision.Allowed: return string.Empty;
                case CloudWriteDecision.NoReservation: return "Aucune réservation associée à cet élément.";
                // A null role is shown as non-member.
                case CloudWriteDecision.Role: return "Rôle " + (CloudSession.MyRole ?? "non-membre") +
                                           " : accès en consultation uniquement sur ce projet.";
                case CloudWriteDecision.Locked: return "Réservation verrouillée — demandez au bureau de synthèse de la déverrouiller.";
                case CloudWriteDecision.Lot: return "Réservation d'un autre lot que le vôtre (" + CloudSession.MyLotCode + ").";
                case CloudWriteDecision.ForeignDocument: return "Réservation créée depuis une autre maquette — seul son auteur peut la modifier.";
                default: return "Accès refusé.";
            }
        }
    }
}
