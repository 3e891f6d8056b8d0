using Serilog;
using Serilog.Events;

namespace SmartBrowse.Infrastructure.Logging
{
    /// <summary>
    /// Constructs the shared SmartBrowse logger.
    ///
    /// SAFETY / RESILIENCE CONTRACT:
    ///   1. LAZY file sink — never wired unless this is called; the logger degrades to no‑files if
    ///      Serilog.Sinks.File is broken.
    ///   2. Daily rolling FILE sink ONLY — no console/Debug sinks. SmartBrowse is a Revit add‑in
    ///      and must NEVER write into anyone's Debug/Output window in any configuration.
    ///   3. Trace file lives in the USER's %AppData%, never into the add‑in deployment folder.
    ///   4. Three nested fallbacks: 1) smart file logger → 2) hand‑rolled FallbackFileSink →
    ///      3) no file sink at all.
    /// </summary>
    public static class LoggingBootstrap
    {
        /// <summary>
        /// Best‑effort logger for the add‑in. Always non‑null on the happy path; the contract is
        /// "returns a working logger when Serilog is sane, and a no‑op logger otherwise".
        /// </summary>
        public static ILogger CreateLogger()
        {
            // The logs go under the roaming ApplicationData folder, so each Windows user gets a
            // separate trace.
            var baseDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Lordador", "SmartBrowse", "logs");
            // The trailing "-" is where the rolling sink inserts the date, giving names like
            // smartbrowse-20240101.log.
            var logPath = System.IO.Path.Combine(baseDir, "smartbrowse-.log");

            // TIER 1 — preferred path: Serilog.Sinks.File. Isolated in a NoInlining helper so the
            // JIT never binds Serilog.Sinks.File metadata when the file sink is unused.
            System.Exception tier1Error;
            // Any load or bind failure of Serilog.Sinks.File surfaces here as an exception, and
            // its message is kept for the Tier 2 warning.
            try { return CreateFileSinkLogger(logPath); }
            catch (System.Exception ex) { tier1Error = ex; }

            // TIER 2 — hand‑rolled rolling file sink using only mscorlib. Still produces a readable
            // log. Requires at least the core Serilog assembly to load.
            try
            {
                // This uses only the core Serilog API; if that fails too, the catch below drops to
                // Tier 3.
                var fallbackLogger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Sink(new FallbackFileSink(baseDir))
                    .CreateLogger();

                // The first line of every fallback log records why Tier 1 failed and which copy of
                // Serilog.Sinks.File was actually loaded.
                fallbackLogger.Warning(
                    "Serilog.Sinks.File unavailable (assembly version conflict with another add-in) — falling back to the built-in file sink. " +
                    "Tier-1 error: {Tier1Error}. " +
                    "Loaded Serilog.Sinks.File: version={LoadedVersion}, location={LoadedLocation}",
                    tier1Error.Message, LoadedSinksFileVersion(), LoadedSinksFileLocation());

                // The two lookups above scan loaded assemblies and never throw, so they cannot
                // knock this tier over.
                return fallbackLogger;
            }
            catch { /* Serilog itself unavailable too — fall through to Tier 3. */ }

            // TIER 3 — nothing file‑based worked. No‑output logger: Revit keeps running.
            try { return new LoggerConfiguration().CreateLogger(); }
            catch { return null; }
        }

        /// <summary>
        /// Isolates the Serilog.Sinks.File calls into a NoInlining method so the JIT does not bind
        /// File‑sink metadata at the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ILogger CreateFileSinkLogger(string logPath) =>
            new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    logPath,
                    LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    rollingInterval: Serilog.RollingInterval.Day,
                    rollOnFileSizeLimit: false,
                    shared: false,
                    retainedFileCountLimit: 14)
                .CreateLogger();

        /// <summary>Finds the Serilog.Sinks.File assembly actually loaded, without triggering it.</summary>
        private static System.Reflection.Assembly FindLoadedSinksFileAssembly()
        {
            try
            {
                // It only inspects assemblies that are already loaded and never calls
                // Assembly.Load, so looking does not pull the assembly in.
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Reflection.AssemblyName name;
                    // A single assembly whose GetName throws is skipped instead of ending the
                    // scan.
                    try { name = asm.GetName(); }
                    catch { continue; }
                    // This returns the first match; when several copies are loaded, the one
                    // reported depends on enumeration order.
                    if (string.Equals(name.Name, "Serilog.Sinks.File", System.StringComparison.Ordinal)) return asm;
                }
            }
            catch { /* resilient */ }
            return null;
        }

        /// <summary>Defensive: version of the loaded Serilog.Sinks.File, or a placeholder. Never throws.</summary>
        private static string LoadedSinksFileVersion()
        {
            var asm = FindLoadedSinksFileAssembly();
            if (asm == null) return "(not found)";
            try { return asm.GetName().Version.ToString(); } catch { return "(unknown)"; }
        }

        /// <summary>Defensive: file location of the loaded Serilog.Sinks.File, or a placeholder. Never throws.</summary>
        private static string LoadedSinksFileLocation()
        {
            var asm = FindLoadedSinksFileAssembly();
            if (asm == null) return "(not found)";
            try { return asm.Location; } catch { return "(unknown)"; }
        }
    }
}
