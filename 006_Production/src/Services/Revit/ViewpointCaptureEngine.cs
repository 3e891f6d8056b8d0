/*
 * Captures the active Revit view as a portable viewpoint: a PNG snapshot, the camera, the selected
 * elements, section box, crop region and, for non-3D views, the 2D zoom. Capture first exports and
 * checks the image, then reads 3D geometry only from 3D views, then the selection. It then hands
 * camera and extras together to ToExchangeFrame, which resolves the model's exchange frame a
 * single time for the whole viewpoint. The zoom-corner readers each look up the open UI view
 * matching the view id and fall back to crop-box values when that read fails. Failures come back
 * as a CaptureResult or LinkedSelection carrying a reason key rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Production.Models;
using Production.Services.Data.Viewpoints;
using Serilog;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using UiView = Autodesk.Revit.UI.UIView;
using Vp = Production.Services.Data.Viewpoints;

namespace Production.Services.Revit
{
    /// <summary>
    /// Builds a captured viewpoint from the live Revit model: camera, selected components,
    /// section box, crop region, 2D zoom and a PNG snapshot. All camera and extras geometry
    /// is converted to the exchange frame in one place, FrameGeometry.ToExchange, against the
    /// frame resolved once per capture.
    /// </summary>
    internal static class ViewpointCaptureEngine
    {
        /// <summary>Snapshot width in pixels.</summary>
        private const int TargetPixelWidth = 1600;

        /// <summary>
        /// Runs the whole capture and never throws: every failure path returns CaptureResult.Fail
        /// with a reason key and an optional detail string. The snapshot is taken and size-checked
        /// before any geometry is read, so a failed or oversized export stops the capture early.
        /// </summary>
        public static CaptureResult Capture(UIApplication app)
        {
            try
            {
                // With no application, no active document or an invalidated document, the capture
                // fails with the no-document key before any view is touched.
                UIDocument uidoc = app == null ? null : app.ActiveUIDocument;
                Document doc = uidoc == null ? null : uidoc.Document;
                if (doc == null || !doc.IsValidObject) return CaptureResult.Fail("Bcf_CaptureFailedNoDocument", null);
                View view = uidoc.ActiveView;
                if (view == null) return CaptureResult.Fail("Bcf_CaptureFailedNoView", null);

                int pixelWidth, pixelHeight;
                byte[] png;
                // Export failures from Revit and failures reading the temp file back are both
                // reported under the same export key, with the exception message as detail.
                try { png = ExportImage(doc, view, out pixelWidth, out pixelHeight); }
                catch (ApplicationException ax)
                {
                    Log.Warning(ax, "Viewpoint image export failed for view {View}", view.Name);
                    return CaptureResult.Fail("Bcf_CaptureFailedExport", ax.Message);
                }
                catch (IOException iox)
                {
                    Log.Warning(iox, "Viewpoint image export could not be read back");
                    return CaptureResult.Fail("Bcf_CaptureFailedExport", iox.Message);
                }
                // A null result means no matching file was found after export; an empty array
                // means a file was found with no bytes. The two cases get different detail text.
                if (png == null || png.Length == 0) return CaptureResult.Fail("Bcf_CaptureFailedExport",
                    png == null ? "no file produced" : "empty export");
                // The limit is checked on the raw PNG byte count, and the count is formatted with
                // the invariant culture so the detail text does not depend on the user's locale.
                if (!BcfAttachmentLimits.Fits(png.Length))
                    return CaptureResult.Fail("Bcf_CaptureFailedTooLarge",
                        png.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Camera, section box and crop are read only for 3D views; on sheets, plans,
                // sections and elevations all three stay null, and with no section box there are
                // no clipping planes either.
                View3D view3d = view as View3D;
                BcfCamera camera = null;
                SectionBoxExtent sectionBox = null;
                CropBoxState crop = null;
                if (view3d != null)
                {
                    camera = ReadCamera(uidoc, view3d);
                    sectionBox = ReadSectionBox(view3d);
                    crop = ReadCropBox(view3d);
                }

                // Plan/elevation/section has no 3D orientation, so the zoomed extent is the viewpoint's scale.
                ViewZoom zoom = view3d == null ? ReadViewZoom(uidoc, view) : null;

                // The selection is read for every view kind, including sheets, and an empty
                // selection still gives a components object.
                BcfComponents components = ReadSelection(doc, uidoc);
                // Clipping planes come from the section box as it was read, in the internal frame,
                // so they are converted together with it below.
                ClippingPlane[] clipping = sectionBox == null
                    ? null
                    : ClippingPlanes.FromSectionBox(sectionBox);
                // Origin records the view's kind, unique id and name so that the source view can
                // be identified later, whatever kind of view it is.
                ViewpointExtras extras = new ViewpointExtras
                {
                    Version = 2,
                    Origin = new ViewOrigin
                    {
                        ViewKind = KindOf(view),
                        ViewUniqueId = view.UniqueId,
                        ViewName = view.Name
                    },
                    SectionBox = sectionBox,
                    ClippingPlanes = clipping,
                    CropBox = crop,
                    ViewZoom = zoom
                };
                // Every geometry read above is in Revit's internal frame; convert it once to the
                // model's exchange frame.
                ValueTuple<BcfCamera, ViewpointExtras> exchange = ToExchangeFrame(doc, camera, extras);

                // Pixel dimensions are the ones decoded from the PNG header rather than the
                // requested export width, and the view name is offered as the default label.
                return CaptureResult.Ok(new CapturedViewpoint
                {
                    Camera = exchange.Item1,
                    Components = components,
                    SnapshotPng = png,
                    PixelWidth = pixelWidth,
                    PixelHeight = pixelHeight,
                    SuggestedLabel = view.Name,
                    Extras = exchange.Item2
                });
            }
            catch (Exception ex)
            {
                // Catches anything not handled more narrowly above, including failures in
                // selection reading and frame conversion; it is logged at error level but still
                // reported under the export key.
                Log.Error(ex, "Viewpoint capture failed unexpectedly");
                return CaptureResult.Fail("Bcf_CaptureFailedExport", ex.Message);
            }
        }

        /// <summary>One resolved read per capture: the internal geometry and extras are converted, a
        /// failure of one part never drops the rest, and a model whose frame cannot be read at all
        /// still captures, with the named frame withheld rather than guessed.</summary>
        /// <remarks>The frame resolved here is reused verbatim on the retry paths below and never
        /// re-resolved per converted part, so one viewpoint never mixes frames.</remarks>
        private static ValueTuple<BcfCamera, ViewpointExtras> ToExchangeFrame(Document doc,
            BcfCamera camera, ViewpointExtras extras)
        {
            // The configured frame kind and the frame itself are resolved exactly once here; every
            // conversion attempt below reuses this frame and kind.
            ExchangeFrameKind kind = ExchangeFrameSetting.Read(doc);
            bool unreadable;
            // When the frame is unreadable, the returned frame is still used for conversion, and
            // only the recorded kind is changed below.
            ExchangeFrame frame = ExchangeFrameReader.For(doc, kind, out unreadable);
            if (unreadable)
            {
                Log.Warning("Capture recorded in the internal frame: the model's {Frame} frame could not be read",
                    ExchangeFrameKinds.ToWire(kind));
                // A recorded name without the transform the geometry actually carries would mislabel it.
                kind = ExchangeFrameKind.Internal;
            }

            // The normal path converts camera and extras in one call. Only a
            // ViewpointDataException triggers the part-by-part retry; any other exception
            // propagates to Capture's outer catch.
            try { return FrameGeometry.ToExchange(camera, extras, frame, kind); }
            catch (ViewpointDataException ex)
            {
                Log.Warning(ex, "Capture geometry could not be converted to {Frame}; the failing part is dropped",
                    ExchangeFrameKinds.ToWire(kind));
            }
            // Retries the camera alone with no extras; if this also fails, the viewpoint has no
            // camera but keeps whatever extras survive.
            BcfCamera safeCamera = null;
            try { safeCamera = FrameGeometry.ToExchange(camera, null, frame, kind).Item1; }
            catch (ViewpointDataException ex)
            {
                Log.Warning(ex, "Captured camera dropped: not convertible");
            }
            ViewpointExtras safeExtras = null;
            if (extras != null)
            {
                // Retries the extras alone. When extras were null to begin with, none are
                // attempted and the result keeps null extras.
                try { safeExtras = FrameGeometry.ToExchange(null, extras, frame, kind).Item2; }
                catch (ViewpointDataException ex)
                {
                    Log.Warning(ex, "Captured section box, crop and planes dropped: not convertible");
                    // The last resort keeps only the parts that need no frame conversion, the view
                    // origin and the 2D zoom, and drops section box, clipping planes and crop.
                    // Frame is filled in from the kind, which may already have been reset to
                    // Internal.
                    safeExtras = new ViewpointExtras
                    {
                        Version = 2,
                        Frame = ExchangeFrameKinds.ToWire(kind),
                        Origin = extras.Origin,
                        ViewZoom = extras.ViewZoom
                    };
                }
            }
            // At this point either part may be null, depending on which retries succeeded.
            return new ValueTuple<BcfCamera, ViewpointExtras>(safeCamera, safeExtras);
        }

        /// <summary>Captures the current selection with no snapshot.</summary>
        public static LinkedSelection ReadSelection(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app == null ? null : app.ActiveUIDocument;
                Document doc = uidoc == null ? null : uidoc.Document;
                // The same document guard as Capture, but with no view or snapshot requirement;
                // unexpected errors use the link-failure key instead of the capture key.
                if (doc == null || !doc.IsValidObject) return LinkedSelection.Fail("Bcf_CaptureFailedNoDocument", null);
                return LinkedSelection.Ok(ReadSelection(doc, uidoc));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Reading the Revit selection failed unexpectedly");
                return LinkedSelection.Fail("Bcf_LinkFailedUnexpected", ex.Message);
            }
        }

        /// <summary>
        /// Exports the view into a fresh temp folder, reads the resulting file back and deletes the
        /// folder. The out sizes start at zero so they are still assigned when no file is found or
        /// the read throws.
        /// </summary>
        private static byte[] ExportImage(Document doc, View view, out int pixelWidth, out int pixelHeight)
        {
            pixelWidth = 0;
            pixelHeight = 0;
            // A new GUID-named folder per call keeps files from earlier or parallel captures out
            // of the file search below.
            string dir = Path.Combine(Path.GetTempPath(), "JaltelixProductionCapture", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string basePath = Path.Combine(dir, "capture");
            try
            {
                // PixelSize with horizontal fit fixes the image width at TargetPixelWidth; the
                // height follows from the view's proportions and is read back from the file rather
                // than computed.
                ImageExportOptions opts = new ImageExportOptions
                {
                    FilePath = basePath,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = TargetPixelWidth,
                    FitDirection = FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150
                };
                // A sheet is exported by its element id; every other view uses the current-view
                // range.
                if (view is ViewSheet)
                    opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                else
                    opts.ExportRange = ExportRange.CurrentView;

                doc.ExportImage(opts);

                // Files are matched by the "capture" prefix rather than by the exact base path,
                // and the most recently written match is taken.
                FileInfo[] files = new DirectoryInfo(dir).GetFiles("capture*");
                FileInfo picked = files.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (picked == null) return null;
                byte[] data = File.ReadAllBytes(picked.FullName);
                // When the data is too short to hold a header, the sizes stay zero and the bytes
                // are still returned.
                ReadPngSize(data, out pixelWidth, out pixelHeight);
                return data;
            }
            finally
            {
                // A failed cleanup only leaves a stray temp folder in %TEMP%.
                try { Directory.Delete(dir, true); }
                catch (IOException ioex) { Log.Debug(ioex, "Capture temp directory left behind: {Dir}", dir); }
                catch (UnauthorizedAccessException uaex) { Log.Debug(uaex, "Capture temp directory left behind: {Dir}", dir); }
            }
        }

        /// <summary>Width/height straight from the PNG IHDR chunk (big-endian, bytes 16-23).</summary>
        private static void ReadPngSize(byte[] png, out int width, out int height)
        {
            // Zero width and height signal that the size could not be read.
            width = 0;
            height = 0;
            // Fewer than 24 bytes cannot reach the last height byte, so the sizes are left at
            // zero.
            if (png == null || png.Length < 24) return;
            // Assembles four bytes most-significant first; for example bytes 00 00 06 40 give
            // 0x640 = 1600.
            width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        }

        private static BcfCamera ReadCamera(UIDocument uidoc, View3D view)
        {
            // Eye, forward and up are taken unconverted, in Revit's internal frame and units;
            // conversion happens later in ToExchangeFrame.
            ViewOrientation3D o = view.GetOrientation();
            double[] eye = Xyz(o.EyePosition);
            double[] forward = Xyz(o.ForwardDirection);
            double[] up = Xyz(o.UpDirection);

            // Crop extents are differences of the crop box's own Min and Max, and a NaN or
            // infinite difference becomes 0 through Finite.
            BoundingBoxXYZ crop = view.CropBox;
            double cropWidth = Finite(crop == null ? 0 : crop.Max.X - crop.Min.X);
            double cropHeight = Finite(crop == null ? 0 : crop.Max.Y - crop.Min.Y);

            // A perspective camera carries a vertical field of view, which may be null when
            // neither the zoom corners nor the crop box give a usable angle.
            if (view.IsPerspective)
                return Vp.CameraCodec.Perspective(eye, forward, up,
                    VerticalFieldOfViewDegrees(uidoc, view, eye, forward, up, cropHeight, crop));

            // An orthogonal camera carries the visible width as its view extent and an eye moved
            // onto the visible centre; a width of zero or less is passed on as null.
            double viewHeight = VisibleWidthFeet(uidoc, view, forward, up, cropWidth);
            double[] visibleEye = VisibleCentreEye(uidoc, view, eye, forward, up);
            return Vp.CameraCodec.Orthogonal(visibleEye, forward, up, viewHeight > 0 ? viewHeight : (double?)null);
        }

        /// <summary>The point the modeller was actually looking at.</summary>
        /// <remarks>
        /// GetZoomCorners() returns two opposite corners of the rectangle the view currently shows.
        /// The eye is moved sideways and vertically onto their midpoint; its position along the
        /// view direction is kept.
        ///
        /// Falls back to the reported eye when the corners cannot be read or the result is not finite.
        /// </remarks>
        private static double[] VisibleCentreEye(UIDocument uidoc, View3D view, double[] eye, double[] forward, double[] up)
        {
            try
            {
                // Looks up the open UI view showing this view; with no such window, or fewer than
                // two corners, the reported eye is returned unchanged.
                UiView ui = uidoc == null ? null : uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
                IList<XYZ> corners = ui == null ? null : ui.GetZoomCorners();
                if (corners == null || corners.Count < 2) return eye;

                // Worked example: with forward (0,0,-1) and up (0,1,0), right is (1,0,0); an eye
                // at (0,0,10) and a corner midpoint at (3,4,0) give lateral 3 and vertical 4, so
                // the eye moves to (3,4,10).
                XYZ centre = (corners[0] + corners[1]) / 2.0;
                // right = forward x up
                double[] right = { forward[1] * up[2] - forward[2] * up[1],
                                   forward[2] * up[0] - forward[0] * up[2],
                                   forward[0] * up[1] - forward[1] * up[0] };

                // Only the offsets across the view are applied; the distance along forward is kept.
                double[] delta = { centre.X - eye[0], centre.Y - eye[1], centre.Z - eye[2] };
                // Projecting the offset onto right and up, and rebuilding from those two parts
                // alone, removes its component along forward.
                double lateral = delta[0] * right[0] + delta[1] * right[1] + delta[2] * right[2];
                double vertical = delta[0] * up[0] + delta[1] * up[1] + delta[2] * up[2];
                double[] eyeOut = { eye[0] + right[0] * lateral + up[0] * vertical,
                                    eye[1] + right[1] * lateral + up[1] * vertical,
                                    eye[2] + right[2] * lateral + up[2] * vertical };

                // Any NaN or infinite coordinate, for example from degenerate direction vectors,
                // discards the move and keeps the original eye.
                if (eyeOut.Any(v => double.IsNaN(v) || double.IsInfinity(v))) return eye;
                Log.Debug("Orthographic eye moved onto the visible centre by ({Right} ft, {Up} ft)", lateral, vertical);
                return eyeOut;
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Zoom corners unreadable on view {View}; eye kept as read", view.Name);
                return eye;
            }
        }

        /// <summary>Plan/elevation/section zoom from the same GetZoomCorners read as the eye move.</summary>
        private static ViewZoom ReadViewZoom(UIDocument uidoc, View view)
        {
            try
            {
                // No matching open window, or fewer than two corners, means no zoom is recorded
                // for the 2D view.
                UiView ui = uidoc == null ? null : uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
                IList<XYZ> corners = ui == null ? null : ui.GetZoomCorners();
                if (corners == null || corners.Count < 2) return null;

                // The view's own right and up directions are handed over with the corners; a null
                // result means the geometry found them unusable.
                ViewZoom zoom = Vp.ViewZoomGeometry.FromCorners(
                    new[] { corners[0].X, corners[0].Y, corners[0].Z },
                    new[] { corners[1].X, corners[1].Y, corners[1].Z },
                    new[] { view.RightDirection.X, view.RightDirection.Y, view.RightDirection.Z },
                    new[] { view.UpDirection.X, view.UpDirection.Y, view.UpDirection.Z });
                if (zoom == null) Log.Debug("2D zoom of view {View} not usable; not recorded", view.Name);
                return zoom;
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "2D zoom of view {View} unreadable; not recorded", view.Name);
                return null;
            }
        }

        /// <summary>
        /// World-space width of the view as it is currently shown.
        /// </summary>
        /// <remarks>
        /// Read from the zoom corners of the open view; falls back to the crop-box width only when
        /// the corners cannot be read or do not span.
        /// </remarks>
        private static double VisibleWidthFeet(UIDocument uidoc, View3D view, double[] forward, double[] up, double cropWidthFeet)
        {
            try
            {
                // With no matching open window, the method goes straight to the crop-box fallback
                // without reading corners.
                UiView ui = uidoc == null ? null : uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
                if (ui != null)
                {
                    IList<XYZ> corners = ui.GetZoomCorners();
                    double width, height;
                    // Both checks must pass: at least two corners, and a visible extent that the
                    // geometry helper accepts. Only the width is returned, while the height is
                    // logged.
                    if (corners != null && corners.Count >= 2
                        && Vp.ViewportGeometry.TryVisibleExtent(Xyz(corners[0]), Xyz(corners[1]), forward, up, out width, out height))
                    {
                        Log.Debug("Viewpoint scale read from the zoom corners: {Width} ft wide ({Height} ft tall); the crop box said {Crop} ft",
                            width, height, cropWidthFeet);
                        return width;
                    }
                }
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Zoom corners unreadable on view {View}; falling back to the crop box", view.Name);
            }
            Log.Debug("Viewpoint scale read from the crop box: {Crop} ft wide (no usable zoom corners)", cropWidthFeet);
            // The crop width may be 0 here when the crop box was missing or non-finite, and
            // ReadCamera then records no view extent.
            return cropWidthFeet;
        }

        /// <summary>
        /// Field of view of a PERSPECTIVE camera, in degrees.
        /// </summary>
        /// <remarks>
        /// Derived from the zoom corners of the open view, the same viewport geometry as the
        /// orthographic width; only the vertical angle is kept, and only when it is plausible.
        ///
        /// Falls back to the crop box when the corners cannot be read or give an implausible angle.
        /// </remarks>
        private static double? VerticalFieldOfViewDegrees(UIDocument uidoc, View3D view, double[] eye, double[] forward, double[] up, double cropHeightFeet, BoundingBoxXYZ crop)
        {
            try
            {
                // Uses the same open-window lookup as the orthographic readers; the angle comes
                // from the eye and the two corners together.
                UiView ui = uidoc == null ? null : uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
                if (ui != null)
                {
                    IList<XYZ> corners = ui.GetZoomCorners();
                    double radians;
                    if (corners != null && corners.Count >= 2
                        && Vp.ViewportGeometry.TryPerspectiveVerticalFov(eye, Xyz(corners[0]), Xyz(corners[1]), forward, up, out radians))
                    {
                        // An angle outside the plausible range gives null, and the method then
                        // falls through to the crop box instead of returning it.
                        double? degrees = Vp.CameraCodec.PlausibleFieldOfViewDegrees(radians);
                        if (degrees.HasValue)
                        {
                            Log.Debug("Viewpoint field of view read from the zoom corners: {Degrees} deg", degrees.Value);
                            return degrees;
                        }
                        Log.Debug("Zoom corners gave an implausible field of view of {Degrees} deg on view {View}; falling back to the crop box",
                            radians, view.Name);
                    }
                }
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "Zoom corners unreadable on view {View}; falling back to the crop box", view.Name);
            }

            // Near plane: the crop box's depth from the eye, as a magnitude.
            double near = Finite(crop == null ? 0 : Math.Abs(crop.Max.Z));
            // The crop-box path can also give null, for example when height or near distance is
            // zero, and the camera then carries no field of view.
            double? fromCrop = Vp.CameraCodec.VerticalFieldOfViewDegrees(cropHeightFeet, near);
            Log.Debug("Viewpoint field of view from the crop box near plane ({Near} ft, {Height} ft tall): {Degrees}",
                near, cropHeightFeet, fromCrop.HasValue ? fromCrop.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none");
            return fromCrop;
        }

        private static SectionBoxExtent ReadSectionBox(View3D view)
        {
            // An inactive section box is recorded as none, whatever box the view still stores.
            if (!view.IsSectionBoxActive) return null;
            BoundingBoxXYZ box;
            try { box = view.GetSectionBox(); }
            catch (ApplicationException ax)
            {
                Log.Debug(ax, "Section box could not be read from view {View}", view.Name);
                return null;
            }
            if (box == null) return null;
            // A missing transform is treated as identity, so the box is recorded as lying in the
            // untransformed internal frame.
            Transform t = box.Transform ?? Transform.Identity;
            // Min, Max and the transform origin are lengths converted from feet to metres; the
            // basis vectors are directions and are copied without conversion.
            return new SectionBoxExtent
            {
                Min = UnitConversion.FeetToMetres(box.Min.X, box.Min.Y, box.Min.Z),
                Max = UnitConversion.FeetToMetres(box.Max.X, box.Max.Y, box.Max.Z),
                Transform = new SectionBoxTransform
                {
                    Origin = UnitConversion.FeetToMetres(t.Origin.X, t.Origin.Y, t.Origin.Z),
                    BasisX = Xyz(t.BasisX),
                    BasisY = Xyz(t.BasisY),
                    BasisZ = Xyz(t.BasisZ)
                }
            };
        }

        /// <summary>
        /// Records the crop region with its active and visible flags, using the same unit handling
        /// as the section box; a failed read or a non-finite reading gives null.
        /// </summary>
        private static CropBoxState ReadCropBox(View3D view)
        {
            try
            {
                // The box is read even when cropping is inactive, and the Active flag records that
                // state.
                BoundingBoxXYZ box = view.CropBox;
                if (box == null) return null;
                Transform t = box.Transform ?? Transform.Identity;
                // Min, Max and origin are converted to metres while the basis vectors stay
                // unitless, the same as in ReadSectionBox.
                CropBoxState state = new CropBoxState
                {
                    Active = view.CropBoxActive,
                    Visible = view.CropBoxVisible,
                    Min = UnitConversion.FeetToMetres(box.Min.X, box.Min.Y, box.Min.Z),
                    Max = UnitConversion.FeetToMetres(box.Max.X, box.Max.Y, box.Max.Z),
                    Transform = new SectionBoxTransform
                    {
                        Origin = UnitConversion.FeetToMetres(t.Origin.X, t.Origin.Y, t.Origin.Z),
                        BasisX = Xyz(t.BasisX),
                        BasisY = Xyz(t.BasisY),
                        BasisZ = Xyz(t.BasisZ)
                    }
                };
                // An incomplete (non-finite) reading is not recorded; callers treat null as "no crop".
                if (!ViewStateReplayRules.IsComplete(state))
                {
                    Log.Debug("Crop region of view {View} not recorded: non-finite reading", view.Name);
                    return null;
                }
                return state;
            }
            catch (ApplicationException ax)
            {
                Log.Debug(ax, "Crop region could not be read from view {View}", view.Name);
                return null;
            }
        }

        /// <summary>
        /// Builds one component per readable selected element, keeping the order in which the
        /// selection ids are enumerated.
        /// </summary>
        private static BcfComponents ReadSelection(Document doc, UIDocument uidoc)
        {
            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            List<BcfComponent> comps = new List<BcfComponent>();
            // An id whose element cannot be read, or reads as null, is skipped, so the array can
            // be shorter than the selection.
            foreach (ElementId id in ids)
            {
                Element el;
                try { el = doc.GetElement(id); }
                catch (ApplicationException ex)
                {
                    Log.Debug(ex, "Selected element {Id} could not be read", id);
                    continue;
                }
                if (el == null) continue;
                comps.Add(new BcfComponent
                {
                    IfcGuid = IfcIdentityOf(doc, el),
                    RevitUniqueId = el.UniqueId,
                    Name = DisplayNameOf(el)
                });
            }
            // An empty selection gives an empty array rather than null.
            return new BcfComponents { Selected = comps.ToArray() };
        }

        /// <summary>The 22-character IFC identity, or null if Revit has none (GUID-only is valid BCF).</summary>
        /// <remarks>Prefer the model's own IFC_GUID parameter; GetExportId derives one for elements exported without it.</remarks>
        internal static string IfcIdentityOf(Document doc, Element el)
        {
            try
            {
                // The stored IFC_GUID parameter comes first; a blank or whitespace-only value
                // falls through to the derived export id.
                Parameter p = el.get_Parameter(BuiltInParameter.IFC_GUID);
                if (p != null)
                {
                    string s = p.AsString();
                    // Surrounding whitespace is trimmed from the stored value, which is otherwise
                    // returned as is.
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "IFC_GUID parameter unreadable on {Id}", el.Id);
            }
            try
            {
                // An empty export GUID is treated as no identity, and the method goes on to return
                // null.
                Guid exportId = ExportUtils.GetExportId(doc, el.Id);
                if (exportId != Guid.Empty) return IfcGuid.FromGuid(exportId);
            }
            catch (ApplicationException ex)
            {
                Log.Debug(ex, "GetExportId failed on {Id}", el.Id);
            }
            // Null is reached when both sources fail or are empty; failures here are logged only
            // at debug level.
            return null;
        }

        /// <summary>"Category — Element name": Revit instances often have an empty name.</summary>
        private static string DisplayNameOf(Element el)
        {
            // Link instances use their own name with no category prefix.
            if (el is RevitLinkInstance) return el.Name;
            string category = el.Category == null ? null : el.Category.Name;
            string name = el.Name;
            // Examples: category "Walls" and name "Basic" give "Walls — Basic"; an empty name
            // gives "Walls"; no category gives the bare name, which may itself be empty.
            if (string.IsNullOrEmpty(category)) return name;
            return string.IsNullOrEmpty(name) ? category : category + " — " + name;
        }

        /// <summary>
        /// Maps a view to the kind string stored in the viewpoint origin; any view type not listed
        /// becomes "other".
        /// </summary>
        private static string KindOf(View view)
        {
            // Sheets and 3D views are tested by their class before the ViewType switch is reached.
            if (view is ViewSheet) return "sheet";
            if (view is View3D) return "3d";
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    return "plan";
                case ViewType.Section:
                case ViewType.Detail:
                    return "section";
                case ViewType.Elevation:
                    return "elevation";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Maps NaN and both infinities to 0, so a broken measurement reads as "no extent"
        /// downstream.
        /// </summary>
        private static double Finite(double value) { return (double.IsNaN(value) || double.IsInfinity(value)) ? 0 : value; }
        /// <summary>
        /// A null point gives a null array rather than an exception.
        /// </summary>
        private static double[] Xyz(XYZ p) { return p == null ? null : new[] { p.X, p.Y, p.Z }; }
    }
}
