using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Stockage de l'UID cloud d'un élément dans sa propre Entity Schema Revit
    /// (champ string). Remplace les lignes _cloud.csv (parsées puis
    /// perdues). L'entité est pénétrante (copiée à l'Enregistrer sous) et
    /// transactionnelle comme le reste du XData.
    /// </summary>
    internal static class ElementUidService
    {
        /// <summary>
        /// GUID FIXE de la schéma — ne doit JAMAIS changer (les éléments
        /// déjà marqués la citent pour toujours).
        /// </summary>
        public static readonly Guid SchemaGuid =
            new Guid("7C4A1E9B-3D52-4B8F-A6C0-9E2D5F718A44");

        /// <summary>
        /// The field name is part of the stored schema layout, so renaming it changes the schema
        /// that this GUID must keep describing.
        /// </summary>
        private const string FieldUid = "Uid";
        private const string SchemaName = "LordadorSynthesisElementUid";

        private static Schema GetOrCreateSchema()
        {
            // Schema.Lookup returns the schema already registered in the session, so building a
            // second schema with the same GUID is avoided.
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName(SchemaName);
            // Public read and write access let any add-in read or set the field without needing
            // this add-in's vendor identity.
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(FieldUid, typeof(string));
            return b.Finish();
        }

        /// <summary>
        /// Force l&#x27;enregistrement de la
        /// sch&#xE9;ma d&#x27;entit&#xE9; Revit AVANT d&#x27;en avoir besoin. Idempotent
        /// (<see cref="Schema.Lookup"/> d&#xE9;j&#xE0; pr&#xE9;sente = no-op
        /// imm&#xE9;diat). Ne renvoie jamais
        /// l&#x27;exception &#xE0; l&#x27;appelant : l&#x27;&#xE9;chec est avale+loggu&#xE9;.
        /// </summary>
        public static bool EnsureSchemaRegistered()
        {
            try
            {
                // GetOrCreateSchema can throw (for example from SchemaBuilder.Finish), and here
                // that ends as false plus a warning, never an exception.
                return GetOrCreateSchema() != null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "ElementUidService.EnsureSchemaRegistered failed");
                return false;
            }
        }

        /// <summary>
        /// Lit l'UID cloud d'un &#xE9;l&#xE9;ment. Retourne false s'il n'est pas marqu&#xE9;
        /// (nouvel &#xE9;l&#xE9;ment Be/Str ou import CSV imparfait).
        /// </summary>
        public static bool TryGetUid(Element e, out string uid)
        {
            uid = null;
            try
            {
                if (e == null) return false;
                // Lookup only, never create: reading must not register the schema, and an unknown
                // schema means no element can carry the UID.
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return false;

                var entity = e.GetEntity(schema);
                // GetEntity returns an invalid entity, not null, when the element has no data for
                // this schema.
                if (!entity.IsValid()) return false;

                uid = entity.Get<string>(FieldUid);
                // A stored empty string counts as unmarked, matching SetUid, which refuses an
                // empty UID.
                return !string.IsNullOrEmpty(uid);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "ElementUidService.TryGetUid failed for element {Id}", e?.Id?.ToString() ?? "<null>");
                return false;
            }
        }

        /// <summary>
        /// Marque l'&#xE9;l&#xE9;ment avec un UID cloud (remplace l'&#xE9;ventuel UID
        /// existant). Doit s'ex&#xE9;cuter dans une transaction active.
        /// </summary>
        public static void SetUid(Element e, string uid)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (string.IsNullOrEmpty(uid)) throw new ArgumentNullException(nameof(uid));

            // A fresh Entity replaces any earlier one for this schema on the element, so the old
            // UID is overwritten, not merged.
            var entity = new Entity(GetOrCreateSchema());
            entity.Set<string>(FieldUid, uid);
            // SetEntity changes the document and throws outside an open transaction.
            e.SetEntity(entity);
        }
    }
}
