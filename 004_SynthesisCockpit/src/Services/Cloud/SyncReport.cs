using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Bilan d'une passe de synchronisation des réservations.
    /// </summary>
    internal sealed class SyncReport
    {
        public int Created;
        public int Updated;
        public int IdentityUpdated;   // N/Niveau/Hôte resynchronisés
        public int Deleted;           // réservations dont le fourreau n'existe plus
        public int Scanned;
        public string AuthorDocId;    // doc courant
        public string AuthorDocTitle; // nom du .rvt auteur
        public string RevitVersion;   // version du Revit qui exécute ce poste
        public string AuthorDocPath;  // dossier du .rvt auteur
        /// <summary>Rappel de modèle posé pendant la passe ; null = aucun.</summary>
        public SynthesisCockpit.Services.Cloud.Logic.LotModels.LotPublishState ModelReminder;
        // Projet auquel le rappel de modèle se rapporte.
        public string ModelReminderProjectId;
        public int ReferenceUpdated;  // position à la grille / profondeur / nom d'hôte resynchronisés
        public bool ReferenceTruncated; // la requête n'a pas pu tout lire
        public int AlreadyExisted;    // réservations déjà présentes côté serveur
        public bool Pulled;           // des valeurs ont été rapatriées
        public bool DocumentModified; // la passe a mis le document en modifié
        public bool BlockedByDuplicates; // un doublon a bloqué la passe
        // "Rien ne s'est passé" : ni envoi, ni rejet, ni note, ni rappel, ni blocage.
        public bool NothingHappened { get { return !BlockedByDuplicates && PushedTotal == 0
            && Rejected.Count == 0 && ExcludedBadFamily.Count == 0 && AlteredFamily.Count == 0
            && Notes.Count == 0 && ModelReminder == null; } }
        public List<(string Label, string Error)> Rejected = new List<(string Label, string Error)>();
        public List<string> ExcludedBadFamily = new List<string>();
        public List<string> AlteredFamily = new List<string>();
        public List<string> Notes = new List<string>();
        /// <summary>Constatations informatives, distinctes des Notes.</summary>
        public List<string> InfoNotes = new List<string>();
        /// <summary>Lignes de doublon, hors de Notes.</summary>
        public List<string> DuplicateLines = new List<string>();

        /// <summary>
        /// Scanned is left out; AlreadyExisted is included, so matching existing rows counts as
        /// pushed.
        /// </summary>
        public int PushedTotal { get { return Created + Updated + IdentityUpdated + ReferenceUpdated + Deleted + AlreadyExisted; } }
    }
}
