/*
 * Reports who holds a reservation's element in a workshared model and copies that onto the loaded
 * model's rows. GetCheckoutInfo turns the Revit checkout status into a CheckoutInfo. RefreshAll
 * reads every row's status on the Revit thread, then writes the results back through the WPF
 * dispatcher. SubscribeToEvents triggers RefreshAll whenever a workshared document opens.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Worksharing;

/// <summary>
/// Shows on each reservation row who holds its element in a workshared model (borrower,
/// editable by me, status text). Refreshed when a document opens, after each sync and on demand.
/// </summary>
public sealed class WorksharingAwarenessService : IWorksharingAwarenessService
{
    public static WorksharingAwarenessService Instance { get; } = new WorksharingAwarenessService();

    /// <summary>
    /// The private constructor makes Instance the only instance.
    /// </summary>
    private WorksharingAwarenessService() { }

    public CheckoutInfo GetCheckoutInfo(Document doc, ElementId elementId)
    {
        var info = new CheckoutInfo();
        // These defaults mean no borrower, editable, and no status text.
        if (doc == null || !doc.IsWorkshared || elementId == null) return info;
        var status = WorksharingUtils.GetCheckoutStatus(doc, elementId, out string owner);
        if (status == CheckoutStatus.OwnedByOtherUser)
        {
            info.BorrowerName = owner ?? string.Empty;
            info.IsEditableByCurrentUser = false;
            info.StatusText = owner ?? string.Empty;
        }
        else if (status == CheckoutStatus.OwnedByCurrentUser)
        {
            // An element held by the current user stays editable, and its status text shows the
            // user's own Revit user name.
            info.StatusText = doc.Application?.Username ?? string.Empty;
        }
        return info;
    }

    /// <summary>Re-reads the holder of every row of the loaded model, on the Revit thread.</summary>
    public void RefreshAll()
    {
        RevitContextService.InvokeOnRevitThread(uiapp =>
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            // The rows are copied to a list so the reads work on a fixed set.
            var rows = MainViewModel.Instance?.CurrentModel?.Reservations?.ToList();
            if (doc == null || rows == null) return;
            // Rows with no element id (0 or below) are skipped.
            var infos = rows.Where(r => r.RevitElementId > 0)
                .Select(r => (Row: r, Info: GetCheckoutInfo(doc, RevitVersionHelper.MakeId(r.RevitElementId))))
                .ToList();
            // The row properties are set through the UI dispatcher, where bound rows are updated.
            RevitContextService.WpfDispatch.BeginInvoke(() =>
            {
                foreach (var (row, info) in infos)
                {
                    row.BorrowerName = info.BorrowerName;
                    row.IsEditableByCurrentUser = info.IsEditableByCurrentUser;
                    row.CheckoutStatusText = info.StatusText;
                }
            });
        });
    }

    public void SubscribeToEvents(UIControlledApplication app)
    {
        app.ControlledApplication.DocumentOpened += (_, e) =>
        {
            // Errors are logged rather than thrown back into Revit's event.
            try { if (e.Document?.IsWorkshared == true) RefreshAll(); }
            catch (Exception ex) { LogService.Warning("Worksharing refresh failed: {Message}", ex.Message); }
        };
    }
}
