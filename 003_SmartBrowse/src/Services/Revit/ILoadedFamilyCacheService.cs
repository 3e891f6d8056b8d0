/*
 * Holds loaded family records set by Populate and read by GetFamilies. IsValid and Invalidate
 * track whether the cache is current, UpdateFamily replaces one family's types, and the Contains
 * methods look up ids.
 */
using System.Collections.Generic;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit;

public interface ILoadedFamilyCacheService
{
    bool IsValid { get; }

    IReadOnlyList<LoadedFamilyRecord> GetFamilies();

    void Populate(IReadOnlyList<LoadedFamilyRecord> families);

    void Invalidate();

    void UpdateFamily(long familyId, IReadOnlyList<FamilyTypeRecord> updatedTypes);

    bool ContainsFamilyId(long familyId);

    bool ContainsElementId(long elementId);
}
