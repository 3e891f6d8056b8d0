using System;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Services.Revit;
using Serilog;

using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.ProjectReader;

/// <summary>
/// Project File Reader: reads the families loaded into SAVED (closed) .rvt projects
/// via the ExternalEvent marshalling boundary. Opening a second project document while one
/// is active MUST go through an ExternalEvent callback.
/// </summary>
public sealed class ProjectFileReaderService : IProjectFileReaderService
{
    private readonly IExternalEventDispatcher _dispatcher;
    private readonly ILogger _logger;

    public ProjectFileReaderService(IExternalEventDispatcher dispatcher, ILogger logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public async Task<OpenSourceProjectResult> ReadFamiliesAsync(string rvtFilePath, CancellationToken ct = default)
    {
        _logger.Information("Reading project families from {Path}", rvtFilePath);
        var request = new OpenSourceProjectRequest(rvtFilePath);
        // Exceptions, timeouts and cancellation propagate to the caller; this method does not
        // catch them.
        return await _dispatcher.DispatchAsync<OpenSourceProjectRequest, OpenSourceProjectResult>(
            request, ct, TimeSpan.FromMinutes(5));
    }
}
