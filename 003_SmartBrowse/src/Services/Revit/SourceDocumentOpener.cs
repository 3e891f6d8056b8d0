#nullable enable
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace SmartBrowse.Services.Revit;

/// <summary>
/// Opens a source path into a <see cref="Document"/> that is NOT the
/// active project document, so files on disk can be inspected without
/// touching the user's open model.
///
/// Caller owns the returned document and must close it. Model files are
/// opened detached from central with auditing disabled.
/// </summary>
public static class SourceDocumentOpener
{
    /// <summary>True for Revit project templates (<c>.rte</c>): opened via NewProjectDocument instead.</summary>
    public static bool IsTemplate(string path) =>
        string.Equals(System.IO.Path.GetExtension(path ?? string.Empty), ".rte", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The returned document is never the active one, and the caller must close it.
    /// </summary>
    public static Document Open(Application app, string path)
    {
        // Templates open as a blank project copy; RFA/model files open detached.
        if (IsTemplate(path))
            return app.NewProjectDocument(path);

        // Detaching keeps the source file linked to no central model while preserving worksets.
        // Auditing is skipped.
        var openOpts = new OpenOptions
        {
            DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
            Audit = false,
        };
        // The user-visible path must be converted to a ModelPath before OpenDocumentFile will
        // accept it.
        var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
        return app.OpenDocumentFile(modelPath, openOpts);
    }
}
