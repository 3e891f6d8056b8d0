/*
 * Reads one BCF markup XML document into a BcfArchiveTopic, recording problems as notices on the
 * shared container instead of throwing. Read first checks for a root and a Topic, reports elements
 * that are present but not stored, then gathers comments, derives the status, resolves viewpoint
 * and snapshot entries inside the topic's folder and builds the topic. A stated reference goes
 * through ResolveStated, and a default file goes through DefaultIfPresent or the fallback block;
 * each entry they accept is added to the caller's used set. One Caps instance per call tracks
 * whether any text was cut, so a single TextCut notice is raised at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Production.Services.Data.Bcfzip;

internal static class MarkupReader
{
    // A part reduced to nothing does not exist; a whitespace-only title is not a title.
    internal static string Text(XElement e)
    {
        if (e == null)
        {
            return null;
        }
        var t = e.Value.Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// Matches by local name with ordinal case, so a namespace on the child is ignored. A null
    /// parent gives null, so lookups can chain without checks.
    /// </summary>
    internal static XElement Child(XElement e, string name)
    {
        if (e == null)
        {
            return null;
        }
        return e.Elements().FirstOrDefault(c => string.Equals(c.Name.LocalName, name, StringComparison.Ordinal));
    }

    internal static IEnumerable<XElement> Children(XElement e, string name)
    {
        // A null parent gives an empty sequence, so the comment and viewpoint queries below still
        // run when a level is absent.
        return e == null ? System.Linq.Enumerable.Empty<XElement>() : e.Elements().Where(c => string.Equals(c.Name.LocalName, name, StringComparison.Ordinal));
    }

    internal static string Attr(XElement e, string name)
    {
        var a = e?.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.Ordinal));
        if (a == null) return null;
        var t = a.Value.Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// An attribute counts as present even when its value is blank. Callers must pass a non-null
    /// element.
    /// </summary>
    static bool HasAttr(XElement e, string name) =>
        e.Attributes().Any(x => string.Equals(x.Name.LocalName, name, StringComparison.Ordinal));

    /// <summary>
    /// Unlike Attr, a missing Guid attribute gives "" instead of null, and so does a blank one, so
    /// callers test Length instead of null.
    /// </summary>
    static string GuidAttr(XElement e) =>
        e.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, "Guid", StringComparison.Ordinal))?.Value.Trim() ?? "";

    static void Unstored(List<BcfArchiveNotice> notices, string where, string detail)
    {
        notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnstoredElement, Where = where, Detail = detail });
    }

    public static BcfArchiveTopic Read(XDocument doc, string folder, string markupEntry, BcfContainer container, HashSet<string> used)
    {
        var root = doc.Root;
        var topic = Child(root, "Topic");
        // Child is null-safe, so a missing root reaches this test with topic already null. The
        // whole entry is then reported once as unreadable, and no topic is returned.
        if (root == null || topic == null)
        {
            container.Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableEntry, Where = markupEntry });
            return null;
        }
        var notices = container.Notices;
        var caps = new Caps();

        // Elements and attributes that are present but not stored are reported.
        foreach (var name in BcfUnstored.MarkupElements)
        {
            if (Child(root, name) != null) Unstored(notices, markupEntry, name);
        }
        foreach (var name in BcfUnstored.TopicElements)
        {
            if (Child(topic, name) != null) Unstored(notices, markupEntry, name);
        }
        foreach (var name in BcfUnstored.TopicAttributes)
        {
            if (HasAttr(topic, name)) Unstored(notices, markupEntry, name);
        }

        // Comments: directly under <Markup>, under <Markup><Comments> and under <Topic><Comments>.
        // Read all of them, in that order.
        var comments = new List<BcfArchiveComment>();
        var unstoredComment = false;
        var holders = Children(root, "Comment").Concat(Children(root, "Comments").SelectMany(c => Children(c, "Comment")))
            .Concat(Children(topic, "Comments").SelectMany(c => Children(c, "Comment"))).ToList();
        // One Skipped notice covers all Guid-less comments in the entry, however many there are.
        if (holders.Any(c => !HasAttr(c, "Guid")))
        {
            notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.Skipped, Where = markupEntry, Detail = "comment_without_guid" });
        }
        // A Guid attribute with a blank value still passes HasAttr and yields a RawGuid of "".
        foreach (var c in holders.Where(c => HasAttr(c, "Guid")))
        {
            comments.Add(new BcfArchiveComment
            {
                RawGuid = GuidAttr(c),
                Body = caps.Of(Text(Child(c, "Comment")), ImportTextLimits.LongText),
                Author = caps.Of(Text(Child(c, "Author")), 200),
                Date = caps.Of(Text(Child(c, "Date")), 200),
                ViewpointRawGuid = Attr(Child(c, "Viewpoint"), "Guid"),
                VerbalStatus = caps.Of(Text(Child(c, "VerbalStatus")), ImportTextLimits.Label),
            });
            // The flag stops after the first unstored comment element is found, so at most one
            // such notice is written per markup entry, naming only that element.
            if (!unstoredComment) foreach (var name in BcfUnstored.CommentElements)
            {
                if (Child(c, name) != null) { Unstored(notices, markupEntry, name); unstoredComment = true; break; }
            }
        }

        // VerbalStatus rides only on the comment: take it only when the topic has no status,
        // and then from the last comment with one, ordered by its own Date.
        string status = caps.Of(Attr(topic, "TopicStatus"), ImportTextLimits.Label);
        if (status == null)
        {
            // Comments with parsable dates sort after those without, in ascending date order, and
            // LastOrDefault takes the latest non-null VerbalStatus. For example, dated comments D1
            // before D2 plus an undated one give D2's status if it has one, else D1's, else the
            // undated one's. If no date parses, the stable sort keeps document order, so the last
            // comment with a status wins.
            status = comments.Select(c => new { c, ok = DateTimeOffset.TryParse(c.Date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d), d })
                .OrderBy(x => x.ok ? 1 : 0).ThenBy(x => x.ok ? x.d : DateTimeOffset.MinValue)
                .Select(x => x.c.VerbalStatus).LastOrDefault(s => s != null);
        }

        // Viewpoints. Use of Index is reported.
        var nested = new List<XElement>();
        // Only Markup-level Viewpoints elements that carry a Guid are viewpoint records
        // themselves. Guid-less Viewpoints elements under Markup or Topic act as containers, and
        // their Guid-bearing children are added next.
        nested.AddRange(Children(root, "Viewpoints").Where(e => HasAttr(e, "Guid")));
        var viewpointEntries = Children(root, "Viewpoints").Concat(Children(topic, "Viewpoints")).ToList();
        foreach (var vpEntry in viewpointEntries.Where(e => !HasAttr(e, "Guid")))
        {
            nested.AddRange(vpEntry.Elements().Where(e => HasAttr(e, "Guid")));
        }
        var flat = new List<XElement>();
        foreach (var vpEntry in Children(root, "Viewpoints").Concat(Children(topic, "Viewpoints")))
        {
            if (HasAttr(vpEntry, "Guid")) continue;
            // A container whose children carry a Guid or a Viewpoint/Snapshot reference
            // contributes its Guid-less referencing children. Only when neither holds is the
            // container itself taken as one flat viewpoint.
            if (vpEntry.Elements().Any(x => HasAttr(x, "Guid")) || vpEntry.Elements().Any(x => Child(x, "Viewpoint") != null || Child(x, "Snapshot") != null))
            {
                flat.AddRange(vpEntry.Elements().Where(x => !HasAttr(x, "Guid") && (Child(x, "Viewpoint") != null || Child(x, "Snapshot") != null)));
            }
            else if (Child(vpEntry, "Viewpoint") != null || Child(vpEntry, "Snapshot") != null)
            {
                flat.Add(vpEntry);
            }
        }

        var viewpoints = new List<BcfArchiveViewpoint>();
        var unstoredViewpoint = false;
        foreach (var vp in nested)
        {
            if (!unstoredViewpoint && Child(vp, "Index") != null) { Unstored(notices, markupEntry, "Viewpoint Index"); unstoredViewpoint = true; }
            var vpRef = Reference(vp, "Viewpoint", caps);
            var snapRef = Reference(vp, "Snapshot", caps);
            // A stated reference that is missing or outside the folder yields null with a notice.
            // The viewpoint is still added under the element's Guid, with null visinfo or image.
            var vpEntry = ResolveStated(vpRef, folder, markupEntry, container, used);
            var snapEntry = ResolveStated(snapRef, folder, markupEntry, container, used);
            var visinfo = vpEntry == null ? null : container.LoadXml(vpEntry);
            var image = snapEntry == null ? null : container.ProbeImage(snapEntry);
            viewpoints.Add(VisinfoReader.Read(GuidAttr(vp), visinfo, vpEntry ?? markupEntry, image, notices));
        }
        var unguided = 0;
        foreach (var vp in flat)
        {
            if (!unstoredViewpoint && Child(vp, "Index") != null) { Unstored(notices, markupEntry, "Viewpoint Index"); unstoredViewpoint = true; }
            var vpRef = Reference(vp, "Viewpoint", caps);
            // With no written Viewpoint reference, the folder's viewpoint.bcfv is used if it
            // exists.
            var vpEntry = vpRef != null ? ResolveStated(vpRef, folder, markupEntry, container, used)
                : DefaultIfPresent(folder, "viewpoint.bcfv", container, used);
            var visinfo = vpEntry == null ? null : container.LoadXml(vpEntry);
            // A flat element has no Guid of its own, so the guid comes from the loaded visinfo
            // root. No file, or XML that did not load, gives "".
            var guid = visinfo?.Root == null ? "" : GuidAttr(visinfo.Root);
            var snapRef = Reference(vp, "Snapshot", caps);
            // The default snapshot.png is taken only when the viewpoint itself came from the
            // default and has a guid. A stated viewpoint is therefore never paired with an
            // unstated snapshot.
            var snapEntry = snapRef != null ? ResolveStated(snapRef, folder, markupEntry, container, used)
                : (vpRef == null && guid.Length > 0 ? DefaultIfPresent(folder, "snapshot.png", container, used) : null);
            // Skipped viewpoints are counted, not reported one by one. Entries resolved above for
            // them stay in used.
            if (guid.Length == 0) { unguided++; continue; }
            var image = snapEntry == null ? null : container.ProbeImage(snapEntry);
            viewpoints.Add(VisinfoReader.Read(guid, visinfo, vpEntry, image, notices));
        }
        // The default viewpoint is tried alone only when the markup names no viewpoint element at
        // all. It is marked used before loading, so it counts even when its XML does not load or
        // has no guid.
        if (nested.Count == 0 && flat.Count == 0)
        {
            var defaultVp = EntryNames.Resolve(folder, "viewpoint.bcfv");
            if (defaultVp != null && container.Exists(defaultVp))
            {
                used.Add(defaultVp);
                var visinfo = container.LoadXml(defaultVp);
                if (visinfo != null)
                {
                    var guid = visinfo.Root == null ? "" : GuidAttr(visinfo.Root);
                    if (guid.Length == 0) notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.ViewpointWithoutGuid, Where = defaultVp });
                    else
                    {
                        var snapEntry = EntryNames.Resolve(folder, "snapshot.png");
                        BcfArchiveImage image = null;
                        if (snapEntry != null && container.Exists(snapEntry)) { used.Add(snapEntry); image = container.ProbeImage(snapEntry); }
                        viewpoints.Add(VisinfoReader.Read(guid, visinfo, defaultVp, image, notices));
                    }
                }
            }
        }
        // A single notice covers every flat viewpoint skipped for lacking a guid.
        if (unguided > 0) notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.ViewpointWithoutGuid, Where = markupEntry });

        var bt = new BcfArchiveTopic
        {
            Folder = folder,
            RawGuid = GuidAttr(topic),
            Title = caps.Of(Text(Child(topic, "Title")), ImportTextLimits.Title),
            Description = caps.Of(Text(Child(topic, "Description")), ImportTextLimits.LongText),
            TopicType = caps.Of(Attr(topic, "TopicType"), ImportTextLimits.Label),
            TopicStatus = status,
            Priority = caps.Of(Text(Child(topic, "Priority")), ImportTextLimits.Label),
            CreationDate = caps.Of(Text(Child(topic, "CreationDate")), 200),
            CreationAuthor = caps.Of(Text(Child(topic, "CreationAuthor")), 200),
            ModifiedDate = caps.Of(Text(Child(topic, "ModifiedDate")), 200),
            ModifiedAuthor = caps.Of(Text(Child(topic, "ModifiedAuthor")), 200),
            DueDate = caps.Of(Text(Child(topic, "DueDate")), 200),
            AssignedTo = caps.Of(Text(Child(topic, "AssignedTo")), 200),
            Comments = comments,
            Viewpoints = viewpoints,
        };
        // Caps covered every capped field of this call, comments and references included, so one
        // notice marks the whole topic, labelled by its possibly cut title.
        if (caps.Cut) notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.TextCut, Where = markupEntry, Detail = bt.Title ?? "" });
        return bt;
    }

    // A reference that is written: cut (with a notice) so a huge value fails fast on "missing".
    static string Reference(XElement entry, string name, Caps caps)
    {
        return caps.Of(Text(Child(entry, name)), BcfReadLimits.Default.MaxEntryNameChars);
    }

    // A file that merely exists in the folder is used only when its name is the literal default.
    static string DefaultIfPresent(string folder, string file, BcfContainer container, HashSet<string> used)
    {
        var entry = EntryNames.Resolve(folder, file);
        // A default that does not resolve or does not exist gives null with no notice, unlike
        // ResolveStated.
        if (entry == null || !container.Exists(entry)) return null;
        used.Add(entry);
        return entry;
    }

    // A reference that is written is an instruction: outside the folder or missing are
    // reported, never substituted by the entry whose name is the default.
    static string ResolveStated(string file, string folder, string markupEntry, BcfContainer container, HashSet<string> used)
    {
        if (file == null) return null;
        var entry = EntryNames.Resolve(folder, file);
        // A null from EntryNames.Resolve is reported as a reference outside the folder.
        if (entry == null)
        {
            container.Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.ReferenceOutsideFolder, Where = markupEntry, Detail = file });
            return null;
        }
        if (!container.Exists(entry))
        {
            container.Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.MissingReference, Where = markupEntry, Detail = file });
            return null;
        }
        // Only an entry that exists is added to used.
        used.Add(entry);
        return entry;
    }

    // Cuts a text value and remembers that a limit took part, so the receiver can mark it.
    sealed class Caps
    {
        public bool Cut { get; private set; }
        public string Of(string text, int max)
        {
            var s = ImportTextLimits.Cut(text, max, out var cut);
            // When nothing was cut, the input text is returned unchanged. After a cut, whitespace
            // left at the cut end is trimmed, and an all-whitespace result becomes null, while Cut
            // stays true for the caller's notice.
            if (!cut || s == null) return text;
            Cut = true;
            s = s.TrimEnd();
            return s.Length == 0 ? null : s;
        }
    }
}
