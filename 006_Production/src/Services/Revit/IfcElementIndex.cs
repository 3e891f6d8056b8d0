using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Serilog;

namespace Production.Services.Revit;

/// <summary>
/// Resolves an IFC GlobalId to its Revit element for the current project.
/// </summary>
/// <remarks>
/// <para>The index is built over the project model and every loaded link document. It is cached
/// against the host document and rebuilt when the project gains or loses a link.</para>
/// <para>A linked element is addressed through its host-side link instance, the only way to
/// select and isolate it later. An element whose source document cannot be resolved is left
/// unresolved rather than guessed into the model — the caller omits it.</para>
/// <para>Revit thread only.</para>
/// </remarks>
internal sealed class IfcElementIndex
{
    /// <summary>
    /// Ordinal comparison makes GlobalId lookups case-sensitive, so identifiers differing only in
    /// case are separate keys.
    /// </summary>
    private readonly Dictionary<string, Entry> _byGuid = new(StringComparer.Ordinal);
    private Document? _host;
    private string? _linkSignature;

    /// <summary>
    /// A weak table keeps no document alive: closing the project releases its index with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, IfcElementIndex> Cache = new();

    private struct Entry
    {
        public ElementId Id;
        // Null for an element of the host model.
        public RevitLinkInstance? Link;
    }

    public static IfcElementIndex For(Document doc)
    {
        // The signature is computed before the cache is checked, so every lookup walks the link
        // instances once.
        var signature = LinkSignature(doc);
        if (Cache.TryGetValue(doc, out var hit))
        {
            if (hit._linkSignature == signature)
                return hit;
            // The project gained or lost a link: the identities are all potentially stale.
            Cache.Remove(doc);
        }

        try
        {
            hit = Build(doc);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "IFC index could not be built; elements will be reported missing");
            // An empty index is still cached, so a failed build is retried only after the link
            // signature changes.
            hit = new IfcElementIndex { _host = doc };
        }

        hit._linkSignature = signature;
        try
        {
            // Add throws on an existing key rather than replacing it, which the catch below
            // absorbs.
            Cache.Add(doc, hit);
        }
        catch (ArgumentException)
        {
            // Another one was cached first; the entry is valid either way.
        }

        return hit;
    }

    /// <summary>
    /// A stamp of the host's links — each one's element id and whether its document is
    /// loaded. An index cached while a link was loaded would otherwise keep resolving through
    /// a stale link document once it is unloaded. Comparing this stamp on every lookup is cheap
    /// and catches load, unload, add and remove.
    /// </summary>
    private static string LinkSignature(Document host)
    {
        var parts = new List<string>();
        try
        {
            foreach (RevitLinkInstance candidate in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
            {
                var loaded = false;
                try { loaded = candidate.GetLinkDocument() is not null; }
                catch (Exception) { /* a link the host has not loaded throws here */ }
                // For example, link 123456 loaded gives "123456:1"; unloading it changes the stamp
                // to "123456:0".
                parts.Add(candidate.Id.ToString() + (loaded ? ":1" : ":0"));
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Link signature unreadable");
        }

        // Sorting makes the stamp independent of collector order, so an unchanged set of links
        // always compares equal.
        parts.Sort(StringComparer.Ordinal);
        return string.Join("|", parts);
    }

    public bool TryResolve(string ifcGuid, out ElementId? hostId, out Reference? linkedRef)
    {
        hostId = null;
        linkedRef = null;

        if (string.IsNullOrEmpty(ifcGuid) || !_byGuid.TryGetValue(ifcGuid, out var entry))
            return false;

        try
        {
            if (entry.Link is null)
            {
                // A host entry is rechecked against the live document, so an element deleted since
                // indexing reads as missing.
                if (_host is null || !_host.IsValidObject || _host.GetElement(entry.Id) is null)
                    return false;

                hostId = entry.Id;
                return true;
            }

            if (!entry.Link.IsValidObject)
                return false;

            var linkDoc = entry.Link.GetLinkDocument();
            var element = linkDoc?.GetElement(entry.Id);
            if (element is null)
                return false;

            // A linked element must be referenced through the instance that places it; this
            // reference is what selection accepts.
            linkedRef = new Reference(element).CreateLinkReference(entry.Link);
            return linkedRef is not null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Element {Id} could not be resolved", entry.Id);
            return false;
        }
    }

    private static IfcElementIndex Build(Document host)
    {
        var index = new IfcElementIndex { _host = host };
        // The host is walked first, so on a duplicate GlobalId the host element wins over a linked
        // one.
        index.AddAll(host, host, link: null);

        try
        {
            foreach (RevitLinkInstance candidate in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)))
            {
                Document? linkDoc = null;
                try
                {
                    linkDoc = candidate.GetLinkDocument();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Link {Id} document unreadable", candidate.Id);
                }

                // An unloaded link contributes nothing; a later lookup rebuilds once it loads.
                if (linkDoc is not null)
                    index.AddAll(linkDoc, linkDoc, candidate);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Linked models could not be enumerated for the IFC index");
        }

        return index;
    }

    private void AddAll(Document source, Document doc, RevitLinkInstance? link)
    {
        try
        {
            var elements = new FilteredElementCollector(source).WhereElementIsNotElementType();
            foreach (var element in elements)
            {
                // Elements with no category, such as internal and view-specific helpers, are never
                // indexed.
                if (element.Category is null)
                    continue;

                var guid = ViewpointCaptureEngine.IfcIdentityOf(doc, element);
                if (string.IsNullOrEmpty(guid))
                    continue;

                if (_byGuid.ContainsKey(guid))
                {
                    // Two elements carrying one GlobalId is a genuine data problem, not an
                    // index glitch: first occurrence wins.
                    Log.Debug("Duplicate IFC identifier {Guid}: first occurrence kept", guid);
                    continue;
                }

                _byGuid[guid] = new Entry { Id = element.Id, Link = link };
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "IFC index walk interrupted");
        }
    }
}
