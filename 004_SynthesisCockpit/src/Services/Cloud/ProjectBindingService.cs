/*
 * Stores and reads a cloud project id on a Revit document through Extensible Storage: one string
 * field, in a schema with a fixed GUID, attached to a DataStorage element. Reading never creates
 * the schema and returns false on a missing schema, element or value, or on any exception. Writing
 * creates the schema if needed, then reuses the first matching DataStorage or creates one, inside
 * a transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Serilog;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Tiny DataStorage side channel binding a Revit DOCUMENT to a Synthesis CLOUD project
/// (ESC custom GUID). Lets the adapter resolve the active project per document without
/// the user re-picking it.
/// </summary>
internal static class ProjectBindingService
{
    private static readonly Guid SchemaGuid = new("D8F3B2A1-4E6C-4F9A-9B7D-2C5E8A1F6D30");
    private const string FieldProjectId = "ProjectId";
    private const string StorageName = "Lordador.Synthesis.ProjectBinding";

    private static Schema GetOrCreateSchema()
    {
        var schema = Schema.Lookup(SchemaGuid);
        // Reuse a registered schema rather than building a second one with the same GUID.
        if (schema != null) return schema;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("LordadorSynthesisBinding");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldProjectId, typeof(string));
        return builder.Finish();
    }

    /// <summary>True when this document has a bound cloud project.</summary>
    public static bool TryGetProjectId(Document doc, out string? projectId)
    {
        projectId = null;
        try
        {
            // Lookup rather than GetOrCreateSchema, so a read never registers the schema.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null || doc == null) return false;

            var collector = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>();
            // The first element with a valid entity wins; any others are ignored.
            var ds = System.Linq.Enumerable.FirstOrDefault(collector, d => d.GetEntity(schema).IsValid());
            if (ds == null) return false;

            var entity = ds.GetEntity(schema);
            projectId = entity.Get<string>(FieldProjectId);
            // A stored empty string counts as unbound.
            return !string.IsNullOrEmpty(projectId);
        }
        catch (Exception ex) { Log.Warning(ex, "TryGetProjectId failed"); return false; }
    }

    /// <summary>Writes (or updates) the binding for this document.</summary>
    public static void SetProjectId(Document doc, string projectId)
    {
        var schema = GetOrCreateSchema();
        using var t = new Transaction(doc, "Lordador Synthesis — Lier le projet");
        t.Start();

        var collector = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>();
        // Reusing the found element overwrites the binding instead of adding a second one.
        var ds = System.Linq.Enumerable.FirstOrDefault(collector, d => d.GetEntity(schema).IsValid())
                 ?? (Element)DataStorage.Create(doc);

        ds.Name = StorageName;
        // SetEntity replaces the whole entity, so a fresh one holding only the id is enough.
        var entity = new Entity(schema);
        entity.Set(FieldProjectId, projectId);
        ds.SetEntity(entity);

        t.Commit();
        Log.Information("Document {Doc} bound to cloud project {ProjectId}", doc.Title, projectId);
    }
}
