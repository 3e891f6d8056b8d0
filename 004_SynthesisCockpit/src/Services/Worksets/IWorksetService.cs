/*
 * Reservation workset contract: find or create the workset, move and test elements, check
 * editability, initialize a project, and migrate existing reservations. The migration command
 * reads its result as a (moved, skipped) pair.
 */
using Autodesk.Revit.DB;

namespace SynthesisCockpit.Services.Worksets;

public interface IWorksetService
{
    WorksetId GetOrCreateReservationWorkset(Document doc);
    void MoveElementToReservationWorkset(Document doc, ElementId elementId);
    bool IsElementInReservationWorkset(Document doc, ElementId elementId);
    bool IsWorksetEditableByCurrentUser(Document doc);
    void InitializeProject(Document doc);
    (int, int) MigrateLegacyReservations(Document doc);
}
