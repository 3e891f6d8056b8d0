using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Production.Infrastructure.Logging;

// A self-contained daily text file (production-fallback-YYYYMMDD.log) written with
// plain File I/O, used only when Serilog.Sinks.File cannot be loaded or used.
// `Emit` swallows IO exceptions, and old fallback files are cleaned up.
internal sealed class FallbackFileSink : ILogEventSink
{
    private readonly string _directory;
    private readonly object _lock = new();
    private string? _currentDay;
    private string? _currentPath;

    public FallbackFileSink(string directory)
    {
        _directory = directory;

        try { Directory.CreateDirectory(_directory); }
        catch { /* logging must never throw */ }

        try { CleanupOldFiles(); }
        catch { /* best-effort */ }
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            lock (_lock)
            {
                // Local-time day stamp; when it differs from the cached day, the path is rebuilt,
                // which is also how the first write sets _currentPath.
                var today = DateTime.Now.ToString("yyyyMMdd");
                if (!string.Equals(today, _currentDay, StringComparison.Ordinal))
                {
                    _currentDay = today;
                    _currentPath = Path.Combine(_directory, "production-fallback-" + today + ".log");
                    // Cleanup runs at construction and again at each day change, so a long session
                    // still prunes files past retention.
                    try { CleanupOldFiles(); }
                    catch { /* best-effort cleanup at rollover */ }
                }

                // The lock serializes appends from concurrent threads so lines from different
                // events do not interleave in the file.
                File.AppendAllText(_currentPath!, FormatLine(logEvent));
            }
        }
        catch
        {
            // Logging must never throw.
        }
    }

    private static string FormatLine(LogEvent logEvent)
    {
        var line = "[" + logEvent.Timestamp.ToString("HH:mm:ss") + " "
                 + LevelCode(logEvent.Level) + "] "
                 + SourceContextOf(logEvent) + ": "
                 + logEvent.RenderMessage() + Environment.NewLine;

        if (logEvent.Exception is not null)
        {
            // Appends the exception's full text, stack trace included, after the message line.
            line += logEvent.Exception + Environment.NewLine;
        }

        return line;
    }

    private static string SourceContextOf(LogEvent logEvent)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var ctx)
            && ctx is not null)
        {
            var raw = ctx.ToString();
            if (!string.IsNullOrEmpty(raw))
            {
                // The rendered scalar value carries quote characters.
                return raw.Trim('"');
            }
        }

        return string.Empty;
    }

    private static string LevelCode(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        LogEventLevel.Fatal => "FTL",
        _ => "???",
    };

    private void CleanupOldFiles()
    {
        const int RetentionDays = 14;
        // Age is judged by last write time, so a file touched within 14 days is kept even if its
        // name carries an older date.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.GetFiles(_directory, "production-fallback-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Skip a file we can't delete (in use / locked).
            }
        }
    }
}

/// <summary>
/// Initializes the Serilog logger.
/// </summary>
/// <remarks>
/// The preferred path is a daily rolling file (`production-YYYYMMDD.log`) via
/// `Serilog.Sinks.File`. If that sink cannot be loaded or used, this class falls back to
/// <see cref="FallbackFileSink"/>, which does not depend on the file sink at all.
/// </remarks>
public static class LoggingBootstrap
{
    public static ILogger? CreateLogger()
    {
        // The trailing "production-.log" lets the rolling file sink insert the date, giving
        // production-YYYYMMDD.log beside the fallback files.
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northbeam", "Production", "logs", "production-.log");
        var fallbackDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northbeam", "Production", "logs");

        Exception tier1Error;
        try
        {
            return CreateFileSinkLogger(logPath);
        }
        catch (Exception ex)
        {
            // Serilog.Sinks.File could not be loaded or used.
            tier1Error = ex;
        }

        // Tier two: reached only when building the file-sink logger threw, and uses nothing from
        // Serilog.Sinks.File.
        try
        {
            var fallbackLogger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Sink(new FallbackFileSink(fallbackDir))
                .CreateLogger();
            fallbackLogger.Warning(
                "Serilog.Sinks.File unavailable (assembly version conflict with another add-in) — "
                + "falling back to the built-in file sink. Tier-1 error: {Tier1Error}. Loaded "
                + "Serilog.Sinks.File: version={LoadedVersion}, location={LoadedLocation}",
                tier1Error.Message,
                LoadedSinksFileVersion(),
                LoadedSinksFileLocation());
            return fallbackLogger;
        }
        catch
        {
            // A logger may legitimately be unavailable — callers must treat null
            // as "no logging, keep going".
        }

        // Last resort: a logger with no sinks, so callers still get a non-null logger that
        // discards everything.
        try
        {
            return new LoggerConfiguration().CreateLogger();
        }
        catch
        {
            return null;
        }
    }

    // Kept out of line so a failing file-sink type-load surfaces here, inside the caller's catch.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ILogger CreateFileSinkLogger(string logPath)
    {
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1073741824L,
                retainedFileCountLimit: 14,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    // Startup-diagnostic helpers, used only when the file sink fails, to
    // record which Serilog.Sinks.File actually got loaded.
    private static System.Reflection.Assembly? FindLoadedSinksFileAssembly()
    {
        try
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Reflection.AssemblyName name;
                // One assembly whose name cannot be read is skipped rather than aborting the scan.
                try { name = assembly.GetName(); } catch { continue; }
                if (string.Equals(name.Name, "Serilog.Sinks.File", StringComparison.Ordinal))
                {
                    return assembly;
                }
            }
        }
        catch { /* best-effort diagnostics only */ }

        return null;
    }

    private static string LoadedSinksFileVersion()
    {
        var assembly = FindLoadedSinksFileAssembly();
        if (assembly is null)
        {
            return "(not found)";
        }

        // Version may be null; the null-forgiving access then throws and is reported as
        // "(unknown)".
        try { return assembly.GetName().Version!.ToString(); }
        catch { return "(unknown)"; }
    }

    private static string LoadedSinksFileLocation()
    {
        var assembly = FindLoadedSinksFileAssembly();
        if (assembly is null)
        {
            return "(not found)";
        }

        try { return assembly.Location; }
        catch { return "(unknown)"; }
    }
}
