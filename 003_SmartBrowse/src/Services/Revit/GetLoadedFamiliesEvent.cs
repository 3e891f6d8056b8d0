#nullable enable
using System.Collections.Generic;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit;

/// <summary>ExternalEvent payload — scan document for loaded families.</summary>
public sealed class GetLoadedFamiliesRequest { }

/// <summary>ExternalEvent result — all families and their types from the active document.</summary>
public sealed class GetLoadedFamiliesResult
{
    /// <summary>
    /// This is the list the service both caches and returns, so callers share one instance.
    /// </summary>
    public IReadOnlyList<LoadedFamilyRecord> Families { get; }

    public GetLoadedFamiliesResult(IReadOnlyList<LoadedFamilyRecord> families)
    {
        Families = families;
    }
}
