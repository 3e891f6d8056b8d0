using System;
using Autodesk.Revit.DB;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Services
{
    /// <summary>
    /// Lecture du Project Information : 3 BuiltIn parameters du projet.
    /// </summary>
    public static class RevitProjectInfoReader
    {
        /// <summary>
        /// Tuple (Client, Project, Trigram) — null pour les valeurs absentes
        /// ou doc indisponible.
        /// </summary>
        public static (string? Client, string? Project, string? Trigram) Read(Document? doc)
        {
            // A null document or missing Project Information yields three nulls instead of
            // throwing.
            var pi = doc?.ProjectInformation;
            if (pi == null) return (null, null, null);
            // Each value is null when its parameter is absent; an empty string passes through
            // unchanged.
            return (
                pi.get_Parameter(BuiltInParameter.PROJECT_CLIENT_NAME)?.AsString(),
                pi.get_Parameter(BuiltInParameter.PROJECT_NAME)?.AsString(),
                pi.get_Parameter(BuiltInParameter.PROJECT_NUMBER)?.AsString());
        }
    }
}
