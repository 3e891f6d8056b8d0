/*
 * Keeps an in-memory snapshot of loaded families and their types, plus two id sets for
 * constant-time membership checks, all behind one lock so readers and writers see a consistent
 * state. Populate installs a full snapshot and marks it valid, Invalidate drops everything, and
 * UpdateFamily rewrites one family's record while the snapshot stays valid. The membership queries
 * return false whenever the snapshot is invalid, so callers need not check IsValid first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit
{
    /// <summary>
    /// In-memory snapshot of loaded families/types.
    /// Invalidated or updated per family by FamilyChangedNotifier.
    /// </summary>
    public sealed class LoadedFamilyCacheService : ILoadedFamilyCacheService
    {
        private readonly object _lock = new object();
        private IReadOnlyList<LoadedFamilyRecord> _families = Array.Empty<LoadedFamilyRecord>();
        private bool _isValid;
        /// <summary>
        /// Holds family ids only; UpdateFamily leaves it unchanged because a family's id stays the
        /// same when its types change.
        /// </summary>
        private HashSet<long>     _familyIds = new HashSet<long>();
        /// <summary>
        /// Holds family ids and type ids together, so one lookup per deleted element tells whether
        /// that element touches the snapshot.
        /// </summary>
        private HashSet<long>     _elementIds = new HashSet<long>();

        public bool IsValid { get { lock (_lock) return _isValid; } }

        public IReadOnlyList<LoadedFamilyRecord> GetFamilies()
        {
            // Returns the stored list itself; after Invalidate this is an empty array, not null.
            lock (_lock) return _families;
        }

        public void Populate(IReadOnlyList<LoadedFamilyRecord> families)
        {
            lock (_lock)
            {
                _families  = families;
                _familyIds = new HashSet<long>(families.Select(f => f.FamilyId));
                // Example: one family 5 with types 10 and 11 gives the family set {5} and the
                // element set {5, 10, 11}.
                _elementIds = new HashSet<long>(families.Select(f => f.FamilyId)
                    .Concat(families.SelectMany(f => f.Types.Select(t => t.TypeId))));
                _isValid   = true;
            }
        }

        public void Invalidate()
        {
            lock (_lock)
            {
                _isValid    = false;
                _families   = Array.Empty<LoadedFamilyRecord>();
                _familyIds = new HashSet<long>();
                _elementIds = new HashSet<long>();
            }
        }

        /// <summary>
        /// Per-family update from a FamilyChangedNotifier delta: the single family's record is rebuilt with its
        /// fresh type list (instance counts of still-present types are preserved). Keeps the cache in sync
        /// without a full rescan. No-op for unknown families.
        /// </summary>
        public void UpdateFamily(long familyId, IReadOnlyList<FamilyTypeRecord> updatedTypes)
        {
            lock (_lock)
            {
                // While the snapshot is invalid there is nothing to merge into; the next Populate
                // rebuilds everything.
                if (!_isValid) return;
                var existing = _families.FirstOrDefault(f => f.FamilyId == familyId);
                if (existing == null) return;
                var existingCounts = existing.Types.ToDictionary(t => t.TypeId, t => t.InstanceCount);
                // Instance counts carry over by type id: old types 10 (3 instances) and 11 (1)
                // with new list 10 and 12 give 10 with 3 and 12 with 0, and 11 drops out.
                var mergedTypes = updatedTypes.Select(t => new FamilyTypeRecord
                {
                    TypeId = t.TypeId,
                    Name = t.Name,
                    InstanceCount = existingCounts.TryGetValue(t.TypeId, out var c) ? c : 0,
                    IsLoadedInRevit = true
                }).ToList();
                // Only the type list and TypeCount change; the family-level InstanceCount is kept
                // as it was.
                var updated = new LoadedFamilyRecord
                {
                    FamilyId = existing.FamilyId,
                    Name = existing.Name,
                    Category = existing.Category,
                    Discipline = existing.Discipline,
                    IsAnnotation = existing.IsAnnotation,
                    InstanceCount = existing.InstanceCount,
                    TypeCount = mergedTypes.Count,
                    IsEditable = existing.IsEditable,
                    SourcePath = existing.SourcePath,
                    LoadStatus = existing.LoadStatus,
                    Preview = existing.Preview,
                    Types = mergedTypes
                };
                _families = _families.Select(f => f.FamilyId == familyId ? updated : f).ToList();
                // Rebuilt so that ids of removed types leave the element set and new type ids join
                // it.
                _elementIds = new HashSet<long>(_families.Select(f => f.FamilyId)
                    .Concat(_families.SelectMany(f => f.Types.Select(t => t.TypeId))));
            }
        }

        public bool ContainsFamilyId(long familyId)
        {
            lock (_lock) return _isValid && _familyIds.Contains(familyId);
        }

        public bool ContainsElementId(long elementId)
        {
            lock (_lock) return _isValid && _elementIds.Contains(elementId);
        }
    }
}
