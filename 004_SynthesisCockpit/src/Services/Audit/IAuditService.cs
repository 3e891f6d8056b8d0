/*
 * Administrative audit trail contract. Each method records one kind of event: unauthorized
 * attempts, workset editability, sync or file conflicts, divergences, reconciliation counts and
 * sentinel captures. The element argument is optional where defaulted to null.
 */
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Audit;

/// <summary>
/// Service de traçabilité administrative.
/// </summary>
public interface IAuditService
{
    void LogUnauthorizedAttempt(string user, string action, ElementId rsv = null);
    void LogWorksetEditableByNonSyn(string user);
    void LogSyncConflict(ReservationEntry local, ReservationEntry central);
    void LogFileConflict(string path, string user);
    void LogDivergence(string description, ElementId rsv = null);
    void LogReconciliation(int orphansCount, int divergencesCount);
    void LogSentinelCapture(string user, ElementId elementId, string reason);
}
