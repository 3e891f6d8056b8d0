using System.Windows;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Views.Shared;

/// <summary>One row in the move-destination tree.</summary>
public sealed class FolderOption
{
    public FolderOption(string id, string name, int depth)
    {
        // Null id or name become empty strings, and an empty id means the collection root.
        Id = id ?? string.Empty;
        Name = name ?? string.Empty;
        // Negative depths are clamped to 0, so the indent is never negative; depth 2 gives 32.
        Depth = depth < 0 ? 0 : depth;
    }

    /// <summary>Folder id, or empty string for the collection root.</summary>
    public string Id { get; }
    public string Name { get; }
    public int Depth { get; }

    /// <summary>Left padding so the row reads as a tree node.</summary>
    public double Indent => Depth * 16.0;
}
