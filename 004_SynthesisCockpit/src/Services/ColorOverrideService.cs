/*
 * Colors reservation elements in a Revit view by lot code or by coordination status, and can clear
 * those overrides again. Each public method opens one transaction and looks up the solid fill
 * pattern once. It then builds a fresh OverrideGraphicSettings for each reservation and applies it
 * to the element whose id RevitVersionHelper.MakeId builds from RevitElementId. A reservation
 * whose key has no entry in the matching table is skipped and keeps its current overrides. Any
 * exception is logged and rethrown, and leaving the using block without Commit disposes the
 * transaction, which Revit rolls back.
 */
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services
{
    public static class ColorOverrideService
    {
        // Couleurs par défaut selon la charte
        private static readonly Dictionary<string, Color> LotColors = new Dictionary<string, Color>
        {
            { "CVC", new Color(0x37, 0x8A, 0xDD) },
            { "PLB", new Color(0xD4, 0x53, 0x7E) },
            { "CFO", new Color(0x63, 0x99, 0x22) },
            { "CUI", new Color(0xEF, 0x9F, 0x27) },
            { "SYN", new Color(0x7F, 0x77, 0xDD) }
        };

        /// <summary>
        /// Keyed by ReservationEntry.CoordStatus and also case-sensitive: "active" matches, while
        /// "Active" is skipped.
        /// </summary>
        private static readonly Dictionary<string, Color> StatusColors = new Dictionary<string, Color>
        {
            { "new", new Color(0x7F, 0x2F, 0xBE) },
            { "active", new Color(0xEF, 0x9F, 0x27) },
            { "reviewed", new Color(0x00, 0xC9, 0xA7) },
            { "approved", new Color(0x14, 0xC8, 0x98) },
            { "resolved", new Color(0x3B, 0x82, 0xF6) },
            { "deleted", new Color(0xE2, 0x4B, 0x4A) }
        };

        public static void ApplyByLot(View view, IEnumerable<ReservationEntry> reservations, Document doc)
        {
            try
            {
                using (var trans = new Transaction(doc, "OM — Coloration par lot"))
                {
                    trans.Start();
                    // Looked up once per transaction rather than once per element;
                    // InvalidElementId here means only the color is written.
                    var solidId = GetSolidFillPatternId(doc);
                    foreach (var r in reservations)
                    {
                        // A lot with no entry, such as "XYZ", leaves that element untouched. A
                        // null Lot makes TryGetValue throw, which aborts the whole batch through
                        // the catch below.
                        if (LotColors.TryGetValue(r.Lot, out var color))
                        {
                            var ogs = new OverrideGraphicSettings();
                            SetFillColor(ogs, color, solidId);
                            view.SetElementOverrides(RevitVersionHelper.MakeId(r.RevitElementId), ogs);
                        }
                    }
                    trans.Commit();
                    // Count() enumerates reservations a second time and counts every entry,
                    // including those skipped for lack of a color.
                    LogService.Info("ColorOverride par lot appliqué sur {Count} RSV", reservations.Count());
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ColorOverrideService.ApplyByLot failed");
                throw;
            }
        }

        public static void ApplyByStatus(View view, IEnumerable<ReservationEntry> reservations, Document doc)
        {
            try
            {
                using (var trans = new Transaction(doc, "OM — Coloration par statut"))
                {
                    trans.Start();
                    var solidId = GetSolidFillPatternId(doc);
                    foreach (var r in reservations)
                    {
                        if (StatusColors.TryGetValue(r.CoordStatus, out var color))
                        {
                            var ogs = new OverrideGraphicSettings();
                            SetFillColor(ogs, color, solidId);
                            view.SetElementOverrides(RevitVersionHelper.MakeId(r.RevitElementId), ogs);
                        }
                    }
                    trans.Commit();
                    LogService.Info("ColorOverride par statut appliqué sur {Count} RSV", reservations.Count());
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ColorOverrideService.ApplyByStatus failed");
                throw;
            }
        }

        /// <summary>
        /// Applies an empty OverrideGraphicSettings to every reservation element. This removes all
        /// per-element overrides on it in this view, not only the colors set by ApplyByLot or
        /// ApplyByStatus.
        /// </summary>
        public static void ResetAll(View view, IEnumerable<ReservationEntry> reservations, Document doc)
        {
            try
            {
                using (var trans = new Transaction(doc, "OM — Réinitialiser couleurs"))
                {
                    trans.Start();
                    foreach (var r in reservations)
                    {
                        view.SetElementOverrides(RevitVersionHelper.MakeId(r.RevitElementId), new OverrideGraphicSettings());
                    }
                    trans.Commit();
                    LogService.Info("ColorOverride réinitialisé.");
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ColorOverrideService.ResetAll failed");
                throw;
            }
        }

        /// <summary>
        /// Colors the surface foreground. The solid pattern is attached only when one was found;
        /// otherwise the color alone is set.
        /// </summary>
        private static void SetFillColor(OverrideGraphicSettings ogs, Color color, ElementId solidId)
        {
            ogs.SetSurfaceForegroundPatternColor(color);
            if (solidId != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solidId);
            }
        }

        /// <summary>
        /// Returns the id of the first fill pattern element whose pattern is a solid fill. It
        /// returns InvalidElementId if none exists or if the lookup throws, so a failed lookup does
        /// not stop coloring.
        /// </summary>
        private static ElementId GetSolidFillPatternId(Document doc)
        {
            try
            {
                var fp = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                return fp?.Id ?? ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }
    }
}
