/*
 * Turns a parsed viewpoint XML document into a BcfArchiveViewpoint holding a camera, component
 * lists, clipping planes and an optional drawing view, alongside the image the caller supplies.
 * Read is the entry point: it passes children of the root to ReadCamera, ReadComponents and
 * ReadDrawingViewport, and each of these returns null rather than a half-built object when its
 * required parts fail to parse. Problems are never thrown; they are appended to the caller's
 * notices list and tagged with the where string, so one list can collect notices across many
 * viewpoints. Numbers go through TryNumber and flags through TryBool, so culture and malformed
 * text are handled in one place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Data.Bcfzip
{
    /// <summary>
    /// Reads a topic's .bcfv markup into a camera, a component set and clipping planes.
    /// Pure and I/O-free: the caller parses the XML.
    /// </summary>
    internal static class VisinfoReader
    {
        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same on every machine. NaN and
        /// infinities count as failures, so a successful result is always finite; "1e400", for
        /// example, is rejected.
        /// </summary>
        private static bool TryNumber(string text, out double d)
        {
            d = 0;
            if (text == null) return false;
            return double.TryParse(text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out d) && !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// <summary>
        /// Tri-state result: null means absent or unrecognised, which lets callers tell an explicit
        /// false from a missing attribute. It accepts true or false in any case, and also 1 or 0.
        /// </summary>
        private static bool? TryBool(string text)
        {
            if (text == null) return null;
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1") return true;
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0") return false;
            return null;
        }

        /// <summary>
        /// One missing or non-numeric axis makes the whole vector null, so callers never see a
        /// partly filled array.
        /// </summary>
        private static double[] Vector(XElement e)
        {
            if (e == null) return null;

            var v = new double[3];
            string[] axis = { "X", "Y", "Z" };
            for (int i = 0; i < 3; i++)
                if (!TryNumber(MarkupReader.Text(MarkupReader.Child(e, axis[i])), out v[i]))
                    return null;
            return v;
        }

        /// <summary>
        /// Records an element that is present in the markup but not kept in the result.
        /// </summary>
        private static void Unstored(List<BcfArchiveNotice> notices, string where, string detail)
        {
            notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnstoredElement,
                                                Where = where, Detail = detail });
        }

        public static BcfArchiveViewpoint Read(
            string rawGuid,
            XDocument doc,
            string where,
            BcfArchiveImage image,
            List<BcfArchiveNotice> notices)
        {
            // A missing document or root still yields a viewpoint that carries the GUID and image,
            // so the snapshot is not lost.
            XElement root = doc?.Root;
            if (root == null)
                return new BcfArchiveViewpoint { RawGuid = rawGuid, Image = image };

            BcfCamera camera = ReadCamera(root, where, notices);
            BcfArchiveComponents components = ReadComponents(
                MarkupReader.Child(root, "Components"), where, notices);

            var planes = new List<ClippingPlane>();
            // All bad planes together raise a single notice. Readable planes are still kept.
            bool unreadablePlane = false;
            foreach (XElement cp in MarkupReader.Children(
                MarkupReader.Child(root, "ClippingPlanes"), "ClippingPlane"))
            {
                double[] location = Vector(MarkupReader.Child(cp, "Location"));
                double[] direction = Vector(MarkupReader.Child(cp, "Direction"));
                if (location == null || direction == null)
                {
                    unreadablePlane = true;
                    continue;
                }
                planes.Add(new ClippingPlane { Location = location, Direction = direction });
            }
            if (unreadablePlane)
                notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableClippingPlane,
                                                    Where = where });

            // Each listed element that is present under the root gets its own unstored notice.
            foreach (string name in BcfUnstored.ViewpointElements)
                if (MarkupReader.Child(root, name) != null)
                    Unstored(notices, where, name);

            return new BcfArchiveViewpoint
            {
                RawGuid = rawGuid,
                Camera = camera,
                Components = components,
                ClippingPlanes = planes,
                Image = image,
                DrawingView = ReadDrawingViewport(MarkupReader.Child(root, "DrawingViewport"))
            };
        }

        // A named drawing view: a view without a usable name is dropped, and the two
        // corner points are kept only as a pair.
        private static DrawingView ReadDrawingViewport(XElement d)
        {
            if (d == null) return null;

            // The name is trimmed first, so a whitespace-only name counts as empty and the view is
            // dropped.
            string name = MarkupReader.Text(MarkupReader.Child(d, "ViewName"))?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 200) return null;

            double[] lt = Corner("ViewLeftTop", d);
            double[] rb = Corner("ViewRightBottom", d);
            if (lt == null || rb == null) { lt = null; rb = null; }

            // A missing or non-integer ViewType leaves the type null rather than zero.
            int? type = int.TryParse(MarkupReader.Text(MarkupReader.Child(d, "ViewType")),
                                     NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)
                        ? t
                        : (int?)null;

            string client = MarkupReader.Text(MarkupReader.Child(d, "Client"))?.Trim();

            // Client is kept only when it is non-empty after trimming and at most 50 characters.
            // Otherwise it becomes null, but the view itself is still returned.
            return new DrawingView
            {
                Client = string.IsNullOrEmpty(client) || client.Length > 50 ? null : client,
                Name = name, ViewType = type, LeftTop = lt, RightBottom = rb
            };
        }

        private static double[] Corner(string element, XElement d)
        {
            XElement c = MarkupReader.Child(d, element);
            if (c == null) return null;

            // Both X and Y must parse. The && short-circuits, so Y is read only after X succeeds.
            return TryNumber(MarkupReader.Text(MarkupReader.Child(c, "X")), out double x)
                && TryNumber(MarkupReader.Text(MarkupReader.Child(c, "Y")), out double y)
                    ? new[] { x, y } : null;
        }

        private static BcfCamera ReadCamera(
            XElement root,
            string where,
            List<BcfArchiveNotice> notices)
        {
            XElement perspective = MarkupReader.Child(root, "PerspectiveCamera");
            // When both camera elements are present, the perspective camera wins. The orthogonal
            // one is read only as a fallback.
            XElement cam = perspective ?? MarkupReader.Child(root, "OrthogonalCamera");

            // Reads a strictly positive, finite value from the chosen camera. Zero, negative or
            // unparsable values become null.
            double? Positive(string name)
            {
                return TryNumber(MarkupReader.Text(MarkupReader.Child(cam, name)), out double v) && v > 0
                    ? (double?)v
                    : null;
            }

            // No camera element yields no camera and no notice.
            if (cam == null)
                return null;

            // These notices are raised before the vector check, so they appear even when the
            // camera is later found unreadable.
            foreach (string name in BcfUnstored.CameraElements)
                if (MarkupReader.Child(cam, name) != null)
                    Unstored(notices, where, name);

            double[] position = Vector(MarkupReader.Child(cam, "CameraViewPoint"));
            double[] direction = Vector(MarkupReader.Child(cam, "CameraDirection"));
            double[] up = Vector(MarkupReader.Child(cam, "CameraUpVector"));

            // All three vectors are required. A camera missing any of them is reported once and
            // dropped entirely.
            if (position == null || direction == null || up == null)
            {
                notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableCamera,
                                                    Where = where });
                return null;
            }

            // Only the field matching the camera kind is read: FieldOfView for perspective,
            // ViewToWorldScale for orthogonal. The other stays null.
            return new BcfCamera
            {
                Type = perspective != null ? "perspective" : "orthogonal",
                Position = position,
                Direction = direction,
                Up = up,
                FieldOfView = perspective != null ? Positive("FieldOfView") : null,
                ViewToWorldScale = perspective == null ? Positive("ViewToWorldScale") : null
            };
        }

        /// <summary>
        /// A component is kept only when it has an IfcGuid attribute or an AuthoringToolId child.
        /// With neither, it returns null so the caller can count it as skipped.
        /// </summary>
        private static BcfArchiveComponent Selected(XElement c)
        {
            string guid = MarkupReader.Attr(c, "IfcGuid");
            string tool = MarkupReader.Text(MarkupReader.Child(c, "AuthoringToolId"));
            if (guid == null && tool == null) return null;

            return new BcfArchiveComponent
            {
                IfcGuid = guid,
                OriginatingSystem = MarkupReader.Text(MarkupReader.Child(c, "OriginatingSystem")),
                AuthoringToolId = tool
            };
        }

        /// <summary>
        /// Merges two forms into one set of lists: the flat Component form, whose attributes carry
        /// selection, visibility and colour, and the nested Selection, Visibility and Coloring
        /// sections. It returns null when nothing usable was found.
        /// </summary>
        private static BcfArchiveComponents ReadComponents(
            XElement c,
            string where,
            List<BcfArchiveNotice> notices)
        {
            if (c == null) return null;

            var selection = new List<BcfArchiveComponent>();
            var visible = new List<string>();
            var hidden = new List<string>();
            var colors = new List<string>();
            // Keys are compared ordinally, so colour strings that differ only in case stay in
            // separate groups.
            var guidsOf = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            // Appends a guid to its colour's group. The colours list records first-seen order, so
            // the output groups follow document order.
            void Group(string color, string guid)
            {
                if (!guidsOf.TryGetValue(color, out List<string> all))
                {
                    all = new List<string>();
                    guidsOf[color] = all;
                    colors.Add(color);
                }
                all.Add(guid);
            }

            List<XElement> flat = MarkupReader.Children(c, "Component").ToList();
            // These flags limit each kind of problem to at most one notice per components block.
            bool dropped = false, skipped = false, unindexed = false;
            foreach (XElement flatComponent in flat)
            {
                string guid = MarkupReader.Attr(flatComponent, "IfcGuid");
                bool used = false;

                bool? selected = TryBool(MarkupReader.Attr(flatComponent, "Selected"));
                // Only an explicit true selects a component. A selected component without any
                // identity sets skipped instead of being added.
                if (selected == true)
                {
                    used = true;
                    BcfArchiveComponent one = Selected(flatComponent);
                    if (one != null) selection.Add(one); else skipped = true;
                }
                // Only an explicit Visible="false" hides the component.
                if (guid != null && TryBool(MarkupReader.Attr(flatComponent, "Visible")) == false)
                {
                    used = true;
                    hidden.Add(guid);
                }

                string color = MarkupReader.Attr(flatComponent, "Color");
                if (guid != null && color != null)
                {
                    used = true;
                    Group(color, guid);
                }

                // A flat component that contributes nothing is reported once per block, however
                // many such components there are.
                if (!used && !dropped)
                {
                    Unstored(notices, where, "Component (reference)");
                    dropped = true;
                }
            }

            // Nested Selection components go through the same identity check as flat selected
            // ones.
            foreach (XElement one in MarkupReader.Children(
                MarkupReader.Child(c, "Selection"), "Component"))
            {
                BcfArchiveComponent selectedOne = Selected(one);
                if (selectedOne != null) selection.Add(selectedOne); else skipped = true;
            }

            XElement visibility = MarkupReader.Child(c, "Visibility");
            if (visibility != null)
            {
                // A missing or unrecognised DefaultVisibility counts as false, so the exceptions
                // then list visible components. For example, DefaultVisibility="true" with two
                // exceptions adds both of them to hidden instead.
                bool defaultVisible = TryBool(
                    MarkupReader.Attr(visibility, "DefaultVisibility")) ?? false;
                List<string> exceptions = MarkupReader
                    .Children(MarkupReader.Child(visibility, "Exceptions"), "Component")
                    .Select(e => MarkupReader.Attr(e, "IfcGuid")).ToList();

                // Exceptions without an IfcGuid are flagged and then dropped.
                if (exceptions.Any(g => g == null)) skipped = true;
                exceptions = exceptions.Where(g => g != null).ToList();

                if (defaultVisible) hidden.AddRange(exceptions);
                else visible.AddRange(exceptions);
            }

            bool foundOrphan = false;
            foreach (XElement color in MarkupReader.Children(
                MarkupReader.Child(c, "Coloring"), "Color"))
            {
                string rgb = MarkupReader.Attr(color, "Color");
                // A colour group without a Color attribute is flagged and skipped entirely.
                if (rgb == null) { foundOrphan = true; continue; }

                // Members are gathered from direct Component children and from a Components
                // wrapper, in that order.
                List<string> members = MarkupReader
                    .Children(color, "Component")
                    .Concat(MarkupReader.Children(
                        MarkupReader.Child(color, "Components"), "Component"))
                    .Select(e => MarkupReader.Attr(e, "IfcGuid")).ToList();

                // An empty group, or any member without an IfcGuid, is flagged. The valid members
                // are still grouped.
                if (members.Count == 0 || members.Any(g => g == null)) foundOrphan = true;

                foreach (string guid in members.Where(g => g != null))
                    Group(rgb, guid);
            }

            if (skipped)
                notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.Skipped,
                                                    Where = where,
                                                    Detail = "component_without_identity" });

            if (foundOrphan)
                notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.Skipped,
                                                    Where = where,
                                                    Detail = "colouring_without_target" });

            // ViewSetupHints is looked for under the components block first, then under
            // Visibility, giving at most one notice.
            XElement orphan = MarkupReader.Child(c, "ViewSetupHints")
                              ?? MarkupReader.Child(visibility, "ViewSetupHints");
            if (orphan != null) Unstored(notices, where, "ViewSetupHints");

            // Notices already added remain even when the result is null.
            if (selection.Count == 0 && visible.Count == 0 && hidden.Count == 0 && colors.Count == 0)
                return null; // an absent list is not a statement

            // Coloring follows first-seen colour order, and each group holds every guid merged
            // from the flat and nested forms.
            return new BcfArchiveComponents
            {
                Selection = selection,
                Visible = visible,
                Hidden = hidden,
                Coloring = colors.Select(color => new BcfArchiveColorGroup
                {
                    Color = color,
                    IfcGuids = guidsOf[color]
                }).ToList()
            };
        }
    }
}
