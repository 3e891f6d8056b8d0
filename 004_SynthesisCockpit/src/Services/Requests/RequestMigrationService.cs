/*
 * Completes SYN review of BE requests held in an OpeningModel. Approve works in two stages. On the
 * Revit thread it checks out the request's element and moves it to the ELTELOR_OPENINGS workset
 * inside a transaction. Only after that commit does it queue, on the WPF dispatcher, the model
 * changes that turn the request into a new reservation, save the .opn file and refresh the view
 * models. Reject touches no Revit element: it stamps the request as rejected, saves and refreshes
 * on the calling thread, and both methods start with GuardSyn, which throws for any role other
 * than SYN.
 */
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Audit;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Requests;

public class RequestMigrationService
{
    private const string ReservationsWorkset = "ELTELOR_OPENINGS";
    private const string RequestsWorkset = "ELTELOR_REQUESTS";

    /// <summary>
    /// SYN only. Steps:
    /// 1. Revit thread — checkout element + move to ELTELOR_OPENINGS.
    /// 2. WPF Dispatcher — mark ApprovedBySyn, convert RequestEntry → ReservationEntry, save.
    /// </summary>
    public void Approve(RequestEntry request, OpeningModel model)
    {
        // The role check comes before the null checks, so a non-SYN caller gets an exception even
        // with null arguments.
        GuardSyn();
        if (request == null || model == null) return;

        // Checkout, workset lookup and the transaction need the Revit API context, so they run
        // inside this callback; each failure branch logs and returns without touching the model.
        RevitContextService.InvokeOnRevitThread(uiapp =>
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc is null) return;

            try
            {
                var elemId = MakeElementId(request.RevitElementId);
                if (elemId == null)
                {
                    LogService.Warning("RequestMigrationService.Approve: ElementId invalide — uid={Uid}", request.Uid);
                    return;
                }

                // In a workshared document the element must be owned before its workset can
                // change; if another user holds it, it is absent from the returned set and the
                // approval stops.
                var checkedOut = WorksharingUtils.CheckoutElements(doc, new List<ElementId> { elemId });
                if (checkedOut == null || !checkedOut.Contains(elemId))
                {
                    LogService.Warning("RequestMigrationService.Approve: checkout impossible — uid={Uid}", request.Uid);
                    return;
                }

                var worksetId = GetWorksetId(doc, ReservationsWorkset);
                if (worksetId is null)
                {
                    LogService.Warning("RequestMigrationService.Approve: workset ELTELOR_OPENINGS introuvable.");
                    return;
                }

                using (var tx = new Transaction(doc, "ELTELOR — Valider demande BE"))
                {
                    tx.Start();
                    // ELEM_PARTITION_PARAM is the element's workset parameter; writing the workset
                    // id's integer value moves the element to ELTELOR_OPENINGS.
                    var param = doc.GetElement(elemId)
                                   ?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    param?.Set(worksetId.IntegerValue);
                    // The model is changed only after a committed transaction, so a move that does
                    // not commit leaves the request untouched.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        LogService.Warning("RequestMigrationService.Approve: transaction non validée — uid={Uid}", request.Uid);
                        return;
                    }
                }

                // Model and view-model updates run on the WPF dispatcher rather than the Revit
                // thread; the request is removed from Requests, replaced by a fresh reservation,
                // and the file is saved.
                RevitContextService.WpfDispatch.BeginInvoke(() =>
                {
                    try
                    {
                        request.Status     = RequestStatus.ApprovedBySyn;
                        request.ReviewedBy = RoleResolver.CurrentUserId();
                        request.ReviewedAt = DateTime.UtcNow;

                        var rsv = ConvertToReservation(request);
                        model.Reservations.Add(rsv);
                        model.Requests.Remove(request);

                        SaveModel(model);
                        NotifyViewModels();
                        AuditService.Instance.LogReconciliation(0, 0);
                        LogService.Info("Request approuvée — uid={Uid} → RSV uid={RsvUid}",
                            request.Uid, rsv.Uid);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "RequestMigrationService.Approve (WPF update) failed");
                    }
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "RequestMigrationService.Approve (Revit) failed — uid={Uid}", request.Uid);
            }
        });
    }

    /// <summary>
    /// SYN only. Marks the request as RejectedBySyn without touching Revit elements.
    /// </summary>
    public void Reject(RequestEntry request, OpeningModel model, string rejectionComment)
    {
        GuardSyn();
        if (request == null || model == null) return;

        try
        {
            request.Status           = RequestStatus.RejectedBySyn;
            request.ReviewedBy       = RoleResolver.CurrentUserId();
            request.ReviewedAt       = DateTime.UtcNow;
            // A null comment is stored as an empty string, and the request stays in model.Requests
            // with its rejected status instead of being removed.
            request.RejectionComment = rejectionComment ?? string.Empty;

            SaveModel(model);
            NotifyViewModels();
            LogService.Info("Request rejetée — uid={Uid} raison='{Reason}'", request.Uid, rejectionComment);
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "RequestMigrationService.Reject failed — uid={Uid}", request.Uid);
            // Unlike Approve's dispatcher stage, failures here are rethrown after logging.
            throw;
        }
    }

    private static void GuardSyn()
    {
        if (RoleResolver.Resolve() != SynthesisCockpit.Models.ProjectRole.SYN)
            throw new InvalidOperationException(
                "Seul le rôle SYN peut valider ou rejeter des demandes.");
    }

    /// <summary>
    /// Builds the reservation from the request's geometry and authorship. It gets a new
    /// 32-character hex Uid (Guid format N), the shape defaults to rectangle, and the creation
    /// fields keep the requester and request time. The modification fields take the current user
    /// and now, and the status starts at Active/Pending/Pending even though the request was
    /// approved.
    /// </summary>
    private static ReservationEntry ConvertToReservation(RequestEntry req)
    {
        var now = DateTime.UtcNow;
        return new()
        {
            Uid              = Guid.NewGuid().ToString("N"),
            Lot              = req.Lot,
            Level            = req.Level,
            HostType         = req.HostType,
            Shape            = req.Shape ?? "rectangle",
            WidthCm          = req.WidthCm,
            HeightCm         = req.HeightCm,
            DiameterMm       = req.DiameterMm,
            CreatedAt        = req.RequestedAt,
            CreatedBy        = req.RequestedBy,
            ModifiedAt       = now,
            ModifiedBy       = RoleResolver.CurrentUserId(),
            RevitElementId   = req.RevitElementId,
            RevitUniqueId    = req.RevitUniqueId,
            Status           = new TriStatus
            {
                Be  = BeStatus.Active,
                Syn = SynStatus.Pending,
                Str = StrStatus.Pending
            },
            Ownership        = new OwnershipInfo
            {
                Lot        = req.Lot         ?? string.Empty,
                UserId     = req.RequestedBy ?? string.Empty,
                CreatedAt  = req.RequestedAt,
                ModifiedAt = now
            }
        };
    }

    private static void SaveModel(OpeningModel model)
    {
        // Saving is skipped silently when no current .opn path is set, and the in-memory changes
        // are then not persisted.
        var path = OpnService.CurrentPath;
        if (!string.IsNullOrEmpty(path))
            OpnService.Save(path, model, false);
    }

    private static void NotifyViewModels()
    {
        MainViewModel.Instance?.RequestsVM?.Refresh();
        MainViewModel.Instance?.RefreshReservations();
    }

    /// <summary>
    /// Matches user worksets by name, ignoring case, and returns null when none exists, which makes
    /// Approve stop.
    /// </summary>
    private static WorksetId? GetWorksetId(Document doc, string name) =>
        new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .Cast<Workset>()
            .FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
            ?.Id;

    /// <summary>
    /// Values of zero or below give null, so a request with no recorded element id, such as 0, is
    /// stopped before checkout.
    /// </summary>
    private static ElementId? MakeElementId(long value) =>
        value > 0 ? new ElementId(value) : null;
}
