using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Production.Models;
using Production.Services.Data.Viewpoints;
using Serilog;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Production.Services.Revit
{
    /// <summary>
    /// Puts a stored BCF viewpoint back on the screen of the *current* document: the recorded drawing view
    /// and its zoom, the camera, the section box and crop region of the 3D view, and which elements were
    /// selected.
    ///
    /// <para>Never throws. Whatever cannot be restored (a view that cannot be activated, an element that
    /// cannot be found) becomes a note in the result.</para>
    /// </summary>
    internal static class ViewpointReplayEngine
    {
        // ── public API ──

        public static ShowResult Replay(
            UIApplication? app,
            BcfViewpoint? viewpoint,
            ViewpointExtras? extras,
            bool alignCamera)
        {
            // Every failure past the two guards below ends in the outer catch as a "failed
            // unexpectedly" result, so Replay never throws to its caller; the local catches
            // further down keep partial success instead of reaching it.
            try
            {
                var uidoc = app?.ActiveUIDocument;
                var doc = uidoc?.Document;
                // A closed or invalidated document fails the replay before any note is collected;
                // nothing is activated or selected.
                if (doc is null || !doc.IsValidObject)
                    return ShowResult.Fail("Bcf_ShowFailedNoDocument");
                if (viewpoint is null)
                    return ShowResult.Fail("Bcf_ShowFailedNoViewpoint");

                // Notes gather in the order the steps run, so the reader sees view problems before
                // camera, frame and selection notes.
                var notes = new List<ShowNote>();

                // Resolve the recorded drawing view first: a view-scoped camera, section box and crop are
                // only meaningful on THAT view.
                var originView = ResolveOriginView(doc, extras, notes);

                // Bring the recorded camera and geometry into this document's frame before anything uses them.
                var exchangeUnit = ExchangeFrameSetting.Read(doc);
                // These four are filled only by ToInternalFrame; a damaged record leaves decision
                // null, and that null reaches ReplayFrameNotes.For unchanged.
                ReplayFrameDecision? decision;
                bool frameUnreadable;
                bool geometryDropped;
                ToInternalFrame(
                    doc, viewpoint.Camera, extras, exchangeUnit,
                    out decision, out frameUnreadable, out geometryDropped, out var camera, out var geometry);

                // Stays false unless the camera transaction is actually attempted, so a dropped
                // geometry is reported as dropped on the view only when there was a view to drop
                // it from.
                bool geometryDroppedOnView = false;
                bool viewActivated = false;
                bool cameraApplied = false;
                bool sectionBoxApplied = false;
                bool viewportChanged = false;

                // The branch follows the stored camera, not the converted one: a camera dropped by
                // the frame conversion still takes the 3D path and is then skipped inside the
                // transaction.
                if (viewpoint.Camera is null)
                {
                    // No camera, but a drawing-view origin: show that drawing view and its recorded zoom only.
                    if (originView is null && extras?.DrawingView is { } drawing)
                    {
                        // The recorded view is gone: look the drawing view up by name in the whole document.
                        var byName = FindViewByName(doc, drawing);
                        // A missing name-matched view is only a note; the selection below is still
                        // replayed.
                        if (byName is null)
                        {
                            // The note carries the recorded name so the user can look for the view
                            // by hand.
                            notes.Add(ShowNote.Of("Bcf_ShowNoteDrawingViewMissing", drawing.Name));
                        }
                        else if (!ReferenceEquals(byName, uidoc.ActiveView)
                            && byName.Id != uidoc.ActiveView?.Id)
                        {
                            // A view of the same name turned up: it is activated, but no zoom is replayed on it.
                            viewActivated = TryActivate(uidoc, byName, notes);
                        }
                    }
                    else if (originView is null)
                    {
                        // There was a view, but the document no longer has it — the note stands alone.
                        if (PlatePartition.OriginViewId(extras) is not null)
                            notes.Add(ShowNote.Of("Bcf_ShowNoteViewGone"));
                    }
                    else
                    {
                        // The zoom is replayed when the view was activated now, or when it already
                        // was the active view and activation was not needed.
                        viewActivated = TryActivate(uidoc, originView, notes);
                        if (viewActivated || originView.Id == uidoc.ActiveView?.Id)
                        {
                            // |= keeps any earlier change; false here means no zoom, an unusable
                            // zoom or no open window.
                            viewportChanged |= ApplyViewZoom(uidoc, originView, extras);
                        }
                    }
                }
                else
                {
                    // The recorded view if it is 3D, else the active 3D view, else (no recorded view) a default 3D view.
                    var placedView = (originView as View3D)
                        ?? uidoc.ActiveView as View3D
                        ?? (originView is null ? Default3DView(doc) : null);

                    // Reached when the recorded view exists but is not 3D and the active view is
                    // not 3D either: the default 3D view is only a fallback when no view was
                    // recorded at all.
                    if (placedView is null)
                    {
                        // Without a 3D view the camera, section box and crop are all skipped, but
                        // the selection still runs.
                        notes.Add(ShowNote.Of("Bcf_ShowNoteNo3dView"));
                    }
                    else
                    {
                        // A failed activation adds its own note, yet the camera is still written
                        // to the view, so it shows the next time that view is opened.
                        if (!ReferenceEquals(placedView, uidoc.ActiveView))
                            viewActivated = TryActivate(uidoc, placedView, notes);

                        // With alignCamera off, the view is still switched but the stored geometry
                        // is left untouched, so the section box and crop stay as the user had
                        // them.
                        if (!alignCamera)
                        {
                            notes.Add(ShowNote.Of("Bcf_ShowNoteCameraSkipped"));
                        }
                        else
                        {
                            // Camera, section box and crop are written in one transaction, so one
                            // undo step reverts all three.
                            using var txn = new Transaction(doc, "Lordador · Show viewpoint");
                            try
                            {
                                txn.Start();

                                // Camera first, box and crop after: the crop depends on whether the camera was applied.
                                geometryDroppedOnView = geometryDropped;
                                // A dropped geometry means camera is null here; the short-circuit
                                // keeps the null-forgiving camera! from ever being decoded.
                                cameraApplied = !geometryDropped && ApplyCamera(placedView, camera!, notes);
                                // The section box is applied even when the camera was not: it
                                // comes from the geometry, not from the camera.
                                sectionBoxApplied = ApplySectionBox(placedView, geometry, notes,
                                    out bool boxStateChanged);
                                // Receives cameraApplied so the crop rules can leave the crop
                                // untouched when the camera did not land.
                                bool cropStateChanged = ApplyCropBox(
                                    placedView, geometry, camera, cameraApplied);
                                // Non-short-circuit | so both change flags are always counted.
                                viewportChanged |= boxStateChanged | cropStateChanged;

                                // Commit comes before the framing below: ApplyFraming reads the
                                // zoom corners of the open window, which reflect the committed
                                // orientation.
                                txn.Commit();
                            }
                            catch (ApplicationException exCam)
                            {
                                // Transaction scope, not the whole replay: the camera failing must not
                                // throw away a view that already opened.
                                Log.Warning(exCam, "Viewpoint replay transaction failed");
                                // A failed rollback is only logged; the outer state flags are
                                // reset either way.
                                try { if (txn.HasStarted()) txn.RollBack(); }
                                catch (ApplicationException rb) { Log.Debug(rb, "Replay rollback failed"); }
                                // Every flag is reset, because a rolled-back transaction leaves
                                // none of its writes in place.
                                cameraApplied = false;
                                sectionBoxApplied = false;
                                viewportChanged = false;
                                // The same note as a camera refused by SetOrientation, so the user
                                // sees one message for both.
                                notes.Add(ShowNote.Of("Bcf_ShowNoteCameraFailed"));
                            }

                            // Only an orthogonal camera has a view-to-world scale to replay; a
                            // perspective view keeps its framing.
                            if (cameraApplied && IsOrthogonal(camera!))
                            {
                                // Runs outside the transaction: zooming a window changes no model
                                // data.
                                ApplyFraming(uidoc, placedView, camera!, notes);
                            }
                        }
                    }
                }

                // What the frame conversion did to the geometry, as a note of its own.
                var frameNote = ReplayFrameNotes.For(
                    decision, exchangeUnit, frameUnreadable, cameraApplied, sectionBoxApplied,
                    geometryDroppedOnView);
                // null means there is nothing worth saying about the frame, such as a record with
                // no frame conversion.
                if (frameNote != null)
                    notes.Add(ShowNote.Of(frameNote.Key,
                        [.. System.Linq.Enumerable.Select(frameNote.LabelKeys, static k => (object)new ShowNoteLabel(k))]));

                // The selection runs on every path, even when no view could be shown, so the
                // recorded elements can still be found.
                ApplySelection(doc, uidoc, viewpoint, notes, out int selectedCount, out int missingCount);

                // The repaint is skipped when nothing on screen changed, so an idle replay does
                // not force a redraw.
                if (cameraApplied || sectionBoxApplied || viewportChanged)
                    RefreshViewport(uidoc);

                // ViewActivated is false when the view was already active; a missing view is
                // reported through Notes, not through this flag.
                return new ShowResult
                {
                    ViewActivated = viewActivated,
                    CameraApplied = cameraApplied,
                    SectionBoxApplied = sectionBoxApplied,
                    SelectedCount = selectedCount,
                    MissingCount = missingCount,
                    Notes = notes,
                };
            }
            catch (System.Exception ex)
            {
                // The outer catch is the guarantee of the class: any exception becomes a failed
                // result with its message.
                Log.Error(ex, "Viewpoint replay failed unexpectedly");
                // Notes gathered before the exception are lost; the result carries only the
                // failure key and message.
                return ShowResult.Fail("Bcf_ShowFailedUnexpected", ex.Message);
            }
        }

        // ── repaint ──

        /// <summary>
        /// Repaints the active view so the applied camera, section box and zoom show at once. Revit may
        /// refuse a refresh while it is busy; that is only logged.
        /// </summary>
        private static void RefreshViewport(UIDocument uidoc)
        {
            // Revit may refuse a refresh while it is busy; the replay has already done its work,
            // so this only logs.
            try { uidoc.RefreshActiveView(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Log.Debug(ex, "RefreshActiveView refused after a replay");
            }
        }

        // ── unit replay ──

        /// <summary>
        /// Brings the recorded camera, section box and framing into this document's own frame before
        /// anything else is read. When the recorded frame cannot be read in this document and the rules
        /// say so, the geometry is dropped rather than placed; a damaged record drops it as well.
        /// <paramref name="decision"/> tells the caller what to note about it.
        /// </summary>
        private static void ToInternalFrame(
            Document doc, BcfCamera? stored, ViewpointExtras? extras, ExchangeFrameKind documentKind,
            out ReplayFrameDecision? decision, out bool frameUnreadable, out bool geometryDropped,
            out BcfCamera? camera, out ViewpointExtras? geometry)
        {
            // Every out value is set before the try, so an early return leaves a consistent
            // result: no decision, nothing dropped, the record as stored.
            decision = null;
            frameUnreadable = false;
            geometryDropped = false;
            camera = stored;
            geometry = extras;

            try
            {
                decision = ReplayFrameRules.Decide(extras, documentKind);
                // When the rules see nothing to convert, camera and geometry stay the stored
                // values as they are.
                if (!decision.Convert) return;

                var frame = ExchangeFrameReader.For(doc, decision.Kind, out frameUnreadable);
                // An unreadable frame alone does not drop the geometry; only the rules decide, and
                // otherwise the conversion runs with the frame it got.
                if (frameUnreadable && ReplayFrameRules.DropsGeometryWhenFrameUnreadable(decision))
                {
                    Log.Warning(
                        "Recorded exchange frame {Frame} unreadable in this document; geometry not replayed",
                        ExchangeFrameKinds.ToWire(decision.Kind));
                    // camera null together with geometryDropped keeps ApplyCamera from running at
                    // all in Replay.
                    geometryDropped = true;
                    camera = null;
                    // The 2D parts stay, so a drawing view and its zoom can still be replayed.
                    geometry = WithoutGeometry(extras);
                    return;
                }

                (camera, geometry) = FrameGeometry.ToInternal(stored, extras, frame);
            }
            catch (ViewpointDataException ex)
            {
                // A damaged record cannot hold up the rest of the replay.
                Log.Warning(ex, "Viewpoint frame unusable; its geometry is not replayed");
                // decision is reset to null so no frame note speaks of a conversion that never
                // finished.
                decision = null;
                frameUnreadable = false;
                geometryDropped = false;
                camera = null;
                // As with an unreadable frame, only the non-geometric parts of the record are
                // kept.
                geometry = WithoutGeometry(extras);
            }
        }

        /// <summary>
        /// Keeps the record's version, frame, import data, origin, drawing view and 2D zoom, and drops the
        /// rest of its geometry.
        /// </summary>
        private static ViewpointExtras? WithoutGeometry(ViewpointExtras? extras) => extras is null
            ? null
            : new ViewpointExtras
            {
                Version = extras.Version,
                Frame = extras.Frame,
                Imported = extras.Imported,
                Origin = extras.Origin,
                DrawingView = extras.DrawingView,
                ViewZoom = extras.ViewZoom,
            };

        // ── view resolution ──

        private static bool IsOrthogonal(BcfCamera? camera)
            => camera is not null
            && string.Equals(camera.Type, "orthogonal", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the recorded drawing view by its UniqueId; null when none was recorded or it no longer
        /// resolves to a view.
        /// </summary>
        private static View? ResolveOriginView(
            Document doc, ViewpointExtras? extras, List<ShowNote> notes)
        {
            var uid = extras?.Origin?.ViewUniqueId;
            // Both null and empty count as "no view recorded", which sends Replay to its
            // fallbacks.
            if (string.IsNullOrEmpty(uid)) return null;

            try
            {
                // A UniqueId that now names a non-view element also gives null through the
                // as-cast.
                return doc.GetElement(uid) as View;
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Origin view {UniqueId} could not be resolved", uid);
                // An unresolved id is treated like a deleted view.
                return null;
            }
        }

        /// <summary>
        /// Best-effort lookup of a view by name (and, when recorded, by Revit view type), used when the
        /// recorded drawing-view UniqueId no longer resolves. An exact name match is tried first, then a
        /// case-insensitive one; among the matches a view of the recorded type wins, else the first.
        /// </summary>
        private static View? FindViewByName(Document doc, DrawingView drawing)
        {
            try
            {
                // Browser, internal and undefined views and templates are left out, because none
                // of them can be shown as a drawing view.
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();
                var candidates = views.Where(v =>
                    !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                    && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined)
                    .ToList();

                // Case-sensitive first, so an exact name wins over a name that differs only in
                // letter case.
                var exact = candidates.Where(v => string.Equals(v.Name, drawing.Name, System.StringComparison.Ordinal)).ToList();
                if (exact.Count == 0)
                    exact = candidates.Where(v => string.Equals(v.Name, drawing.Name, System.StringComparison.OrdinalIgnoreCase)).ToList();
                if (exact.Count == 0) return null;

                // The recorded type only breaks ties between views of the same name; it never
                // turns a name match away.
                if (drawing.ViewType is int vt)
                {
                    // Compared as int, so it depends on the recorded number matching Revit's
                    // ViewType values.
                    var typed = exact.FirstOrDefault(v => (int)v.ViewType == vt);
                    if (typed is not null) return typed;
                }
                // With no typed match, the first match in collector order is used.
                return exact[0];
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Views could not be searched for {Name}", drawing.Name);
                return null;
            }
        }

        /// <summary>
        /// Picks a 3D view to put the camera on among the printable non-template 3D views: the one named
        /// "{3D}", else the first orthogonal one, else any. <see langword="null"/> when there is none.
        /// </summary>
        private static View3D? Default3DView(Document doc)
        {
            try
            {
                // Views that cannot be printed are left out, along with templates.
                var all = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted)
                    .ToList();

                // The order sets the preference: the name "{3D}", then any orthogonal view, then
                // any 3D view at all.
                return all.FirstOrDefault(v =>
                    string.Equals(v.Name, "{3D}", System.StringComparison.Ordinal))
                    ?? all.FirstOrDefault(v => !v.IsPerspective)
                    ?? all.FirstOrDefault();
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "No default 3D view could be found");
                return null;
            }
        }

        // ── drawing-view framing ──

        /// <summary>
        /// Re-applies the recorded zoom area of a 2D drawing view. False when no zoom was recorded, the
        /// recorded zoom is unusable or the view has no open window — never throws.
        /// </summary>
        private static bool ApplyViewZoom(UIDocument uidoc, View view, ViewpointExtras? extras)
        {
            var zoom = extras?.ViewZoom;
            // No recorded zoom is an ordinary case, not a note.
            if (zoom is null) return false;

            try
            {
                // The corners come from the recorded zoom expressed in the view's own plane, using
                // its origin and its right and up directions.
                if (!ViewZoomGeometry.TryCorners(zoom,
                        new[] { view.Origin.X, view.Origin.Y, view.Origin.Z },
                        new[] { view.RightDirection.X, view.RightDirection.Y, view.RightDirection.Z },
                        new[] { view.UpDirection.X, view.UpDirection.Y, view.UpDirection.Z },
                        out var lowerLeft, out var upperRight))
                {
                    Log.Debug("2D zoom of view {View} not usable; view left as it is", view.Name);
                    return false;
                }

                // A view can be active without an open window; only an open window can be zoomed.
                var uiView = System.Linq.Enumerable.FirstOrDefault(uidoc.GetOpenUIViews(), u => u.ViewId == view.Id);
                if (uiView is null)
                {
                    Log.Debug("2D zoom: view {View} has no open window", view.Name);
                    return false;
                }

                // Revit fits the rectangle to the window, so a window of a different aspect shows
                // more on one axis.
                uiView.ZoomAndCenterRectangle(
                    new XYZ(lowerLeft[0], lowerLeft[1], lowerLeft[2]),
                    new XYZ(upperRight[0], upperRight[1], upperRight[2]));
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "2D zoom of view {View} could not be applied", view.Name);
                return false;
            }
        }

        // ── ui ──

        private static bool TryActivate(UIDocument uidoc, View view, List<ShowNote> notes)
        {
            try
            {
                // Setting ActiveView can throw, for example while Revit is busy; the caller learns
                // of that through the false result and the note.
                uidoc.ActiveView = view;
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "Could not activate view {View}", view.Name);
                notes.Add(ShowNote.Of("Bcf_ShowNoteViewNotActivatable", view.Name));
                return false;
            }
        }

        // ── replay steps ──

        private static bool ApplyCamera(View3D view, BcfCamera camera, List<ShowNote> notes)
        {
            // A camera the codec refuses becomes the "camera unusable" note rather than a failed replay,
            // because the view alone is still useful.
            if (!CameraCodec.TryDecode(camera,
                    out var eye, out var forward, out var up))
            {
                // A camera the codec refuses is reported before any Revit call is made.
                notes.Add(ShowNote.Of("Bcf_ShowNoteCameraUnusable"));
                return false;
            }

            try
            {
                // ViewOrientation3D takes eye, up, forward in that order, unlike the eye, forward,
                // up that TryDecode returns.
                view.SetOrientation(new ViewOrientation3D(new XYZ(eye[0], eye[1], eye[2]), new XYZ(up[0], up[1], up[2]), new XYZ(forward[0], forward[1], forward[2])));
                return true;
            }
            catch (ApplicationException ex)
            {
                // Revit can still refuse a decoded camera; the view keeps its own orientation.
                Log.Warning(ex, "SetOrientation refused the stored camera");
                notes.Add(ShowNote.Of("Bcf_ShowNoteCameraFailed"));
                return false;
            }
        }

        /// <summary>
        /// Brings the section state back out of the record: the recorded section box when the rules say
        /// to apply it, else the recorded clipping planes fitted into a box, else the view's section box
        /// is switched off.
        /// </summary>
        private static bool ApplySectionBox(View3D view, ViewpointExtras? extras, List<ShowNote> notes,
            out bool stateChanged)
        {
            stateChanged = false;
            // The rules pick one of Apply, Off or another state from the record; a null record
            // still reaches them.
            var state = ViewStateReplayRules.SectionBoxFor(extras);

            // Apply with an extent Revit refuses falls through to the "unusable" note and switches
            // the box off.
            if (state == SectionBoxReplay.Apply
                && TrySetSectionBox(view, extras!.SectionBox!))
            {
                notes.Add(ShowNote.Of("Bcf_ShowNoteSectionBox"));
                stateChanged = true;
                return true;
            }

            // Clipping planes are consulted only when the rules say Off, so a recorded box always
            // wins over planes.
            if (state == SectionBoxReplay.Off
                && extras?.ClippingPlanes is { Length: > 0 } planes)
            {
                // That path sets stateChanged and its own notes itself.
                return ApplyClippingPlanes(view, planes, notes, out stateChanged);
            }

            // Off with no planes is quiet; any other state that reaches here was meant to apply
            // and failed.
            if (state != SectionBoxReplay.Off)
                notes.Add(ShowNote.Of("Bcf_ShowNoteSectionBoxUnusable"));

            // Switching the box off keeps the old box from cutting the restored view; the result
            // is still false, since no recorded box was applied.
            stateChanged = TurnSectionBoxOff(view);
            return false;
        }

        /// <summary>
        /// Fits the recorded clipping planes into a section box; when they do not form a box the section
        /// box is switched off and a note says why.
        /// </summary>
        private static bool ApplyClippingPlanes(View3D view, ClippingPlane[] planes, List<ShowNote> notes,
            out bool stateChanged)
        {
            // The model extent is read lazily, only if the rules need it, for example to close
            // open sides.
            var outcome = ClippingBoxReplay.Resolve(
                planes, () => ModelExtentReader.Read(view.Document), out SectionBoxExtent box);

            // A Built outcome that Revit then refuses gets the "unusable" note, not the "not a
            // box" note.
            if (outcome == ClippingBoxOutcome.Built && TrySetSectionBox(view, box))
            {
                notes.Add(ShowNote.Of("Bcf_ShowNoteClippingBox", planes.Length));
                stateChanged = true;
                return true;
            }

            notes.Add(outcome == ClippingBoxOutcome.NotABox
                ? ShowNote.Of("Bcf_ShowNoteClippingNotBox", planes.Length)
                : ShowNote.Of("Bcf_ShowNoteSectionBoxUnusable"));
            stateChanged = TurnSectionBoxOff(view);
            return false;
        }

        /// <summary>
        /// Switches the view's section box off; true when it was on.
        /// </summary>
        private static bool TurnSectionBoxOff(View3D view)
        {
            try
            {
                // Returns false when the box was already off, so the caller does not count a
                // repaint that changed nothing.
                if (!view.IsSectionBoxActive) return false;
                // Only the Active flag is cleared; the box extent stays on the view.
                view.IsSectionBoxActive = false;
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "The section box could not be switched off on view {View}", view.Name);
                return false;
            }
        }

        /// <summary>
        /// Sets the view's section box, with Active forced on — without that the new extent would not cut
        /// anything. Returns false when Revit refuses the recorded extent.
        /// </summary>
        private static bool TrySetSectionBox(View3D view, SectionBoxExtent box)
        {
            // TrySetSectionBox is always called inside Replay's open transaction.
            try
            {
                // Metres over the codec, Revit's internal foot on the box.
                var minFt = UnitConversion.MetresToFeet(box.Min);
                var maxFt = UnitConversion.MetresToFeet(box.Max);
                var native = new BoundingBoxXYZ
                {
                    Min = new XYZ(minFt[0], minFt[1], minFt[2]),
                    Max = new XYZ(maxFt[0], maxFt[1], maxFt[2])
                };

                // A recorded orientation goes onto the box's Transform, so the box keeps the posture it
                // was recorded in.
                var box3 = box.Transform;
                // The Transform is only set when all four parts are recorded; otherwise the box
                // stays in identity posture, which keeps it aligned to the model axes.
                if (box3?.Origin != null && box3.BasisX != null && box3.BasisY != null && box3.BasisZ != null)
                {
                    // Only the origin is a length; the basis vectors are directions and get no
                    // unit conversion.
                    var originFt = UnitConversion.MetresToFeet(box3.Origin);
                    var t = Transform.Identity;
                    t.Origin = new XYZ(originFt[0], originFt[1], originFt[2]);
                    t.BasisX = new XYZ(box3.BasisX[0], box3.BasisX[1], box3.BasisX[2]);
                    t.BasisY = new XYZ(box3.BasisY[0], box3.BasisY[1], box3.BasisY[2]);
                    t.BasisZ = new XYZ(box3.BasisZ[0], box3.BasisZ[1], box3.BasisZ[2]);
                    native.Transform = t;
                }

                // The extent is set before Active is forced on, so the box never cuts with its old
                // extent.
                view.SetSectionBox(native);
                if (!view.IsSectionBoxActive)
                    view.IsSectionBoxActive = true;
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "SetSectionBox refused the stored extent");
                return false;
            }
        }

        /// <summary>
        /// Restores the view's crop region to the recorded state: the extent, then Active, then Visible.
        /// Values the view refuses are logged and left as they are — never thrown.
        /// </summary>
        private static bool ApplyCropBox(View3D view, ViewpointExtras? extras,
            BcfCamera? camera, bool cameraApplied)
        {
            // No recorded crop leaves the view's crop as it is, with no note.
            if (extras?.CropBox is null) return false;

            bool perspective;
            // A view whose projection cannot be read leaves the crop as it is.
            try { perspective = view.IsPerspective; }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "Projection of view {View} unreadable; crop region left as it is", view.Name);
                return false;
            }
            bool cameraPerspective = camera is not null
                && string.Equals(camera.Type, "perspective", System.StringComparison.OrdinalIgnoreCase);

            // The rules decide what of the crop is replayed; null leaves the crop region as it is.
            var replay = ViewStateReplayRules.CropFor(
                extras, cameraApplied, cameraPerspective, perspective);
            // null from the rules is logged as the camera not being applied, so the rules must
            // return null only in that case to keep the log accurate.
            if (replay is null)
            {
                Log.Debug("Crop region left as it is: the camera was not applied");
                return false;
            }

            // Extent before Active before Visible: switching the crop on over the old extent would
            // briefly cut the wrong area.
            bool changed = false;
            if (replay.SetExtent) changed |= TrySetCropExtent(view, replay.State);
            if (replay.Active is { } active) changed |= TrySetCropActive(view, active);
            // Visible is always applied, while Active and the extent only when the rules ask for
            // them.
            changed |= TrySetCropVisible(view, replay.Visible);
            return changed;
        }

        /// <summary>
        /// Writes the recorded region into the view's own crop frame. A region that cannot be mapped onto
        /// that frame leaves the extent as it is.
        /// </summary>
        private static bool TrySetCropExtent(View3D view, CropBoxState recorded)
        {
            try
            {
                var crop = view.CropBox;
                // A view without a crop box has no frame to map the region onto.
                if (crop is null) return false;

                // The region is mapped into the view's current crop frame and written back with
                // that same Transform, so only the corners move.
                var cropTransform = crop.Transform ?? Transform.Identity;
                var o = Xyz(cropTransform.Origin);
                var x = Xyz(cropTransform.BasisX);
                var y = Xyz(cropTransform.BasisY);
                var z = Xyz(cropTransform.BasisZ);
                if (!ViewStateReplayRules.TryMapIntoFrame(recorded, o, x, y, z,
                        out var lower, out var upper))
                {
                    Log.Warning(
                        "Recorded crop extent unusable on view {View}; extent left as it is", view.Name);
                    return false;
                }
                // An unchanged extent is not written, so it costs no change and no repaint.
                if (SameCorner(crop.Min, lower) && SameCorner(crop.Max, upper)) return false;

                view.CropBox = new BoundingBoxXYZ
                {
                    Transform = cropTransform,
                    Min = new XYZ(lower[0], lower[1], lower[2]),
                    Max = new XYZ(upper[0], upper[1], upper[2]),
                };
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "The crop extent could not be restored on view {View}", view.Name);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the value actually changed; a refused value is logged and counted
        /// as no change.
        /// </summary>
        private static bool TrySetCropActive(View3D view, bool active)
        {
            try
            {
                // Writing the same value is skipped, so an unchanged crop does not count as a
                // viewport change.
                if (view.CropBoxActive == active) return false;
                view.CropBoxActive = active;
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "CropBoxActive={Active} refused on view {View}", active, view.Name);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as TrySetCropActive: true only on a real change.
        /// </summary>
        private static bool TrySetCropVisible(View3D view, bool visible)
        {
            try
            {
                // Visible and Active are separate flags in Revit; either one can be on without the
                // other.
                if (view.CropBoxVisible == visible) return false;
                view.CropBoxVisible = visible;
                return true;
            }
            catch (ApplicationException ex)
            {
                Log.Warning(ex, "CropBoxVisible={Visible} refused on view {View}", visible, view.Name);
                return false;
            }
        }

        /// <summary>
        /// Same corner within 1e-6 internal units on every axis.
        /// </summary>
        private static bool SameCorner(XYZ? current, double[] wanted)
            => current is not null
            && System.Math.Abs(current.X - wanted[0]) < 0.000001
            && System.Math.Abs(current.Y - wanted[1]) < 0.000001
            && System.Math.Abs(current.Z - wanted[2]) < 0.000001;

        /// <summary>
        /// Re-applies the framing of an orthogonal viewpoint after its camera has been set.
        /// <para>
        /// There is no direct "set zoom" API: the visible extent of the open window is measured first, and
        /// Revit is then handed a rectangle of the recorded width in the window's proportions
        /// (<see cref="ViewportGeometry"/>).
        /// </para>
        /// </summary>
        private static void ApplyFraming(UIDocument uidoc, View3D view, BcfCamera camera, List<ShowNote> notes)
        {
            // The camera was already applied; without the scale only the zoom stays as it was.
            if (!camera.ViewToWorldScale.HasValue)
            {
                // Not a silent non-change: the camera direction is already in place, only the zoom is not.
                notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                return;
            }

            try
            {
                // The orientation was set on the view itself; zooming needs its open window, which
                // it may not have even after activation.
                var uiView = System.Linq.Enumerable.FirstOrDefault(uidoc.GetOpenUIViews(), u => u.ViewId == view.Id);
                if (uiView is null)
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }

                // GetZoomCorners gives two corners of the visible area; fewer than two means the
                // window cannot be measured.
                var corners = uiView.GetZoomCorners();
                if (corners is null || corners.Count < 2)
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }

                // The orientation just set.
                var orientation = view.GetOrientation();
                // The orientation is read back rather than taken from the stored camera, so the
                // framing uses what Revit actually kept.
                var forward = Xyz(orientation.ForwardDirection);
                var upDir = Xyz(orientation.UpDirection);

                // Only the position is used here; it becomes the centre of the rectangle.
                if (!CameraCodec.TryDecode(camera,
                        out var cameraPosition, out _, out _))
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }
                var camera3 = new XYZ(cameraPosition[0], cameraPosition[1], cameraPosition[2]);
                if (!ViewportGeometry.TryVisibleExtent(
                        Xyz(corners[0]), Xyz(corners[1]), forward, upDir, out double halfWidth, out double halfHeight))
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }

                // The window's height-to-width ratio: a window measured at 20 by 10 feet gives
                // halfWidth 10, halfHeight 5 and an aspect of 0.5.
                var aspect = halfHeight / halfWidth;
                // A zero width gives infinity or NaN; such an aspect would make a rectangle Revit
                // cannot zoom to.
                if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect))
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }

                // Half the recorded view width, and the height from the window's own aspect.
                var halfSpanFt = UnitConversion.MetresToFeet(camera.ViewToWorldScale.Value) / 2.0;
                var halfLengthFt = halfSpanFt * aspect;
                ViewportGeometry.RectangleCorners(
                        [camera3.X, camera3.Y, camera3.Z],
                        forward,
                        upDir,
                        halfSpanFt,
                        halfLengthFt,
                        out var lowerLeftFt,
                        out var upperRightFt);

                // A null corner means the rectangle could not be built from these directions.
                if (lowerLeftFt is null || upperRightFt is null)
                {
                    notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
                    return;
                }

                // The rectangle has the window's own aspect, so Revit fits it exactly and the
                // recorded width is kept.
                uiView.ZoomAndCenterRectangle(
                    new XYZ(lowerLeftFt[0], lowerLeftFt[1], lowerLeftFt[2]),
                    new XYZ(upperRightFt[0], upperRightFt[1], upperRightFt[2]));
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Framing could not be restored");
                notes.Add(ShowNote.Of("Bcf_ShowNoteZoomNotRestored"));
            }
        }

        /// <summary>
        /// Restores the recorded selection: by Revit UniqueId where the originating system allows it,
        /// otherwise by IFC GUID, in this document or in one of its links. Components that cannot be found
        /// are counted as missing.
        /// </summary>
        private static void ApplySelection(
            Document doc, UIDocument uidoc, BcfViewpoint viewpoint, List<ShowNote> notes,
            out int selected, out int missing)
        {
            selected = 0;
            missing = 0;

            var recorded = viewpoint.Components?.Selected;
            // An empty or missing selection adds no note and leaves both counts at zero.
            if (recorded is null || recorded.Length == 0) return;

            var resolved = new List<Autodesk.Revit.DB.ElementId>();
            var inLinks = new List<Reference>();
            // The IFC index is built lazily, only once a component actually needs it, because
            // building it may cost a whole-document pass.
            IfcElementIndex? index = null;

            foreach (var c in recorded)
            {
                Element? element = null;
                // A UniqueId is trusted only from an originating system the rules allow; otherwise
                // it could point at an unrelated element.
                if (!string.IsNullOrEmpty(c.RevitUniqueId)
                    && SelectionLookupRules.AllowsUniqueIdFallback(c.OriginatingSystem))
                {
                    try { element = doc.GetElement(c.RevitUniqueId); }
                    catch (ApplicationException ex) { Log.Debug(ex, "Stored element {UniqueId} could not be resolved", c.RevitUniqueId); }
                }

                if (element is not null)
                {
                    resolved.Add(element.Id);
                    continue;
                }

                // Without an IFC GUID there is nothing left to try, so the component counts as
                // missing.
                if (string.IsNullOrEmpty(c.IfcGuid))
                {
                    missing++;
                    continue;
                }

                try
                {
                    // One index serves every component in this call.
                    index ??= IfcElementIndex.For(doc);
                    if (index.TryResolve(c.IfcGuid, out var local, out var link))
                    {
                        // A hit is either a local id or a reference into a link, never both.
                        if (local != null)
                            resolved.Add(local);
                        else
                            inLinks.Add(link!);
                        continue;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception is caught here so that one bad lookup costs one component, not
                    // the whole selection.
                    Log.Warning(ex, "IFC lookup failed for {Guid}", c.IfcGuid);
                }
                // A GUID not found and a failed lookup both count as missing.
                missing++;
            }

            try
            {
                var visible = new System.Collections.Generic.List<Reference>(resolved.Count + inLinks.Count);
                foreach (var id in resolved)
                {
                    // Ids are looked up again: an id the index returned may no longer give an
                    // element, and then it counts as missing.
                    var element = doc.GetElement(id);
                    if (element is null)
                    {
                        missing++;
                        continue;
                    }

                    // Local elements become References so they can be set in one call with the
                    // elements in links.
                    visible.Add(new Reference(element));
                }
                visible.AddRange(inLinks);

                if (visible.Count > 0)
                {
                    // The selection is set only when something resolved; otherwise the user's
                    // current selection stays.
                    uidoc.Selection.SetReferences(visible);
                    selected = visible.Count;
                }

                // The count note comes before the missing note, and only when something was
                // selected.
                if (selected > 0) notes.Add(ShowNote.Of("Bcf_ShowNoteSelection", selected));
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "Selection could not be restored");
                notes.Add(ShowNote.Of("Bcf_ShowNoteSelectionFailed"));
                // missing is left as counted, so the missing note still follows a failed
                // selection.
                selected = 0;
            }

            // Says how many of the recorded components were not found: for example 2 missing of 5
            // recorded.
            if (missing > 0) notes.Add(ShowNote.Of("Bcf_ShowNoteSelectionMissing", missing, recorded.Length));
        }

        /// <summary>
        /// A null point gives null, and the helpers it feeds into must handle that.
        /// </summary>
        private static double[]? Xyz(XYZ? p) => p is null ? null : new[] { p.X, p.Y, p.Z };
    }
}
