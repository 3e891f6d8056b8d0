using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.ApplicationServices;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit
{
    /// <summary>
    /// Listens to DocumentChanged.
    /// What is handled:
    /// ✔ Family load/reload (added element ids)
    /// ✔ Family delete (deleted element ids)
    /// ✔ Family type add/modify (added/modified FamilySymbol ids)
    /// Filtering: modified types of in-place families are ignored.
    /// </summary>
    public sealed class FamilyChangedNotifier : IFamilyChangedNotifier
    {
        private readonly ILoadedFamilyCacheService _cache;

        public FamilyChangedNotifier(ILoadedFamilyCacheService cache) => _cache = cache;

        public void Subscribe(ControlledApplication app)
        {
            app.DocumentChanged += OnDocumentChanged;
        }

        public void Unsubscribe(ControlledApplication app)
        {
            app.DocumentChanged -= OnDocumentChanged;
        }

        /// <summary>Relevant change: update the cache and report affected family types per family.</summary>
        public event EventHandler<FamilyTypesChangedEventArgs>? FamilyTypesChanged;

        /// <summary>
        /// Runs on the Revit thread for every model change, so the cheap checks come first and the
        /// collector scan runs only when a family or type was touched.
        /// </summary>
        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            var doc = e.GetDocument();

            // Deleting a cached family or type invalidates the snapshot.
            // O(1) membership per deleted ID, never a scan.
            if (_cache.IsValid)
            {
                // Deleted elements can no longer be resolved through the document, so membership
                // is checked by id against the cached set instead.
                foreach (var id in e.GetDeletedElementIds())
                {
                    if (_cache.ContainsElementId(ToLong(id)))
                    {
                        _cache.Invalidate();
                        break; // one family/type affected invalidates the whole snapshot
                    }
                }
            }

            // ── Added: new types are collected per family and routed to the per-family update path;
            // a newly loaded (non in-place) family invalidates the whole snapshot.
            var addedFamilyIds = new HashSet<ElementId>();
            foreach (var id in e.GetAddedElementIds())
            {
                // A new type from any family, in-place ones included, is routed to the per-family
                // path. A whole new family instead drops the snapshot.
                if (doc.GetElement(id) is FamilySymbol symbol)
                    addedFamilyIds.Add(symbol.Family.Id);
                else if (doc.GetElement(id) is Family fam && !fam.IsInPlace)
                    _cache.Invalidate(); // brand-new family loaded
            }

            // ── Modified: skip types of in-place families ──
            foreach (var id in e.GetModifiedElementIds())
            {
                // A modified family type is handled the same way as an added one: its family is
                // queued for re-enumeration.
                if (doc.GetElement(id) is FamilySymbol symbol && !symbol.Family.IsInPlace)
                    addedFamilyIds.Add(symbol.Family.Id);
            }

            // ── Re-enumerate the affected families and propagate a per-family delta ──
            // The updated type list is written to the cache (when the family is cached) and raised
            // through FamilyTypesChanged.
            if (addedFamilyIds.Count == 0)
            {
                return;
            }

            foreach (var familyId in addedFamilyIds)
            {
                // One collector pass per affected family. Instance counts are set to 0 here and
                // are restored from the cache by UpdateFamily.
                var updatedTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(s => s.Family.Id == familyId)
                    .Select(s => new FamilyTypeRecord
                    {
                        TypeId = ToLong(s.Id),
                        Name = s.Name,
                        InstanceCount = 0,
                        IsLoadedInRevit = true
                    })
                    .ToList();

                var fid = ToLong(familyId);
                // Families absent from the cache are still announced through the event, but they
                // are not added to the snapshot.
                if (_cache.IsValid && _cache.ContainsFamilyId(fid))
                {
                    _cache.UpdateFamily(fid, updatedTypes);
                }

                FamilyTypesChanged?.Invoke(this, new FamilyTypesChangedEventArgs(fid, updatedTypes));
            }
        }

        private static long ToLong(ElementId id)
        {
            return id.Value;
        }
    }

    /// <summary>
    /// Payload of FamilyChangedNotifier.FamilyTypesChanged: the affected family and its freshly enumerated
    /// type list (instance counts are not recomputed here).
    /// </summary>
    public sealed class FamilyTypesChangedEventArgs : EventArgs
    {
        public long FamilyId { get; }
        public IReadOnlyList<FamilyTypeRecord> UpdatedTypes { get; }

        public FamilyTypesChangedEventArgs(long familyId, IReadOnlyList<FamilyTypeRecord> updatedTypes)
        {
            FamilyId = familyId;
            UpdatedTypes = updatedTypes;
        }
    }
}
