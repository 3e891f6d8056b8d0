using System;
using System.IO;
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Audit;

/// <summary>
/// Security audit trail: one line per event in %APPDATA%\Lordador\SynthesisCockpit\audit.log,
/// mirrored to the module log.
/// </summary>
public sealed class AuditService : IAuditService
{
    public static AuditService Instance { get; } = new AuditService();

    /// <summary>
    /// Static, so appends from all instances are serialized, within this process only.
    /// </summary>
    private static readonly object _gate = new object();

    public static string AuditFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "SynthesisCockpit", "audit.log");

    /// <summary>
    /// rsv may be null; the element field is then written empty.
    /// </summary>
    public void LogUnauthorizedAttempt(string user, string action, ElementId rsv = null)
        => Write("UNAUTHORIZED", $"user={user} action={action} element={rsv?.Value}");

    public void LogWorksetEditableByNonSyn(string user)
        => Write("WORKSET_EDITABLE_BY_NON_SYN", $"user={user}");

    public void LogSyncConflict(ReservationEntry local, ReservationEntry central)
        => Write("SYNC_CONFLICT", $"uid={local?.Uid ?? central?.Uid}");

    public void LogFileConflict(string path, string user)
        => Write("FILE_CONFLICT", $"path={path} user={user}");

    public void LogDivergence(string description, ElementId rsv = null)
        => Write("DIVERGENCE", $"{description} element={rsv?.Value}");

    public void LogReconciliation(int orphansCount, int divergencesCount)
        => Write("RECONCILIATION", $"orphans={orphansCount} divergences={divergencesCount}");

    public void LogSentinelCapture(string user, ElementId elementId, string reason)
        => Write("SENTINEL", $"user={user} element={elementId?.Value} {reason}");

    private static void Write(string kind, string text)
    {
        // Written to the module log first, so the event is still recorded there when the file
        // write fails.
        LogService.Info("[AUDIT] {Kind} {Text}", kind, text);
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AuditFile)!);
                // One line per event: UTC round-trip time, kind and text, separated by tabs.
                File.AppendAllText(AuditFile, $"{DateTime.UtcNow:o}\t{kind}\t{text}{Environment.NewLine}");
            }
        }
        catch (Exception ex) { LogService.Warning("Audit write failed: {Message}", ex.Message); }
    }
}
