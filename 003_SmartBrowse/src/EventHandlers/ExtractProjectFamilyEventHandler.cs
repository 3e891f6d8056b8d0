using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Serilog;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Services.Revit;

namespace SmartBrowse.EventHandlers
{
    /// <summary>
    /// Round-trip an ALREADY-LOADED family out of a source .rvt: EditFamily → LoadFamily into the
    /// active project (ToProject), or SaveAs to a .rfa on disk (ToLibrary; ToEdit = ToLibrary + close Smart
    /// Browse + open &amp; activate the file). Source is always closed without saving.
    /// </summary>
    public sealed class ExtractProjectFamilyEventHandler
        : RevitEventHandlerBase<ProjectFamilyExtractRequest, ProjectFamilyExtractResult>
    {
        // 20xx token in a saved-by version string (e.g. a 4-digit year).
        private static readonly Regex YearToken = new Regex(@"20\d{2}", RegexOptions.Compiled);

        public override Type RequestType => typeof(ProjectFamilyExtractRequest);

        public override string GetName() => "SmartBrowse.ExtractProjectFamily";

        protected override ProjectFamilyExtractResult ExecuteCore(UIApplication app, ProjectFamilyExtractRequest request)
        {
            // SAFETY: main-thread only (RevitEventHandlerBase marshals onto the Revit main thread).
            var target = app.ActiveUIDocument?.Document;
            // Only ToProject needs an open non-family document; ToLibrary and ToEdit run without one.
            if (request.Mode == ExtractMode.ToProject && (target == null || target.IsFamilyDocument))
                return Fail(ExtractStatus.NoActiveProject, "No active project document.");

            // Source version must be <= host version (a newer file cannot be opened by an older app).
            var hostVersion = app.Application.VersionNumber;
            var sourceVersion = TryReadVersion(request.SourceRvtPath);
            // The check is skipped when either version fails to parse, so an unreadable header
            // does not block the open.
            if (int.TryParse(sourceVersion, out var src) && int.TryParse(hostVersion, out var host) && src > host)
                return Fail(ExtractStatus.SourceVersionTooHigh, $"Source saved in Revit {sourceVersion}, running {hostVersion}.");

            Document source = null;
            Document famDoc = null;

            // Enter must be matched by the Exit in the outer finally; early returns inside the try
            // still reach it.
            SourceReadScope.Enter();
            try
            {
                source = SourceDocumentOpener.Open(app.Application, request.SourceRvtPath);

                var family = new FilteredElementCollector(source)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .FirstOrDefault(f => f.IsEditable && string.Equals(f.Name, request.FamilyName, StringComparison.OrdinalIgnoreCase));
                if (family == null)
                    return Fail(ExtractStatus.FamilyNotFound, $"Family '{request.FamilyName}' not found in source.");

                famDoc = source.EditFamily(family);

                if (request.Mode == ExtractMode.ToProject)
                {
                    var loadOptions = new ConfirmingFamilyLoadOptions(family.Name);
                    // The LoadFamily call happens while famDoc and source are both still open; the
                    // finally block closes them afterwards.
                    var loaded = famDoc.LoadFamily(target, loadOptions);

                    // Declined overwrite returns null — that is "kept existing", NOT a failure.
                    if (loaded == null && loadOptions.UserDeclined)
                        return new ProjectFamilyExtractResult { Success = false, Status = ExtractStatus.Cancelled, Message = "Kept existing — not overwritten." };
                    if (loaded == null)
                        return Fail(ExtractStatus.Error, "LoadFamily returned null.");

                    return new ProjectFamilyExtractResult { Success = true, Status = ExtractStatus.Ok, TypeId = FirstSymbolId(loaded) };
                }

                // ToLibrary / ToEdit: SaveAs the family doc to a .rfa on disk, then close the source without saving.
                Directory.CreateDirectory(request.DestinationFolder);
                // The file name comes straight from the family name, so a name with characters
                // illegal in file names fails at SaveAs.
                var savedPath = Path.Combine(request.DestinationFolder, family.Name + ".rfa");

                // When overwrite is off and the file already exists, SaveAs throws, and that
                // becomes an Error result.
                var opts = new SaveAsOptions { OverwriteExistingFile = request.OverwriteRfaOnDisk };
                famDoc.SaveAs(savedPath, opts);

                if (request.Mode == ExtractMode.ToEdit)
                {
                    // Browser windows are closed before the saved file opens and takes focus.
                    BrowserWindowManager.CloseAll();
                    app.OpenAndActivateDocument(savedPath);
                }

                return new ProjectFamilyExtractResult { Success = true, Status = ExtractStatus.Ok, SavedRfaPath = savedPath };
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                return Fail(ExtractStatus.Error, ex.Message);
            }
            catch (Exception ex)
            {
                return Fail(ExtractStatus.Error, ex.Message);
            }
            finally
            {
                // Close without saving: the family doc first, then the source.
                try
                {
                    // Each Close has its own try so that a failure closing famDoc does not leave
                    // the source open. The family doc is closed before its source.
                    try { famDoc?.Close(false); } catch (Exception ex) { Log.Warning(ex, "ExtractProjectFamily: famDoc.Close failed"); }
                    try { source?.Close(false); } catch (Exception ex) { Log.Warning(ex, "ExtractProjectFamily: source.Close failed"); }
                }
                finally
                {
                    SourceReadScope.Exit(); // paired with the Enter above
                }
            }
        }

        /// <summary>First family-symbol id as a long, 0 if none.</summary>
        private static long FirstSymbolId(Family family)
        {
            var id = family.GetFamilySymbolIds().FirstOrDefault();
            // Returns 0 both when the family has no symbols and for the invalid id.
            return id == null || id == ElementId.InvalidElementId ? 0L : id.GetIdValue();
        }

        private static ProjectFamilyExtractResult Fail(ExtractStatus status, string message) =>
            new ProjectFamilyExtractResult { Success = false, Status = status, Message = message };

        /// <summary>Reads the Revit version from the file header via BasicFileInfo; defensive, returns "" on failure.</summary>
        private static string TryReadVersion(string path)
        {
            try
            {
                var info = BasicFileInfo.Extract(path);
                var version = info?.Format ?? string.Empty;
                var m = YearToken.Match(version);
                return m.Success ? m.Value : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
