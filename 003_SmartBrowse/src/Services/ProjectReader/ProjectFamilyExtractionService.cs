/*
 * Turns each project-family extraction mode into one request sent through the shared
 * external-event dispatcher, then waits for its result. The three extract methods differ only in
 * the mode, destination folder and overwrite flag they set on the request, and all of them go
 * through Dispatch, which applies a five-minute timeout. Placement sends its own request with a
 * ten-minute timeout and only logs failures.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Data;
using Serilog;

using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.ProjectReader;

/// <summary>
/// Project Families-side IProjectFamilyExtractionService over the shared external-event
/// dispatcher: every extraction mode is one dispatched ProjectFamilyExtractRequest.
/// </summary>
public sealed class ProjectFamilyExtractionService : IProjectFamilyExtractionService
{
    private readonly IExternalEventDispatcher _dispatcher;
    private readonly ILogger _logger;

    public ProjectFamilyExtractionService(IExternalEventDispatcher dispatcher, ILogger logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>
    /// Copy the family into this document. Returns once the Revit-side work has
    /// completed or failed.
    /// </summary>
    public Task<ProjectFamilyExtractResult> ExtractToProjectAsync(ProjectFamilyRecord fam, CancellationToken ct = default)
        => Dispatch(new ProjectFamilyExtractRequest
        {
            SourceRvtPath = fam.SourcePath,
            FamilyName = fam.Name,
            Mode = ExtractMode.ToProject,
        }, ct);

    public Task<ProjectFamilyExtractResult> ExtractToLibraryAsync(ProjectFamilyRecord fam, string destFolder, bool overwrite, CancellationToken ct = default)
        => Dispatch(new ProjectFamilyExtractRequest
        {
            SourceRvtPath = fam.SourcePath,
            FamilyName = fam.Name,
            Mode = ExtractMode.ToLibrary,
            DestinationFolder = destFolder,
            OverwriteRfaOnDisk = overwrite,
        }, ct);

    /// <summary>
    /// Edit mode always sets the overwrite flag to true, while library extraction leaves that
    /// choice to the caller.
    /// </summary>
    public Task<ProjectFamilyExtractResult> OpenForEditAsync(ProjectFamilyRecord fam, string stageFolder, CancellationToken ct = default)
        => Dispatch(new ProjectFamilyExtractRequest
        {
            SourceRvtPath = fam.SourcePath,
            FamilyName = fam.Name,
            Mode = ExtractMode.ToEdit,
            DestinationFolder = stageFolder,
            OverwriteRfaOnDisk = true,
        }, ct);

    /// <inheritdoc/>
    public async Task EnterPlacementAsync(long typeId, CancellationToken ct = default)
    {
        // A type id of zero counts as no type, so nothing is dispatched and the call returns at
        // once.
        if (typeId == 0) return;
        try
        {
            // The placement result is discarded; this caller only waits for the dispatch to finish
            // or fail.
            await _dispatcher.DispatchAsync<PlaceInstanceRequest, PlaceInstanceResult>(
                new PlaceInstanceRequest { TypeId = typeId },
                ct,
                TimeSpan.FromMinutes(10)).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // Non-fatal: only logged.
            _logger.Error(ex, "Project Families: enter placement failed for type {TypeId}", typeId);
        }
    }

    private async Task<ProjectFamilyExtractResult> Dispatch(ProjectFamilyExtractRequest req, CancellationToken ct)
    {
        try
        {
            // Any exception here, including one raised by cancelling ct, is caught below rather
            // than propagated.
            return await _dispatcher.DispatchAsync<ProjectFamilyExtractRequest, ProjectFamilyExtractResult>(
                req, ct, TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            _logger.Error(ex, "Project Families: extract dispatch failed for {Family}", req.FamilyName);
            // Callers get an error result carrying the exception message instead of a faulted
            // task, so failures surface through Success and Status.
            return new ProjectFamilyExtractResult { Success = false, Status = ExtractStatus.Error, Message = ex.Message };
        }
    }
}
