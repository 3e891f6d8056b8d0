/*
 * Static events broadcast sentinel alerts and orphan detections. A null message or detail becomes
 * an empty string. A subscriber exception is logged rather than passed on, and it stops any later
 * subscribers from running.
 */
using System;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Integrity;

public static class SentinelAlerts
{
    public static event Action<SentinelSeverity, string, string>? Raised;

    public static event Action<int, string>? OrphansDetected;

    public static void Raise(SentinelSeverity severity, string message, string? detail = null)
    {
        try { Raised?.Invoke(severity, message ?? string.Empty, detail ?? string.Empty); }
        catch (Exception ex) { LogService.Error(ex, "SentinelAlerts.Raise subscriber failed"); }
    }

    public static void RaiseOrphans(int count, string detail)
    {
        try { OrphansDetected?.Invoke(count, detail ?? string.Empty); }
        catch (Exception ex) { LogService.Error(ex, "SentinelAlerts.RaiseOrphans subscriber failed"); }
    }
}
