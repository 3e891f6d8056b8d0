/*
 * Selects and shows one element in the active document when Revit raises the external event, then
 * fills a reservation entry's category, family name and 128×128 type preview. The caller sets
 * TargetElementId and TargetEntry before raising the event, and Execute reads whatever values they
 * hold when it runs. Preview data is gathered on the Revit thread and only assigned inside the WPF
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Events
{
    // ------------------------------------------------------------
    //  Handler de sélection dédié : sélectionne et affiche l'élément
    //  cible dans le document actif sur le thread API Revit
    //  (IExternalEventHandler), puis renseigne l'aperçu de l'entry.
    // ------------------------------------------------------------
    public class SelectionEventHandler : IExternalEventHandler
    {
        public long TargetElementId { get; set; }
        public ReservationEntry? TargetEntry { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                // Zero or negative ids are ignored, so a handler with no target set does nothing.
                if (TargetElementId <= 0) return;

                var uiDoc = app.ActiveUIDocument;
                if (uiDoc?.Document == null) return;

                var eid = new ElementId(TargetElementId);
                var elem = uiDoc.Document.GetElement(eid);
                // An id that no longer resolves in the active document leaves the selection
                // unchanged.
                if (elem == null) return;

                uiDoc.Selection.SetElementIds(new List<ElementId> { eid });
                uiDoc.ShowElements(new List<ElementId> { eid });

                // On récupère les infos de l'élément sélectionné pour l'afficher.
                FetchPreviewData(elem, TargetEntry);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SelectionEventHandler failed for ElementId {Id}", TargetElementId);
            }
        }

        /// <summary>Récupère les infos d'aperçu de l'élément et les pousse sur l'entry.</summary>
        private void FetchPreviewData(Autodesk.Revit.DB.Element elem, ReservationEntry? entry)
        {
            // Without an entry, the element is still selected and shown, but no preview data is
            // read.
            if (entry == null) return;

            try
            {
                var categoryName = elem.Category?.Name ?? "—";
                // Elements that are not family instances get "—" for the family name and no
                // preview image.
                var familyName = (elem as FamilyInstance)?.Symbol?.FamilyName ?? "—";

                System.Windows.Media.ImageSource? preview = null;
                var fi = elem as FamilyInstance;
                if (fi?.Symbol != null)
                {
                    // GetPreviewImage can return null; the bitmap is disposed once it has been
                    // converted to an ImageSource.
                    using var bmp = fi.Symbol.GetPreviewImage(new System.Drawing.Size(128, 128));
                    if (bmp != null)
                        preview = GdiInterop.ToBitmapSource(bmp);
                }

                // Les setters d'entry déclenchent PropertyChanged — dispatch WPF requis
                RevitContextService.WpfDispatch.Invoke(() =>
                {
                    entry.CategoryName = categoryName;
                    entry.FamilyName = familyName;
                    entry.FamilyPreviewSource = preview;
                });
            }
            catch (Exception ex)
            {
                // Errors are logged with the target id; the selection already made is kept.
                LogService.Error(ex, "FetchPreviewData failed for ElementId {Id}", TargetElementId);
            }
        }

        public string GetName() => "SynthesisCockpit.SelectionEvent";

    }
}
