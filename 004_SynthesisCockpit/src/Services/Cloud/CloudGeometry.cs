using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Geometrie canonique cloud (clés snake_case) : la geometrie est ABSOLUE,
    /// sans deltas de scan.
    /// </summary>
    internal static class CloudGeometry
    {
        /// <summary>
        /// Centimetres become millimetres (12.5 cm gives 125 mm) and metres become millimetres
        /// (0.35 m gives 350 mm); a null entry or null value gives JSON null.
        /// </summary>
        public static JObject Build(ReservationEntry e) => new JObject
        {
            ["shape"] = e?.Shape,
            ["width_mm"] = e?.WidthCm * 10.0,
            ["height_mm"] = e?.HeightCm * 10.0,
            ["diameter_mm"] = e?.DiameterMm,
            ["origin"] = ToArray(e?.OriginXyz),
            ["normal"] = ToArray(e?.NormalXyz),
            ["grid_ref"] = e?.GridRef,
            ["bottom_above_level_mm"] = e?.AiSolM * 1000.0
        };

        /// <summary>
        /// Arrays shorter than three values are sent as null rather than partially.
        /// </summary>
        private static JToken ToArray(double[] xyz) => xyz == null || xyz.Length < 3
            ? JValue.CreateNull()
            : new JArray(xyz[0], xyz[1], xyz[2]);

        /// <summary>
        /// Identifiant du document Revit porteur du projet.
        /// </summary>
        public static string AuthorDocId(OpeningModel model) =>
            model?.Project?.RevitDocumentUniqueId;
    }
}
