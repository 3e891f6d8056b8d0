using Serilog.Core;
using Serilog.Events;

namespace SmartBrowse.Infrastructure.Logging
{
    /// <summary>
    /// Zero‑dependency rolling file sink — a fallback for when <c>Serilog.Sinks.File</c> cannot be
    /// used because its assembly was shadowed by a conflicting copy (assembly conflict across
    /// Lordador add‑ins).
    ///
    /// SAFETY: every operation is wrapped in try/catch. This sink must NEVER throw into Serilog's
    /// Emit path, never block, and never interfere with Revit or other Lordador add‑ins. A failed
    /// write is silently dropped.
    /// </summary>
    internal sealed class FallbackFileSink : ILogEventSink
    {
        /// <summary>
        /// Only the constructor assigns this; every generated file name is built under it.
        /// </summary>
        private readonly string _directory;
        private readonly object _lock = new();
        /// <summary>
        /// Null until the first Emit, so the first event always sets the path before the append on
        /// line 49.
        /// </summary>
        private string _currentDay;
        private string _currentPath;

        /// <summary>
        /// Directory creation and startup cleanup are each wrapped so a bad path still yields a
        /// usable sink object that just drops writes.
        /// </summary>
        public FallbackFileSink(string directory)
        {
            _directory = directory;
            try { Directory.CreateDirectory(_directory); } catch { /* resilient */ }
            try { CleanupOldFiles(); } catch { /* resilient */ }
        }

        public void Emit(LogEvent logEvent)
        {
            try
            {
                // Serializes roll-over and append so two threads never race on _currentDay or
                // interleave partial lines.
                lock (_lock)
                {
                    // Roll daily.
                    var day = System.DateTime.Now.ToString("yyyyMMdd");
                    // The file name changes only when the local-clock day string changes, e.g.
                    // "20240101" to "20240102", and cleanup runs once per roll.
                    if (!string.Equals(day, _currentDay, System.StringComparison.Ordinal))
                    {
                        _currentDay = day;
                        _currentPath = Path.Combine(_directory, $"smartbrowse-fallback-{day}.log");
                        try { CleanupOldFiles(); } catch { /* resilient */ }
                    }

                    var line = FormatLine(logEvent);
                    File.AppendAllText(_currentPath!, line);
                }
            }
            catch
            {
                // SAFETY: never rethrow — a bad sink must never break Revit or the caller.
            }
        }

        private static string FormatLine(LogEvent logEvent)
        {
            var levelCode = LevelCode(logEvent.Level);
            var source = SourceContextOf(logEvent);
            var message = logEvent.RenderMessage();
            // The timestamp uses the event's own time, while the file day uses DateTime.Now, so an
            // event logged just after midnight can land in the new day's file with an
            // earlier-looking time.
            var line = $"[{logEvent.Timestamp.ToString("HH:mm:ss")} {levelCode}] {source}: {message}" +
                       System.Environment.NewLine;
            if (logEvent.Exception != null)
            {
                // The exception text, including its stack trace, goes on the lines after the
                // message.
                line += logEvent.Exception + System.Environment.NewLine;
            }
            return line;
        }

        private static string SourceContextOf(LogEvent logEvent)
        {
            if (logEvent.Properties.TryGetValue("SourceContext", out var value) && value != null)
            {
                var rendered = value.ToString();
                // SourceContext renders as a quoted string scalar, so the quotes are trimmed, e.g.
                // "\"A.B\"" becomes "A.B".
                return string.IsNullOrEmpty(rendered) ? string.Empty : rendered.Trim('"');
            }
            return string.Empty;
        }

        /// <summary>
        /// Three-letter codes keep this format in step with the {Level:u3} template used by the
        /// Tier 1 sink.
        /// </summary>
        private static string LevelCode(LogEventLevel level) => level switch
        {
            LogEventLevel.Verbose     => "VRB",
            LogEventLevel.Debug       => "DBG",
            LogEventLevel.Information => "INF",
            LogEventLevel.Warning     => "WRN",
            LogEventLevel.Error       => "ERR",
            LogEventLevel.Fatal       => "FTL",
            _                         => "???",
        };

        /// <summary>Deletes any fallback log file older than 14 days.</summary>
        private void CleanupOldFiles()
        {
            // The age is measured by last-write time, not by the date in the name; a file appended
            // today survives whatever its name says.
            var userDataCutoff = System.DateTime.Now.AddDays(-14);
            foreach (var file in Directory.GetFiles(_directory, "smartbrowse-fallback-*.log"))
            {
                // Per-file try keeps one locked or undeletable file from stopping cleanup of the
                // rest.
                try
                {
                    if (File.GetLastWriteTime(file) < userDataCutoff)
                        File.Delete(file);
                }
                catch { /* resilient */ }
            }
        }
    }
}
