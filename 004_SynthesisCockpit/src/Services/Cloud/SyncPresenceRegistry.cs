using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using SynthesisCockpit.Commands;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Registre de présence persistant du Cockpit Synthesis. Enregistre, dans un ExtensibleStorage
/// DataStorage du document ouvert, la dernière liste des uids d'éléments connus du cockpit,
/// ainsi que le chemin du document courant.
/// </summary>
internal static class SyncPresenceRegistry
{
    /// <summary>
    /// The GUID identifies the schema inside every document already written; changing it orphans
    /// existing registers, which TryRead then reports as absent.
    /// </summary>
    private static readonly Guid SchemaGuid = new("9D8FDC6F-0D45-4890-90E7-80DFBDF1A7F3");
    private const string FieldUids = "Uids";
    private const string FieldDocPath = "DocPath";
    private const string StorageName = "Lordador.Synthesis.SyncPresence";

    /// <summary>Résultat d'une lecture du registre : validité + liste des uids mémorisés.</summary>
    internal sealed class Snapshot
    {
        public bool IsValid;
        public HashSet<string> Uids = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Récupère (création automatique si absent) le Schema du registre.</summary>
    private static Schema GetOrCreateSchema()
    {
        // A schema built once in the session is reused; SchemaBuilder would fail on a second
        // Finish with the same GUID.
        Schema existing = Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("LordadorSynthesisSyncPresence");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddArrayField(FieldUids, typeof(string));
        builder.AddSimpleField(FieldDocPath, typeof(string));
        return builder.Finish();
    }

    /// <summary>Retrouve le DataStorage du registre dans le document, ou null s'il n'a jamais été écrit.</summary>
    private static DataStorage FindStorage(Document doc, Schema schema)
    {
        // The storage is found by its entity, not by StorageName, so a renamed DataStorage is
        // still found; if several carry the schema, the first one is used.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .FirstOrDefault(d => d.GetEntity(schema).IsValid());
    }

    /// <summary>
    /// Tente de lire le registre du document : liste des uids mémorisés + chemin du document à l'écriture.
    /// Retourne IsValid=false si le registre est absent, illisible, ou si le chemin du document a changé
    /// (auquel cas le registre est considéré périmé : ne jamais tombstoner sur lui).
    /// </summary>
    public static Snapshot TryRead(Document doc)
    {
        var result = new Snapshot();
        try
        {
            // Lookup instead of GetOrCreateSchema keeps a read from creating the schema; a
            // document never written yields IsValid=false.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema is null || doc is null) return result;

            DataStorage storage = FindStorage(doc, schema);
            if (storage is null) return result;

            Entity entity = storage.GetEntity(schema);
            string docPath = entity.Get<string>(FieldDocPath) ?? string.Empty;
            // An unsaved document has an empty PathName, so it only matches a register written
            // while the document was also unsaved.
            if (!string.Equals(docPath, doc.PathName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                // Document différent (ex. fichier renommé / réouvert ailleurs) : registre périmé, à ignorer
                // pour ne pas tombstoner des éléments qui sont simplement absents de l'ancien document.
                LogService.Info("SyncPresenceRegistry: chemin du document changé ({Old} → {New}) — registre invalidé, ré-armement au prochain Synchroniser",
                    docPath, doc.PathName ?? string.Empty);
                return result;
            }

            IList<string> uids = entity.Get<IList<string>>(FieldUids);
            if (uids is not null)
            {
                foreach (string u in uids)
                {
                    // Null or empty uids are dropped on read as well as on write, so Update's
                    // SetEquals compares like with like.
                    if (!string.IsNullOrEmpty(u)) result.Uids.Add(u);
                }
            }

            // IsValid is true even when the uid list is empty: an empty register is a valid "no
            // known elements" state.
            result.IsValid = true;
            return result;
        }
        catch (Exception ex)
        {
            // Any read failure collapses to IsValid=false, the same answer as an absent register,
            // so callers treat it as stale.
            LogService.Warning("SyncPresenceRegistry.TryRead failed ({Message})", ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Met à jour le registre du document avec la liste fraîche des uids connus (uids présents
    /// ∪ pendingDeletes) et le chemin courant du document.
    /// Transaction dédiée, nommée dans l'historique.
    /// </summary>
    public static void Update(Document doc, IEnumerable<string> presentUids, IEnumerable<string> pendingDeleteUids)
    {
        try
        {
            if (doc is null) return;

            // Case-insensitive union, matching Snapshot.Uids, so "AbC" and "abc" count as one uid
            // and never force a rewrite.
            var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string u in presentUids ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(u)) union.Add(u);
            }
            foreach (string u in pendingDeleteUids ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(u)) union.Add(u);
            }

            string docPath = doc.PathName ?? string.Empty;

            // Évite de ré-écrire si rien ne change : lecture d'abord (sans transaction = pas de trace dans l'historique).
            Snapshot current = TryRead(doc);
            // Skipping needs a valid read; after a path change the read is invalid, so the
            // register is rewritten even with an identical uid set.
            if (current.IsValid && current.Uids.SetEquals(union))
            {
                return;
            }

            Schema schema = GetOrCreateSchema();

            using var tx = new Transaction(doc, "ELTELOR: Synchroniser — registre de présence");
            tx.Start();

            // Reusing the found storage keeps a single register per document instead of adding a
            // new DataStorage on each sync.
            DataStorage storage = FindStorage(doc, schema) ?? DataStorage.Create(doc);
            storage.Name = StorageName;

            // A fresh entity replaces both fields at once, so the uids and the path always come
            // from the same write.
            var entity = new Entity(schema);
            entity.Set<IList<string>>(FieldUids, union.ToList());
            entity.Set(FieldDocPath, docPath);
            storage.SetEntity(entity);

            tx.Commit();
            LogService.Debug("SyncPresenceRegistry: {Count} uid(s) enregistrés pour ce document", union.Count);
        }
        catch (Exception ex)
        {
            // Failures are only logged; a transaction disposed without Commit is rolled back,
            // leaving the previous register.
            LogService.Warning("SyncPresenceRegistry.Update failed ({Message})", ex.Message);
        }
    }
}
