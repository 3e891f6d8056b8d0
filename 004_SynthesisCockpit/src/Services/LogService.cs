/*
 * Sends the module's log calls to a private Serilog file logger once Init has built it, and to
 * Serilog's global Log.Logger before that or after CloseAndFlush. Each write method resolves its
 * target at call time, so a switch of logger takes effect on the next entry.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;

namespace SynthesisCockpit.Services;

/// <summary>
/// The module's log: a Serilog file logger under %APPDATA%\Lordador\SynthesisCockpit\logs, one
/// file a day. Before <see cref="Init"/> (and after <see cref="CloseAndFlush"/>) entries go to
/// the shared <see cref="Log.Logger"/>.
/// </summary>
public static class LogService
{
    private static Logger? _logger;

    private static ILogger Target => (ILogger?)_logger ?? Log.Logger;

    public static string LogFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "SynthesisCockpit", "logs");

    public static void Init()
    {
        // A second Init keeps the logger already built.
        if (_logger != null) return;
        Directory.CreateDirectory(LogFolder);
        // Serilog inserts the day into the file name before the extension. At most 14 files are
        // kept, and shared lets several processes write to the same file.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(LogFolder, "synthesis-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                shared: true)
            .CreateLogger();
    }

    public static void Debug(string template, params object[] args) => Target.Debug(template, args);
    public static void Info(string template, params object[] args) => Target.Information(template, args);
    public static void Warning(string template, params object[] args) => Target.Warning(template, args);
    public static void Error(Exception? ex, string template, params object[] args) => Target.Error(ex, template, args);

    public static void CloseAndFlush()
    {
        var logger = _logger;
        // The field is cleared before disposal, so calls made meanwhile go to the global logger
        // rather than a disposed one.
        _logger = null;
        logger?.Dispose();
    }
}
