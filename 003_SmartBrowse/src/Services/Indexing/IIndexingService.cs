using System;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Indexing;

/// <summary>
/// Only one indexing run at a time is tracked through IsIndexing.
/// </summary>
public interface IIndexingService
{
    /// <summary>Indexa una sola fuente.</summary>
    Task IndexSourceAsync(
        LibrarySource source,
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    /// <summary>Indexa todas las fuentes.</summary>
    Task IndexAllSourcesAsync(
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    /// <summary>True mientras haya un indexado en curso.</summary>
    bool IsIndexing { get; }
}
