/*
 * Persists which lot owns a Revit document as an extensible-storage entity on a DataStorage
 * element, tied to a project id. OwnerRecord is the in-memory form of the entity's eight fields.
 * TryRead and Write both get the schema from GetOrCreateSchema, which builds it on first use, and
 * both locate the storage element with FindStorage. Write reuses that element or creates one
 * inside its own transaction. Both methods catch exceptions, log a warning and return null or
 * false.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Write stores nulls as empty strings and trims and uppercases OwnerLot and PreviousOwner. A
    /// record read back therefore holds empty strings where nulls were written.
    /// </summary>
    internal sealed class OwnerRecord
    {
        public string ProjectId { get; set; }
        public string OwnerLot { get; set; }
        public string SetByUserId { get; set; }
        public string SetByName { get; set; }
        public string SetAtUtc { get; set; }
        public string Source { get; set; }
        public string PreviousOwner { get; set; }
        public bool JournalPending { get; set; }
    }

    internal static class DocumentOwnerRegistry
    {
        /// <summary>
        /// Entities are found by this schema id, so changing it makes entities already written
        /// unreadable through this class.
        /// </summary>
        private static readonly System.Guid SchemaGuid =
            new System.Guid("4E7B1C92-5A3D-4F61-9C08-B2D7E6A41F53");

        private const string StorageName = "Lordador.Synthesis.DocumentOwner";
        private const string FProjectId = "ProjectId";
        private const string FOwnerLot = "OwnerLot";
        private const string FSetByUserId = "SetByUserId";
        private const string FSetByName = "SetByName";
        private const string FSetAtUtc = "SetAtUtc";
        private const string FSource = "Source";
        private const string FJournalPending = "JournalPending";
        private const string FPreviousOwner = "PreviousOwner";

        /// <summary>
        /// Schema.Lookup returns a schema already registered in the session, so the builder runs
        /// only the first time. Field names and types here must match the Get and Set calls below;
        /// for example, JournalPending is a bool field read with Get&lt;bool&gt;.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("LordadorSynthesisDocumentOwner");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FProjectId, typeof(string));
            builder.AddSimpleField(FOwnerLot, typeof(string));
            builder.AddSimpleField(FSetByUserId, typeof(string));
            builder.AddSimpleField(FSetByName, typeof(string));
            builder.AddSimpleField(FSetAtUtc, typeof(string));
            builder.AddSimpleField(FSource, typeof(string));
            builder.AddSimpleField(FJournalPending, typeof(bool));
            builder.AddSimpleField(FPreviousOwner, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Scans every DataStorage element and returns the first one that carries a valid entity of
        /// this schema, or null. The element's Name is not checked, so any storage holding this
        /// schema matches.
        /// </summary>
        private static DataStorage FindStorage(Document doc, Schema schema)
        {
            return new System.Collections.Generic.List<DataStorage>(
                new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                .FirstOrDefault(d => d.GetEntity(schema).IsValid());
        }

        public static OwnerRecord TryRead(Document doc, string projectId)
        {
            try
            {
                // A null document or an empty project id returns null before any schema work is
                // done.
                if (doc == null || string.IsNullOrEmpty(projectId)) return null;
                var schema = GetOrCreateSchema();
                var storage = FindStorage(doc, schema);
                if (storage == null) return null;
                var e = storage.GetEntity(schema);
                var rec = new OwnerRecord
                {
                    ProjectId = e.Get<string>(FProjectId),
                    OwnerLot = e.Get<string>(FOwnerLot),
                    SetByUserId = e.Get<string>(FSetByUserId),
                    SetByName = e.Get<string>(FSetByName),
                    SetAtUtc = e.Get<string>(FSetAtUtc),
                    Source = e.Get<string>(FSource),
                    JournalPending = e.Get<bool>(FJournalPending),
                    PreviousOwner = e.Get<string>(FPreviousOwner)
                };
                // The stored record counts only when its project id matches case-insensitively and
                // its owner lot is non-blank. For example, a stored ProjectId "abc" read with
                // "ABC" and OwnerLot "STR" returns the record, while a blank OwnerLot returns
                // null.
                return !string.Equals(rec.ProjectId, projectId, StringComparison.OrdinalIgnoreCase) ? null :
                    string.IsNullOrWhiteSpace(rec.OwnerLot) ? null : rec;
            }
            catch (Exception ex)
            {
                LogService.Warning("DocumentOwnerRegistry.TryRead failed ({Message})", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the transaction commits. A blank owner lot is rejected rather
        /// than written, since TryRead would ignore it anyway.
        /// </summary>
        public static bool Write(Document doc, OwnerRecord record)
        {
            try
            {
                if (doc == null || record == null || string.IsNullOrWhiteSpace(record.OwnerLot))
                    return false;
                // A new transaction cannot start while one is already open (IsModifiable) or on a
                // read-only document, so both cases return false instead of throwing.
                if (doc.IsModifiable || doc.IsReadOnly) return false;
                var schema = GetOrCreateSchema();
                using (var t = new Transaction(doc, "Lordador Synthesis — Propriétaire de la maquette"))
                {
                    t.Start();
                    // Reusing the existing storage keeps a single owner entity per document.
                    // SetEntity replaces the whole entity, so every field is rewritten on each
                    // call.
                    var storage = (Element)FindStorage(doc, schema) ?? (Element)DataStorage.Create(doc);
                    storage.Name = StorageName;
                    var ent = new Entity(schema);
                    ent.Set(FProjectId, record.ProjectId ?? string.Empty);
                    // Owner codes are stored trimmed and uppercased, the same form
                    // DocumentOwnershipPolicy normalizes to.
                    ent.Set(FOwnerLot, record.OwnerLot.Trim().ToUpperInvariant());
                    ent.Set(FSetByUserId, record.SetByUserId ?? string.Empty);
                    ent.Set(FSetByName, record.SetByName ?? string.Empty);
                    ent.Set(FSetAtUtc, record.SetAtUtc ?? string.Empty);
                    ent.Set(FSource, record.Source ?? string.Empty);
                    ent.Set(FJournalPending, record.JournalPending);
                    ent.Set(FPreviousOwner, (record.PreviousOwner ?? string.Empty).Trim().ToUpperInvariant());
                    storage.SetEntity(ent);
                    // When the status is not Committed, this returns false and disposing the
                    // transaction in the using block rolls it back.
                    if (t.Commit() != TransactionStatus.Committed) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warning("DocumentOwnerRegistry.Write failed ({Message})", ex.Message);
                return false;
            }
        }
    }
}
