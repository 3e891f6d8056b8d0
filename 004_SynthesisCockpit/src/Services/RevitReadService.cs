/*
 * Reads the plugin's opening instances from a Revit document into ReservationEntry objects.
 * ScanDocument collects Generic Model family instances whose family name is in
 * RevitParameters.Families.All and converts each one with ReadEntry. It then adds grid references
 * and, when asked, host names; each of those steps has its own try, so a failure there leaves the
 * entries intact. ReadEntry converts Revit internal feet into metres, centimetres or millimetres
 * and maps the status text to a coordination status. Failures are logged and become a null entry
 * or an empty list rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.Services
{
    public static class RevitReadService
    {
        public static bool IsEltelorOpening(FamilyInstance fi)
        {
            if (fi?.Symbol == null) return false;
            // A null family name becomes "" before the set lookup, so it only matches if the set
            // contains "".
            return RevitParameters.Families.All.Contains(fi.Symbol.FamilyName ?? "");
        }

        public static List<ReservationEntry> ScanDocument(
            Document doc, bool resolveHostNames = false)
        {
            if (doc == null) return new List<ReservationEntry>();
            try
            {
                // Entries for which ReadEntry returned null are dropped; the rest keep the
                // collector's order.
                var instances = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(IsEltelorOpening)
                    .Select(fi => ReadEntry(fi, doc))
                    .Where(e => e != null)
                    .ToList();

                // Trame rattachée : résolue une fois par scan.
                // Un échec n'empêche pas la lecture des ouvertures.
                try
                {
                    // Built once per scan and reused for every entry; a null resolver skips grid
                    // assignment.
                    var gridResolver = GridReferenceResolver.Build(doc);
                    if (gridResolver != null)
                    {
                        foreach (var e in instances)
                            e!.GridRef = gridResolver.Resolve(e.OriginXyz);
                    }
                }
                catch (Exception gridEx)
                {
                    LogService.Warning("ScanDocument: résolution de trame échouée ({Message})", gridEx.Message);
                }

                // Porteur : optionnel et limité aux entrées encore sans porteur
                // connu.
                if (resolveHostNames)
                {
                    try
                    {
                        // Only entries whose direct host name ReadEntry could not read are retried
                        // here.
                        var unresolved = instances
                            .Where(e => string.IsNullOrEmpty(e!.HostName))
                            .ToList();
                        if (unresolved.Count > 0)
                        {
                            var hostResolver = HostNameResolver.Build(doc);
                            int resolved = 0;
                            int categoryZero = 0;
                            if (hostResolver != null)
                            {
                                foreach (var e in unresolved)
                                {
                                    e!.HostName = hostResolver.Resolve(e.OriginXyz, e.HostType);
                                    if (!string.IsNullOrEmpty(e.HostName)) resolved++;
                                }
                                // The category-filtered count is used only for the log message.
                                categoryZero = hostResolver.CategoryFilteredToZeroCount;
                            }
                            // WARN seulement quand le résolveur existe et n'a
                            // rien nommé ; sinon un INFO.
                            int attempted = unresolved.Count;
                            // For example, 5 attempts and 0 resolved with a resolver present logs
                            // a Warning. With no resolver, the same 0 resolved is logged as Info.
                            if (hostResolver != null && resolved == 0 && attempted > 0)
                            {
                                LogService.Warning(
                                    "ScanDocument: résolution de porteur — {Attempted} tentative(s), {Resolved} résolu(s), {CategoryZero} filtré(s) à zéro par la catégorie déclarée — aucun porteur nommé alors que des porteurs existaient",
                                    attempted, resolved, categoryZero);
                            }
                            else
                            {
                                LogService.Info(
                                    "ScanDocument: résolution de porteur — {Attempted} tentative(s), {Resolved} résolu(s), {CategoryZero} filtré(s) à zéro par la catégorie déclarée",
                                    attempted, resolved, categoryZero);
                            }
                        }
                    }
                    catch (Exception hostEx)
                    {
                        LogService.Warning("ScanDocument: résolution du porteur échouée ({Message})", hostEx.Message);
                    }
                }

                // Grid or host failures still return the list that was read.
                return instances;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "RevitReadService.ScanDocument failed");
                return new List<ReservationEntry>();
            }
        }

        public static ReservationEntry? ReadEntry(FamilyInstance fi, Document doc)
        {
            if (fi == null) return null;

            try
            {
                long elementId = RevitVersionHelper.GetId(fi.Id);
                string familyName = fi.Symbol?.FamilyName ?? "";

                // En projet cloud : UID métier persistant porté par l'élément.
                // Hors cloud : id. local stable "rsv_{elementId}".
                string uid;
                // In a cloud project the uid comes from ElementUidService.TryGetUid. Otherwise it
                // is built from the element id, so element 12345 gives "rsv_12345".
                if (CloudSession.IsCloudProject)
                    ElementUidService.TryGetUid(fi, out uid);
                else
                    uid = $"rsv_{elementId}";

                // CreatedAt and CreatedBy record the moment of the scan and the current user, not
                // anything stored on the element.
                var entry = new ReservationEntry
                {
                    RevitElementId = elementId,
                    RevitUniqueId  = fi.UniqueId,
                    Uid            = uid,

                    Number     = ReadStringParam(fi, "ELTELOR_OPENING_NUMBER"),
                    Lot        = ReadStringParam(fi, "ELTELOR_OPENING_DISCIPLINE"),
                    HostType   = ReadStringParam(fi, "ELTELOR_OPENING_HOST"),
                    Shape      = DetermineShape(familyName),

                    CreatedAt  = DateTime.UtcNow,
                    CreatedBy  = PermissionService.GetCurrentUserId(),

                    OriginXyz  = GetOriginXyz(fi),
                    IsLocked   = fi.Pinned
                };

                var level = doc.GetElement(fi.LevelId) as Level;
                entry.Level = level?.Name ?? "";
                if (level != null)
                    entry.LevelElevation = Math.Round(GeometryHelper.FeetToM(level.Elevation), 4);

                // 0 stands for an instance with no host.
                entry.HostElementId = fi.Host != null ? RevitVersionHelper.GetId(fi.Host.Id) : 0;

                // Nom du porteur direct de l'instance, s'il est lisible ; un
                // échec de lecture est simplement ignoré.
                try
                {
                    string? hostName = fi.Host?.Name;
                    if (!string.IsNullOrWhiteSpace(hostName)) entry.HostName = hostName.Trim();
                }
                catch { }

                // The shape comes from the family name: cylinders read a diameter, every other
                // shape reads width and height.
                if (entry.Shape == "cylinder")
                {
                    double? dia = ReadDoubleParam(fi, "ELTELOR_OPENING_DIAMETER");
                    // Feet are converted to cm and then times 10 to mm, rounded to 0.1: 0.5 ft
                    // gives 15.24 cm, which gives 152.4 mm.
                    if (dia.HasValue) entry.DiameterMm = Math.Round(GeometryHelper.FeetToCm(dia.Value) * 10.0, 1);
                }
                else
                {
                    var w = ReadDoubleParam(fi, "ELTELOR_OPENING_WIDTH");
                    var h = ReadDoubleParam(fi, "ELTELOR_OPENING_HEIGTH");
                    if (w.HasValue) entry.WidthCm = Math.Round(GeometryHelper.FeetToCm(w.Value), 1);
                    if (h.HasValue) entry.HeightCm = Math.Round(GeometryHelper.FeetToCm(h.Value), 1);
                }

                // The instance elevation parameter is preferred. Otherwise origin Z minus level
                // elevation is used: Z 12 ft on a level at 10 ft gives 2 ft, which is 0.6096 m.
                var offsetParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (offsetParam != null && offsetParam.StorageType == StorageType.Double)
                {
                    entry.ElevationFromLevel = Math.Round(GeometryHelper.FeetToM(offsetParam.AsDouble()), 4);
                }
                else if (entry.OriginXyz != null && level != null)
                {
                    entry.ElevationFromLevel = Math.Round(GeometryHelper.FeetToM(entry.OriginXyz[2] - level.Elevation), 4);
                }

                // Called only after elevations and sizes are filled in.
                entry.RecalculateAiSol();

                string? revitStatus = ReadStringParam(fi, "ELTELOR_OPENING_STATUS");
                // A missing status becomes "", which maps to "new".
                entry.SetCoordStatus(MapRevitStatus(revitStatus ?? ""));

                return entry;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "RevitReadService.ReadEntry failed for element {Id}",
                    RevitVersionHelper.GetId(fi?.Id ?? ElementId.InvalidElementId));
                return null;
            }
        }

        public static double[]? GetOriginXyz(FamilyInstance fi)
        {
            try
            {
                // Only point-located instances have an origin; any other location gives null.
                // Coordinates stay in Revit feet.
                if (fi?.Location is not LocationPoint lp) return null;
                var p = lp.Point;
                return new[] { p.X, p.Y, p.Z };
            }
            catch { return null; }
        }

        private static string DetermineShape(string familyName)
            => familyName.IndexOf("CIRC", StringComparison.OrdinalIgnoreCase) >= 0 ? "cylinder" : "rectangle";

        /// <summary>
        /// French and English labels map onto the same states, and unknown or empty text gives
        /// "new". For example, "Modifié" lowercases to "modifié", which maps to "active".
        /// </summary>
        private static string MapRevitStatus(string raw) => raw?.ToLowerInvariant() switch
        {
            "new" => "new",
            "active" => "active",
            "reviewed" => "reviewed",
            "approved" => "approved",
            "resolved" => "resolved",
            "supprimé" or "deleted" => "deleted",
            "correct" => "reviewed",
            "modified" or "modifié" => "active",
            "ajouté" or "added" => "new",
            _ => "new"
        };

        private static string? ReadStringParam(FamilyInstance fi, string paramName)
        {
            try
            {
                var p = fi.LookupParameter(paramName);
                if (p == null) return null;
                // Non-string parameters return AsValueString, the display-formatted text with
                // units, rather than the raw value.
                string? val = p.StorageType == StorageType.String
                    ? p.AsString() : p.AsValueString();
                return val?.Trim();
            }
            catch { return null; }
        }

        private static double? ReadDoubleParam(FamilyInstance fi, string paramName)
        {
            try
            {
                var p = fi.LookupParameter(paramName);
                if (p == null || p.StorageType != StorageType.Double) return null;
                double val = p.AsDouble();
                // NaN and non-double storage are both reported as null, the same as a missing
                // parameter.
                return double.IsNaN(val) ? (double?)null : val;
            }
            catch { return null; }
        }
    }
}
