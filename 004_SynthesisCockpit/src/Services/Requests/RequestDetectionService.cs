using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Requests;

/// <summary>
/// Local projects: an ELTELOR opening that a BE placed in its own copy, and that is neither a
/// reservation of the model nor already a request, becomes a pending "new_reservation" request
/// once synchronised (the SYN then approves or rejects it, RequestMigrationService).
/// </summary>
public static class RequestDetectionService
{
    /// <returns>The number of requests added to the model.</returns>
    public static int DetectAndRegister(Document doc, OpeningModel model)
    {
        if (doc == null || model == null) return 0;
        model.Requests ??= new List<RequestEntry>();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in model.Reservations ?? new List<ReservationEntry>())
            if (!string.IsNullOrEmpty(r.RevitUniqueId)) known.Add(r.RevitUniqueId);
        foreach (var q in model.Requests)
            if (!string.IsNullOrEmpty(q.RevitUniqueId)) known.Add(q.RevitUniqueId);

        int added = 0;
        foreach (var entry in RevitReadService.ScanDocument(doc))
        {
            if (string.IsNullOrEmpty(entry.RevitUniqueId) || known.Contains(entry.RevitUniqueId)) continue;
            string author = null;
            try { author = WorksharingUtils.GetWorksharingTooltipInfo(doc, entry.RevitElementId.MakeId())?.Creator; }
            catch { /* not workshared */ }
            model.Requests.Add(new RequestEntry
            {
                Type = "new_reservation",
                Lot = entry.Lot,
                Level = entry.Level,
                HostType = entry.HostType,
                Shape = entry.Shape,
                WidthCm = entry.WidthCm,
                HeightCm = entry.HeightCm,
                DiameterMm = entry.DiameterMm,
                RequestedAt = DateTime.UtcNow,
                RequestedBy = author,
                AuthorId = author,
                RevitElementId = entry.RevitElementId,
                RevitUniqueId = entry.RevitUniqueId,
                Status = RequestStatus.Pending,
            });
            known.Add(entry.RevitUniqueId);
            added++;
        }
        return added;
    }
}
