/*
 * Defines plain result objects for type, export, save and library-reload operations. It also
 * defines a proxy that sends library metadata extraction through the dispatcher to a registered
 * Revit event handler and returns the items it produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit
{
    public sealed class TypeOperationResult
    {
        public bool Success { get; init; }
        public int Affected { get; init; }
        public int Skipped { get; init; }
        public string Error { get; init; } = string.Empty;
        public IReadOnlyList<string> SkippedNames { get; init; } = new List<string>();

        /// <summary>
        /// Success with a count that defaults to one; Skipped stays zero and Error stays empty.
        /// </summary>
        public static TypeOperationResult Ok(int affected = 1) =>
            new TypeOperationResult { Success = true, Affected = affected };

        /// <summary>
        /// Failure carries only the message, and every count stays zero.
        /// </summary>
        public static TypeOperationResult Fail(string error) =>
            new TypeOperationResult { Success = false, Error = error };
    }

    public sealed class FamilyExportResult
    {
        public bool Success { get; init; }
        public string Path { get; init; } = string.Empty;
        public string Error { get; init; } = string.Empty;
    }

    public sealed class FamilySaveResult
    {
        public bool Success { get; init; }
        public bool Cancelled { get; init; }
        public string Path { get; init; } = string.Empty;
        public string Error { get; init; } = string.Empty;
    }

    public sealed class ReloadFromLibraryResult
    {
        public bool Success { get; init; }
        public int Replaced { get; init; }
        public int Failed { get; init; }
        public int Skipped { get; init; }
        public string Error { get; init; } = string.Empty;
        public IReadOnlyList<string> ReplacedNames { get; init; } = new List<string>();
        public IReadOnlyList<string> SkippedLines { get; init; } = new List<string>();

        /// <summary>
        /// Replaced, Failed and Skipped stay zero, and both name lists stay empty.
        /// </summary>
        public static ReloadFromLibraryResult Fail(string error) =>
            new ReloadFromLibraryResult { Success = false, Error = error };
    }

    /// <summary>Thin library-metadata proxy (extraction runs on the Revit thread inside the handler).</summary>
    public sealed class LibraryMetadataService : ILibraryMetadataService
    {
        private readonly IExternalEventDispatcher _dispatcher;

        public LibraryMetadataService(IExternalEventDispatcher dispatcher) => _dispatcher = dispatcher;

        public async System.Threading.Tasks.Task<IReadOnlyList<RfaPartAtom>> ExtractAsync(IReadOnlyList<string> paths, System.Threading.CancellationToken ct = default)
        {
            // Null or empty input returns an empty list without raising any external event.
            if (paths == null || paths.Count == 0)
                return Array.Empty<RfaPartAtom>();
            // The paths are copied into a new list before the request is handed to the handler.
            var req = new ExtractLibraryMetadataRequest { Paths = paths.ToList() };
            // All paths travel in one request, so the timeout is twenty minutes instead of the
            // dispatcher's sixty-second default. On timeout or cancellation, the dispatcher throws
            // OperationCanceledException.
            var res = await _dispatcher
                .DispatchAsync<ExtractLibraryMetadataRequest, ExtractLibraryMetadataResult>(
                    req, ct, TimeSpan.FromMinutes(20)).ConfigureAwait(false);
            return res.Items;
        }
    }
}
