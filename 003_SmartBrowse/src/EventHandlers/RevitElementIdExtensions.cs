using Autodesk.Revit.DB;

namespace SmartBrowse.EventHandlers;

/// <summary>ElementId helpers.</summary>
public static class RevitElementIdExtensions
{
    /// <summary>The id as a long (ElementId.Value).</summary>
    public static long GetIdValue(this ElementId id) => id.Value;
}
